/*
 * Builds the sample-browser result DataSet. GetData loads samples, sample definitions, element
 * lines, result values, intensities, repeats and methods through the provider's data objects into
 * one DataSet and links them with relations; GetBrowserData builds a lighter set for browsing.
 * ApplyEleRepData then walks each sample's element and repeat rows. It converts base
 * concentrations into the units parsed from each serialized method, fills limits, statistics and
 * report strings, and deletes rows for removed elements. The driver methods store column
 * positions, the current query parameters and the intensity relation in fields before the per-row
 * helpers read them, so those helpers only work inside that sequence. GetRefreshData reruns
 * GetData for the samples found by a refresh.
 */
using System;
using System.IO;
using System.Data;
using System.Reflection;
using System.Collections;
using System.Text;

using Sherpa.SherpaBSTier;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;

using Topos.DatabaseTypes;
using Topos.TPDataTier;
using Topos.ToposExceptions;
using Topos.TPDBConnection;

namespace BelveVel.Data
{
	/// <summary>
	/// Business tier for the sample browser: the base class calls the protected overrides, and the
	/// fields below carry state between those calls, such as query parameters, column positions and
	/// the last refresh row.
	/// </summary>
	public class BSTCirosDB : BSTier
	{
		const String mUnknownUnits = "---";		/* Unknown units */
		ProviderMelvavelAccess	mProviderAccess;

		/// <summary>
		/// Cursor state shared by InitToken, GetToken and SkipToken; a parse must start with the
		/// three-argument InitToken, after which the one-argument form only moves the cursor within
		/// that same string.
		/// </summary>
		int mTokenCnt = 0;
		string mTokenString;
		char mTokenDelimiter;

		/// <summary>
		/// Control-standard limit source, fetched on the first control-standard sample in
		/// ApplyEleRepData and cleared at the end of GetData so the next query fetches it again.
		/// </summary>
		private CirosMethodControlStdAccess mMethodControlStd;

		protected ISetupParams	mISetupParams;

		/// <summary>
		/// Set from mISetupParams at the start of GetData and GetBrowserData; the unit parsing and
		/// value helpers read its flags, so they depend on one of those having run.
		/// </summary>
		private SampleBrowserParam	mSmplBrwParam;		// Client-side Query setup

		/// <summary>
		/// Maps a unit name to the divisor that turns a base concentration into that unit; filled
		/// once in the constructor and read only by GetConc.
		/// </summary>
		private Hashtable mTransEleUnit;
		/// <summary>
		/// Method name to that method's lookup of element or line name to a unit string or
		/// EleLineInfo; rebuilt by AssignElementUnits whenever ApplyEleRepData gets a method table.
		/// </summary>
		private Hashtable mMtdLookup;

		/// <summary>
		/// Column positions in ElementLines, resolved by ApplyEleRepData before any Apply helper
		/// runs; IndexOf gives -1 for a missing column, and indexing a row with -1 throws.
		/// </summary>
		private int	eleIDIdx;
		private int	elementIdx;
		private	int	eleBaseConcIdx;
		private int eleUnitIdx;
		private int eleMeanConcIdx;
		private int eleCommUnitIdx;
		private int eleCommConcIdx;
		private int eleStdDevIdx;
		private int eleRSDIdx;
		private int eleLimitMinIdx;
		private int eleLimitMaxIdx;
		private int eleCheckResultIdx;
		private int eleIsCheckIdx;
		private int eleResultTypeIdx;
		private int eleMinIdx;
		private int eleMaxIdx;
		private int eleDLIdx;
		private int eleMinCorrIdx;
		private int eleMaxCorrIdx;
		private int eleDLCorrIdx;
		private int eleMeanConcRptIdx;
		private int eleFlagIdx;
		private int eleIntMeanIdx;
		private int eleIntMeanBGIdx;
		private int eleIntMeanRelIdx;
		private int eleResultReportIdx;
		private int eleExpectedConcIdx;
		private int eleControlClassIdx;

		/// <summary>
		/// Column positions in the Repeats table, resolved only when repeats are requested and the
		/// table exists.
		/// </summary>
		private int repMeasIDIdx;
		private int repEleIDIdx;
		private	int repElementIdx;
		private int repBaseConcIdx;
		private int repUnitIdx;
		private int repConcIdx;
		private int repCommUnitIdx;
		private int repCommConcIdx;
		private int repRepeatIdx;
		private int repIntensityIdx;
		private int repIntRelativeIdx;
		private int repIntBGCorrIdx;

		/// <summary>
		/// Column positions in ResultsValues; the -1 start means unresolved until ApplyEleRepData
		/// sets them.
		/// </summary>
		private int	valIdentIdx = -1;
		private int	ValEleIdx = -1;				// ElmINormal
		private	int	valValueIdx = -1;
		
		/// <summary>
		/// Repeat value column positions stay -1 until the first measurement block in the repeat
		/// loop resolves them, and the -1 test there makes that happen once per instance;
		/// ApplyStdRepeatValues is skipped while they are -1.
		/// </summary>
		private int	valRepIdentIdx = -1;
		private int	valRepEleIdx = -1;			// ElmINormal
		private	int	valRepValueIdx = -1;

		/// <summary>
		/// Column positions in ResultsValuesIntensity, set in ApplyEleRepData and read by
		/// ApplyElementsIntensityValues.
		/// </summary>
		private int	valIntIdentIdx;
		private int	valIntEleIdx;			// ElmIntensityINormal
		private	int	valIntValueIdx;
		private int	valIntIDIdx;

		/// <summary>
		/// Relation from ElementLines to ResultsValuesIntensity; it is null when the data set lacks
		/// it, and then the intensity lookup does nothing.
		/// </summary>
		private DataRelation mElemValueIntensityRelation;

		/// <summary>
		/// The data set being processed, kept so ApplyElementsIntensityValues can reach the
		/// intensity table by name.
		/// </summary>
		private DataSet mLocalDS;

		/// <summary>
		/// Sample ID column passed to the ID-list builders in GetRefreshData.
		/// </summary>
		protected String	mIdColName = "SplID";
		/// <summary>
		/// Highest monitor row already seen; -1 means none recorded yet, which makes the first
		/// refresh only record the position.
		/// </summary>
		protected int		mRefreshLastID = -1;

		/// <summary>
		/// Sets the Delete, Append, Refresh Ability
		/// </summary>
		public BSTCirosDB()
		{
			// Deleting and appending are turned off; requery and refresh stay on.
			mDeleteEnabled = false;
			mRequeryEnable = true;
			mAppendEnable = false;
			mRefreshEnable = true;

			// Each entry is a divisor used by GetConc: a base value of 2,500,000 gives 2.5 with
			// mg/kg (1E6) and 2500 with ppb (1E3). A unit not listed here makes GetConc return
			// null, and callers then keep the base value unchanged.
			mTransEleUnit = new Hashtable();
			mTransEleUnit.Add("%", 1e10);		/* Attempt to keep precision in %. */
			mTransEleUnit.Add("mg/kg", 1E6);
			mTransEleUnit.Add("mg/l", 1E6);
			mTransEleUnit.Add("mg/m3", 1E3);
			mTransEleUnit.Add("mycrog/kg", 1E3);
			mTransEleUnit.Add("mycrog/l", 1E3);
			mTransEleUnit.Add("mycrol/m3", 1E0);
			mTransEleUnit.Add("ng/kg", 1E0);
			mTransEleUnit.Add("ppb", 1E3);
			mTransEleUnit.Add("ppm", 1E6);
			mTransEleUnit.Add("ppt", 1E0);
		}

		/// <summary>
		/// Provider access to host
		/// </summary>
		protected override Provider ProviderRef	{	get { return mProviderAccess; } }

		/// <summary>
		/// Fixed target unit for the CommonMeanConc and CommonConc columns, so common values always
		/// use the ppm divisor.
		/// </summary>
		private string GetCommUnit	{ get { return "ppm"; } }

		/* converts the base unit of the result to the sample method unit in which the chart will be displayed */
		private object GetConc(string unit, double baseConc)
		{
			// Returns a boxed double, or null for a unit without a divisor (such as cps) so
			// callers can fall back to the unconverted value. Example: mg/l with base 500000 gives
			// 0.5.
			object unitTrans = mTransEleUnit[unit];

			if (unitTrans != null)
			{
				return baseConc / (double)unitTrans;
			}

			return null;
		}

		/* Gets the element unit for comparison, calibration and base units */
		private string GetUnit(Hashtable eleUnits, string eleName, out string eleLineName)
		{
			// Returns the unit for an element or line name from one method's lookup. With lines or
			// calibration standards requested, an EleLineInfo entry also hands back the line name
			// it holds through eleLineName; otherwise the stored value is used as the unit text. A
			// null lookup, when the sample's method was not found, or a missing name falls back to
			// ppb.
			eleLineName = null;
			if (eleUnits != null)
			{
				object objUnit = eleUnits[eleName];
				if (objUnit != null)
				{
					if (mSmplBrwParam.GetLines || mSmplBrwParam.CalStandards)
					{
						if (objUnit.GetType() == typeof(EleLineInfo))
						{
							eleLineName = ((EleLineInfo)objUnit).mLineName;
							return ((EleLineInfo)objUnit).mUnit;
						}
					}
					return objUnit.ToString();
				}
			}
			/* there should never be dl's with no units... shouldn't happen
			   but we need something so result is in ppb. */
			return "ppb";
		}

		// Initialize tokenizing variable; 
		private void InitToken(string tokenize, int startIdx, char delimiter)
		{
			// Starts a new parse: stores the text and delimiter and places the cursor at startIdx.
			mTokenCnt = startIdx;
			mTokenString = tokenize;				// data to extract
			mTokenDelimiter = delimiter;
		}

		private void InitToken(int startIdx)
		{
			// Moves the cursor only, keeping the string and delimiter from the last three-argument
			// call.
			mTokenCnt = startIdx;
		}

		/* Get the delimited string from the tokenize string
		 * set when call to InitToken was made. 
		 */
		private string GetToken()
		{
			// Collects characters up to the next delimiter and leaves the cursor just past it; at
			// the end of the string it returns what was gathered. Example: text "5 mg/kg" with
			// cursor 0 and a space delimiter gives "5" and cursor 2. Two adjacent delimiters give
			// an empty token.
			StringBuilder token = new StringBuilder();

			while (mTokenCnt < mTokenString.Length)
			{
				if (mTokenString[mTokenCnt] == mTokenDelimiter)
				{
					mTokenCnt++;
					break;
				}
				token.Append(mTokenString[mTokenCnt]);
				mTokenCnt++;
			}

			return token.ToString();
		}

		/* Get the fixed string from the tokenize string
		 * set when call to InitToken was made. 
		 */
		private string GetToken(int readCnt)
		{
			// Reads exactly readCnt characters, fewer at the end of the string, so a value read
			// this way may itself contain the delimiter. The cursor then skips one more character,
			// taken as the delimiter after the value. Example: cursor at "Fe 1" with readCnt 2
			// returns "Fe" and leaves the cursor on "1".
			StringBuilder token = new StringBuilder();

			for (int i = 0; mTokenCnt < mTokenString.Length && i < readCnt; i++)
			{
				token.Append(mTokenString[mTokenCnt]);
				mTokenCnt++;
			}
			mTokenCnt++;		// Move past delimiter

			return token.ToString();
		}

		// Skip to next string; 
		private void SkipToken()
		{
			// Advances past the current token and its trailing delimiter without collecting it.
			while (mTokenCnt < mTokenString.Length)
			{
				if (mTokenString[mTokenCnt] == mTokenDelimiter)
				{
					mTokenCnt++;
					break;
				}
				mTokenCnt++;
			}
		}

		/* Search string for units */
		private void FindEleUnits(string methodData, Hashtable EleLookup)
		{
			/* Loads the element units defined in the method for the sample */
			InitToken(methodData, 0, ' ');
			// Each element block is found by its KMethElement marker and then the first KString
			// after it. From there the layout read is: marker word, element length, element text,
			// next word, unit length, unit text. Example: "KString 2 Fe KString 5 mg/kg" gives
			// element Fe with unit mg/kg.
			int seekpos = methodData.IndexOf("KMethElement");

			while (seekpos != -1)
			{
				int Unitseek = methodData.IndexOf("KString", seekpos);
				InitToken(Unitseek);
				SkipToken();
				// Convert.ToInt32 throws FormatException when the token is not a number, so text
				// laid out differently aborts the whole parse.
				int EleLen = System.Convert.ToInt32(GetToken());
				string element = GetToken(EleLen);

				SkipToken();
				int unitLen = System.Convert.ToInt32(GetToken());
				string unit = GetToken(unitLen);

				// Hashtable.Add throws on a name already present, so each element or line name may
				// occur only once per method.
				EleLookup.Add(element, unit);

				// Without lines or calibration standards only element blocks matter, so the search
				// jumps straight to the next KMethElement.
				if (!mSmplBrwParam.GetLines && !mSmplBrwParam.CalStandards)
				{
					seekpos = methodData.IndexOf("KMethElement", Unitseek);
				}
				else
				{
					// With lines requested, the blocks after the element are read in turn. Each
					// KMethLine adds a line entry carrying the element's unit. A KMethElement ends
					// the inner scan with seekpos on it, so the outer loop handles it next. Any
					// other block type sets seekpos to -1, which ends the outer loop too, so later
					// elements in that method are not read.
					seekpos = methodData.IndexOf("KMeth", Unitseek);
					while (seekpos != -1)
					{
						InitToken(seekpos);
						// The word at seekpos is the full block marker, so a marker that only
						// begins with KMeth lands in the last branch.
						string scanBlockType = GetToken();

						if (scanBlockType == "KMethElement")
						{
							unit = "";	// terminate scan
							break;
						}
						else if (scanBlockType == "KMethLine")
						{
							// A line block holds two length-prefixed strings, read as calculation
							// name then analysis line name; the entry is keyed by the analysis
							// line name and stores the current element's unit.
							Unitseek = methodData.IndexOf("KString", seekpos);
							InitToken(Unitseek);
							SkipToken();
							unitLen = System.Convert.ToInt32(GetToken());
							string calcName = GetToken(unitLen);
							SkipToken();
							EleLen = System.Convert.ToInt32(GetToken());
							string analysisLineName = GetToken(EleLen);

							EleLookup.Add(analysisLineName, new EleLineInfo(unit, calcName));
							seekpos = methodData.IndexOf("KMeth", Unitseek);
						}
						else	// Exit block scan 
						{
							seekpos = -1;
							break;
						}
					}
				}
			}
		}

		/* to get the units used in each method */
		private void AssignElementUnits(DataTable methodTbl)
		{
			// Builds one element lookup per row of the method table, keyed by method name; a
			// repeated method name makes Add throw. The serialized method column is removed
			// afterwards, so a second call on the same table would find no such column.
			mMtdLookup = new Hashtable();
			Hashtable EleLookup;

			int methNameFld = methodTbl.Columns.IndexOf("MethodName");
			int methDataFld = methodTbl.Columns.IndexOf("SerializedMethod");

			foreach (DataRow row in methodTbl.Rows)
			{
				EleLookup = new Hashtable();
				FindEleUnits((string)row[methDataFld], EleLookup);
				mMtdLookup.Add(row[methNameFld].ToString(), EleLookup);
			}

			/* don't need it anymore */
			methodTbl.Columns.Remove("SerializedMethod");
		}

		/* format value to number of sig figs */
		private double formatValSigFigs(double val, int numSigFigs)
		{
			// Rounds through the text form: the value is formatted to numSigFigs significant
			// figures and parsed back. This overload ignores ApplySigFigs.
			string strval = Topos.Utility.Utils.FormatDoubleSigFigs(val, numSigFigs);
			val = System.Convert.ToDouble(strval);
			return val;
		}

		/* format value to number of sig figs */
		private double formatValSigFigs(double val)
		{
			// Rounds only when ApplySigFigs is set, using the configured count; otherwise the
			// value passes through unchanged.
			if (mSmplBrwParam.ApplySigFigs)
			{
				string strval = formatValSigFigsStr(val);
				val = System.Convert.ToDouble(strval);
			}
			return val;
		}

		/* format value to number of sig figs */
		private string formatValSigFigsStr(double val)
		{
			// Zero always becomes "0"; any other value is either rounded to NumSigFigs or given as
			// its plain ToString text.
			string strval = "0";

			if (val != 0)
			{
				if (mSmplBrwParam.ApplySigFigs)
				{
					strval = Topos.Utility.Utils.FormatDoubleSigFigs(val, mSmplBrwParam.NumSigFigs);
				}
				else
				{
					strval = val.ToString();
				}
			}
			return strval;
		}

		private DataTable SamplesWork(DataSet dataSet)
		{
			// Creates Samples with an auto-increment SampleNum key counting from 1; returns null
			// when the table already exists, so a non-null result means it was created here.
			DataTable sampleTbl = null;

			if (!dataSet.Tables.Contains("Samples"))
			{
				sampleTbl = dataSet.Tables.Add("Samples");
				DataColumn keyColumn = new DataColumn("SampleNum", Type.GetType("System.Int32"));
				keyColumn.AutoIncrement = true;
				keyColumn.AutoIncrementStep = 1;
				keyColumn.AutoIncrementSeed = 1;
				sampleTbl.Columns.Add(keyColumn);
			}
			return sampleTbl;
		}

		protected void SamplesDefWork(DataSet dataSet)
		{
			//
			// First will append sample type table, if it doesn't already exist
			//
			if (dataSet.Tables.Contains("Samples"))
			{
				// The dilution, volume and weight string columns are added together, with Dilution
				// as the guard, so a table that already has Dilution is left as is.
				// ApplyEleRepData reads "<-TotalDilution->" as the dilution factor.
				DataTable sampleTbl = dataSet.Tables["Samples"];
				if(!sampleTbl.Columns.Contains("Dilution"))
				{
					sampleTbl.Columns.Add("<-TotalDilution->", Type.GetType("System.String"));
					sampleTbl.Columns.Add("Dilution", Type.GetType("System.String"));
					sampleTbl.Columns.Add("Volume", Type.GetType("System.String"));
					sampleTbl.Columns.Add("Weight", Type.GetType("System.String"));
				}
			}
		}

		protected  void SamplesTypeWork(DataSet dataSet)
		{
			// Hands the Samples table, when present, to the table overload.
			if (dataSet.Tables.Contains("Samples"))
			{
				DataTable sampleTbl = dataSet.Tables["Samples"];
				if (sampleTbl != null)
				{
					SamplesTypeWork(sampleTbl);
				}
			}
		}

		protected void SamplesTypeWork(DataTable smplTbl)
		{
			if (smplTbl != null)
			{
				// Adds the SampleType text column if needed, then fills it per row from
				// SampleTypeID through the parameter object; a row whose ID yields no type keeps
				// its current value. mISetupParams must be a SampleBrowserParam or the cast
				// throws.
				if (!smplTbl.Columns.Contains("SampleType"))
				{
					smplTbl.Columns.Add("SampleType", Type.GetType("System.String"));
				}

				int smpleTypeIdIdx = smplTbl.Columns.IndexOf("SampleTypeID");
				int smpleTypeIdx = smplTbl.Columns.IndexOf("SampleType");

				if (smpleTypeIdIdx != -1 && smpleTypeIdx != -1)
				{
					foreach (DataRow row in smplTbl.Rows)
					{
						// The int cast requires SampleTypeID to hold an int in every row.
						object TypeVal = ((SampleBrowserParam)mISetupParams).GetSampleType((int)row[smpleTypeIdIdx]);
						if (TypeVal != null)
						{
							row[smpleTypeIdx] = TypeVal;
						}
					}
				}
			}
		}
				
		private DataTable ElementWork(DataSet dataSet)
		{
			// Creates ElementLines with an EleID key counting from 1 and the derived-value columns
			// the Apply helpers write; returns null when the table already exists.
			DataTable elementTbl = null;

			if (!dataSet.Tables.Contains("ElementLines"))
			{
				elementTbl = new DataTable("ElementLines");
				dataSet.Tables.Add(elementTbl);

				if (!elementTbl.Columns.Contains("EleID"))
				{
					DataColumn keyColumn = new DataColumn("EleID", Type.GetType("System.Int32"));
					keyColumn.AutoIncrement = true;
					keyColumn.AutoIncrementStep = 1;
					keyColumn.AutoIncrementSeed = 1;
					elementTbl.Columns.Add(keyColumn);

					elementTbl.Columns.Add("Element", Type.GetType("System.String"));
					elementTbl.Columns.Add("MeanConc", Type.GetType("System.Double"));
					elementTbl.Columns.Add("Unit", Type.GetType("System.String"));
					elementTbl.Columns.Add("CommonMeanConc", Type.GetType("System.Double"));
					elementTbl.Columns.Add("CommonUnit", Type.GetType("System.String"));
					elementTbl.Columns.Add("StdDev", Type.GetType("System.Double"));
					elementTbl.Columns.Add("RSD", Type.GetType("System.Double"));
					elementTbl.Columns.Add("ConcMin", Type.GetType("System.Double"));
					elementTbl.Columns.Add("ConcMax", Type.GetType("System.Double"));
					elementTbl.Columns.Add("DetectionLimit", Type.GetType("System.Double"));
					elementTbl.Columns.Add("ConcMinCorrected", Type.GetType("System.Double"));
					elementTbl.Columns.Add("ConcMaxCorrected", Type.GetType("System.Double"));
					elementTbl.Columns.Add("DetLimCorrected", Type.GetType("System.Double"));
					elementTbl.Columns.Add("Flag", Type.GetType("System.String"));
					elementTbl.Columns.Add("MeanConcRpt", Type.GetType("System.String"));
					elementTbl.Columns.Add("LimitMin", Type.GetType("System.Double"));
					elementTbl.Columns.Add("LimitMax", Type.GetType("System.Double"));
					elementTbl.Columns.Add("ResultReport", Type.GetType("System.Double"));
					elementTbl.Columns.Add("CheckResult", Type.GetType("System.String"));

					// IsChecked defaults to false, so only rows that went through a control-limit
					// check show true.
					DataColumn ckCol = new DataColumn("IsChecked", typeof(System.Boolean));
					ckCol.DefaultValue = false;
					elementTbl.Columns.Add(ckCol);

					elementTbl.Columns.Add("IntensityMean", Type.GetType("System.Double"));
					elementTbl.Columns.Add("IntensityMeanBGCorrected", Type.GetType("System.Double"));
					elementTbl.Columns.Add("IntensityMeanRelative", Type.GetType("System.Double"));
					// ExpectedConc and ControlClass default to null, so rows without control-limit
					// data stay empty.
					DataColumn expConc = new DataColumn("ExpectedConc", Type.GetType("System.Double"));
					expConc.AllowDBNull = true;
					expConc.DefaultValue = System.DBNull.Value;
					elementTbl.Columns.Add(expConc);
					DataColumn clClass = new DataColumn("ControlClass", Type.GetType("System.Int32"));
					clClass.AllowDBNull = true;
					clClass.DefaultValue = System.DBNull.Value;
					elementTbl.Columns.Add(clClass);
				}
			}
			return elementTbl;
		}

		private DataTable ElementWorkBrowser(DataSet dataSet)
		{
			// Browser variant: adds an empty ElementLines table with no columns, returning null
			// when one already exists.
			DataTable elementTbl = null;

			if (!dataSet.Tables.Contains("ElementLines"))
			{
				elementTbl = new DataTable("ElementLines");
				dataSet.Tables.Add(elementTbl);
			}
			return elementTbl;
		}

		private DataTable RepeatWork(DataSet dataSet)
		{
			// Creates Repeats with the columns ApplyRepeatValues fills plus EleID, which
			// ApplyEleRepData copies from the matching element row; returns null when the table
			// exists.
			DataTable elementTbl = null;

			if (!dataSet.Tables.Contains("Repeats"))
			{
				elementTbl = new DataTable("Repeats");
				dataSet.Tables.Add(elementTbl);

				if (!elementTbl.Columns.Contains("EleID"))
				{
					elementTbl.Columns.Add("RepNumber", Type.GetType("System.Int32"));
					elementTbl.Columns.Add("Element", Type.GetType("System.String"));
					elementTbl.Columns.Add("Conc", Type.GetType("System.Double"));
					elementTbl.Columns.Add("Unit", Type.GetType("System.String"));
					elementTbl.Columns.Add("CommonConc", Type.GetType("System.Double"));
					elementTbl.Columns.Add("CommonUnit", Type.GetType("System.String"));
					elementTbl.Columns.Add("Intensity", Type.GetType("System.Double"));
					elementTbl.Columns.Add("IntensityBGCorrected", Type.GetType("System.Double"));
					elementTbl.Columns.Add("IntensityRelative", Type.GetType("System.Double"));
					elementTbl.Columns.Add("EleID", Type.GetType("System.Int32"));
				}
			}
			return elementTbl;
		}

		private DataTable MethodWork(DataSet dataSet)
		{
			// Moves method names from a MethodList table into SampleMethodList, which is cleared
			// first, then drops MethodList; afterwards creates an empty Method table with an
			// auto-increment MethodID if none exists.
			DataTable methodTbl = null;

			if (dataSet.Tables.Contains("MethodList"))		// This related only to manual queries
			{
				DataTable sampleMethodList = dataSet.Tables["MethodList"];
				if (sampleMethodList.Rows.Count > 0)
				{
					int nameIdx = sampleMethodList.Columns.IndexOf("MethodName");
					mSmplBrwParam.SampleMethodList.Clear();
					// With both manual where lists set under calibration standards, names are
					// de-duplicated through a Hashtable in first-seen order; otherwise every row's
					// value is copied, duplicates included.
					if (mSmplBrwParam.ManualWhereList != null && mSmplBrwParam.CalStandards &&
						mSmplBrwParam.ManualStdWhereList != null)
					{
						Hashtable methodNames = new Hashtable();
						string methName;

						foreach (DataRow row in sampleMethodList.Rows)
						{
							methName = row[nameIdx].ToString();
							if (!methodNames.Contains(methName))
							{
								methodNames.Add(methName, null);
								mSmplBrwParam.SampleMethodList.Add(methName);
							}
						}
					}
					else 
					{
						foreach (DataRow row in sampleMethodList.Rows)
						{
							mSmplBrwParam.SampleMethodList.Add(row[nameIdx]);
						}
					}
				}
				// MethodList is removed even when it has no rows, so it never reaches the returned
				// data set.
				dataSet.Tables.Remove(sampleMethodList);
			}

			if (!dataSet.Tables.Contains("Method"))
			{
				methodTbl = new DataTable("Method");
				dataSet.Tables.Add(methodTbl);
				if (!methodTbl.Columns.Contains("MethodID"))
				{
					DataColumn keyColumn = new DataColumn("MethodID", Type.GetType("System.Int32"));
					keyColumn.AutoIncrement = true;
					keyColumn.AutoIncrementStep = 1;
					keyColumn.AutoIncrementSeed = 1;
					methodTbl.Columns.Add(keyColumn);
				}
			}
			return methodTbl;
		}

		/* Replaces sampletable method name with a relate to the method table. */
		private void CreateSmplToMethodRel(DataTable smplTbl, DataTable methodTbl)
		{
			/* Create link */
			if (!smplTbl.Columns.Contains("MethodID")) 
				smplTbl.Columns.Add("MethodID", Type.GetType("System.Int32"));

			// Builds a name-to-ID lookup from the method table and writes the ID into each
			// sample's MethodID column; a sample whose method name is not found keeps a null
			// MethodID. A repeated method name in the method table makes Add throw.
			int metdNameFldM = methodTbl.Columns.IndexOf("MethodName");
			int metdIDFldM = methodTbl.Columns.IndexOf("MethodID");

			/* Create lookup table of methodnames */
			Hashtable methodNames = new Hashtable();
			foreach (DataRow row in methodTbl.Rows)
			{
				methodNames.Add(row[metdNameFldM].ToString(), row[metdIDFldM]);
			}

			/* Load the joining field with lookup table */
			int metdNameFldS = smplTbl.Columns.IndexOf("MethodName");
			int metdIDFldS = smplTbl.Columns.IndexOf("MethodID");
			object methodID;
			foreach (DataRow row in smplTbl.Rows)
			{
				methodID = methodNames[row[metdNameFldS].ToString()];
				if (methodID != null)
					row[metdIDFldS] = methodID;
			}
		}

		/* Test if the element has been deleted from all methods in the sample */
		private bool IsEleDeleted(string elem, Hashtable delElemLookup)
		{
			// Both sides are lower-cased, so the match ignores case; a null lookup means nothing
			// was deleted.
			bool eleDel = false;
			if (delElemLookup != null)
			{
				eleDel = delElemLookup.Contains(elem.ToLower());
			}

			return eleDel;
		}

		/* Test if the element line has been deleted from all methods in the sample */
		private bool IsEleLineDeleted(string eleLine, Hashtable delElemLookup)
		{
			// Takes the element symbol from the start of the line name: one letter when the second
			// character is a space, otherwise two. Example: "C 193.0" gives "c" and "Fe 259.9"
			// gives "fe". Names of two characters or fewer never count as deleted.
			bool eleDel = false;
			if (delElemLookup != null && eleLine.Length > 2)
			{
				string eleName;
				if (eleLine[1] == ' ')
				{
					eleName = eleLine.Substring(0, 1);
				}
				else
				{
					eleName = eleLine.Substring(0, 2);
				}
				eleDel = delElemLookup.Contains(eleName.ToLower());
			}

			return eleDel;
		}

		private bool GetControlLimits(ref double limitMin, ref double limitMax, double targetConc, int classType)
		{
			// Returns false for any class above 1 and leaves the limits untouched. Class 1 treats
			// both limits as percentages of the target: 90 and 110 with target 5 become 4.5 and
			// 5.5. Classes of 1 or lower return true, and below 1 the limits stay as given.
			bool result = true;

			if (classType > 1)
			{
				result = false;
			}

			if (result && classType == 1)
			{
				limitMin = limitMin / 100.0 * targetConc;
				limitMax = limitMax / 100.0 * targetConc;
			}

			return result;
		}

		private void ApplyElementsValues(DataRow eleRow, DataRow[] eleValueRows, ref int valueRowId, string elementName, string unit, double totDilution, int sampleTypeID)
		{
			// Fills one element row from its base concentration and the shared value rows; a null
			// BaseConc leaves the row untouched. Value rows are scanned from valueRowId: rows
			// before the first match are skipped and the first mismatch after a match stops the
			// scan, so the rows must be grouped by element. valueRowId is moved to that stop so
			// the next element starts there.
			double dlDefValue;
			double maxDefValue;

			object dataValue;
			double dataDoubleValue;
			double meanConc;
			bool controlCheckPass = false;
			bool controlCheck = false;
			// limitMin and limitMax start at -9999.99, while minSaveValue and maxSaveValue use
			// -9999.9 as their not-found marker, which later checks compare against exactly.
			double limitMin = -9999.99;
			double limitMax = -9999.99;
			bool hasTargetValue = false;
			double targetConc = 0;
			int controlClass;
			bool chkStd = false;
			int idenTypeID;
			int iteration = 0;
			int resultType;
			double minSaveValue = -9999.9;
			double maxSaveValue = -9999.9;
			string tmpMeanStr;

			// Both limits default to 0: a 0 upper limit turns off the ">" check below, and a 0
			// detection limit only catches negative means.
			dlDefValue = 0;
			maxDefValue = 0;

			dataValue = eleRow[eleBaseConcIdx];
			if (dataValue != DBNull.Value)
			{
				/* first get data value */
				dataDoubleValue = (double)dataValue;

				/* Convert to method units */
				object unitConvert = GetConc(unit, dataDoubleValue);
				// The unit is written even when it has no divisor, and MeanConc then holds the
				// unconverted base value.
				eleRow[eleUnitIdx] = unit;
				if (unitConvert != null)
				{
					eleRow[eleMeanConcIdx] = unitConvert;
				}
				else
				{
					eleRow[eleMeanConcIdx] = dataDoubleValue;
				}
				// meanConc is the method-unit mean used for RSD, the limit checks and the report
				// text.
				meanConc = (double)eleRow[eleMeanConcIdx];

				// Rows with unit cps or an empty unit get no common value; all others get the ppm
				// conversion, rounded per ApplySigFigs.
				if (unit != "cps" && unit != "")
				{
					eleRow[eleCommUnitIdx] = GetCommUnit;
					dataValue = GetConc(GetCommUnit, dataDoubleValue);
					if (dataValue != null)
					{
						eleRow[eleCommConcIdx] = formatValSigFigs((double)dataValue);
					}
				}

				// ResultType is cast straight to int, so it must be non-null in ElementLines.
				resultType = (int)eleRow[eleResultTypeIdx];
				// Intensity reporting
				if (resultType == 2 /* Normal Intensity */ || resultType == 3 /* 3 - No Result */)
				{
					// For intensity result types the matching intensity values are copied in; for
					// control standards that step can also return min and max values, which are
					// converted to the method unit when found.
					ApplyElementsIntensityValues(eleRow, elementName, sampleTypeID, ref minSaveValue, ref maxSaveValue);
					if (minSaveValue != -9999.9)
					{
						// A unit without a divisor keeps the raw value through the null-coalescing
						// fallback.
						minSaveValue = (double)(GetConc(unit, minSaveValue) ?? minSaveValue);
					}
					if (maxSaveValue != -9999.9)
					{
						maxSaveValue = (double)(GetConc(unit, maxSaveValue) ?? maxSaveValue);
					}
				}

				/* Process Conc */
				int rowIdx = valueRowId;
				for (; rowIdx < eleValueRows.Length; rowIdx++)
				{
					DataRow valRow = eleValueRows[rowIdx];

					if (valRow[ValEleIdx].ToString() != elementName)
					{
						if (chkStd)
						{
							break;
						}
						else
						{
							continue;
						}
					}
					chkStd = true;

					// Value is cast straight to double, so a null Value in a matching row throws
					// InvalidCastException, which GetData rewraps as BSTierException.
					dataDoubleValue = (double)valRow[valValueIdx];

					/* Conver to method units */
					dataValue = GetConc(unit, dataDoubleValue);
					if (dataValue == null) 
						dataValue = dataDoubleValue;

					idenTypeID = (int)valRow[valIdentIdx];
					// The detection-limit row also drives control standards: for sample type 4
					// with an intensity result type, the method's limits and target are looked up,
					// converted to the method unit and written. Each of them is written only when
					// its unit conversion succeeds.
					if (idenTypeID == 257)	// DLim
					{
						/* Control Limits & Target Value - clone */
						if (sampleTypeID == 4)	// Control standard
						{
							if (resultType == 2 /* Normal Intensity */ || resultType == 3 /* 3 - No Result */)
							{

								hasTargetValue = true;
								// controlCheckPass records that limit data was found and governs
								// the Pass/Fail report below, while controlCheck also needs
								// GetControlLimits to accept the class and governs conversion and
								// storage of the limits.
								controlCheck = controlCheckPass = mMethodControlStd.GetLimitData(elementName, 
									ref limitMin, ref limitMax, out targetConc, out controlClass);

								if (controlCheck)
								{
									controlCheck = GetControlLimits(ref limitMin, ref limitMax, targetConc, controlClass);
								}

								if (controlCheck)
								{
									object convertedLimit = GetConc(unit, limitMin);
									if (convertedLimit != null)
									{
										limitMin = (double)convertedLimit;
										eleRow[eleLimitMinIdx] = limitMin;
									}

									convertedLimit = GetConc(unit, limitMax);
									if (convertedLimit != null)
									{
										limitMax = (double)convertedLimit;
										eleRow[eleLimitMaxIdx] = limitMax;
									}

									convertedLimit = GetConc(unit, targetConc);
									if (convertedLimit != null)
									{
										targetConc = (double)convertedLimit;
										eleRow[eleExpectedConcIdx] = targetConc;
									}
								}

								if (controlCheckPass)
								{
									eleRow[eleControlClassIdx] = controlClass;
								}
							}
						}

						// With control data and an intensity-derived minimum, that minimum
						// replaces the row value. The chosen value becomes both detection limit
						// and minimum, and the corrected forms are multiplied by the total
						// dilution. Example: DL 0.02 with dilution 50 gives 1.0.
						if (hasTargetValue && minSaveValue != -9999.9)
						{
							dlDefValue = minSaveValue;
						}
						else
						{
							dlDefValue = (double)dataValue;
						}
						eleRow[eleMinIdx] = dlDefValue;

						eleRow[eleDLIdx] = dlDefValue;
						dlDefValue *= totDilution;
						eleRow[eleDLCorrIdx] = formatValSigFigs(dlDefValue);
						eleRow[eleMinCorrIdx] = eleRow[eleDLCorrIdx];
						iteration++;
					}
					else if (idenTypeID == 513)
					{
						// Same pattern for the upper value: the intensity-derived maximum for
						// control standards, otherwise the row value, then times dilution for
						// ConcMaxCorrected.
						if (hasTargetValue && maxSaveValue != -9999.9)
						{
							maxDefValue = maxSaveValue;
						}
						else
						{
							maxDefValue = (double)dataValue;
						}
						eleRow[eleMaxIdx] = maxDefValue;
						maxDefValue *= totDilution;
						eleRow[eleMaxCorrIdx] = formatValSigFigs(maxDefValue);
						iteration++;
					}
					else if (idenTypeID == 129)	// SD
					{
						// StdDev is stored rounded, and RSD is taken from that stored value: SD
						// 0.2 with mean 4 gives 5 percent. A zero mean gives RSD 0 rather than a
						// division by zero. Without ApplySigFigs the RSD is still cut to 4
						// significant figures.
						eleRow[eleStdDevIdx] = formatValSigFigs((double)dataValue);
						double rsdv;
						if (meanConc == 0)
						{
							rsdv = 0;
						}
						else
						{
							rsdv = System.Math.Abs(((double)(eleRow[eleStdDevIdx])) / meanConc * 100.0);
						}
						if (!mSmplBrwParam.ApplySigFigs)
						{
							eleRow[eleRSDIdx] = formatValSigFigs(rsdv, 4);
						}
						else
						{
							eleRow[eleRSDIdx] = formatValSigFigs(rsdv);
						}
						iteration++;
					}
					else if (idenTypeID == 64)	// Intensity mean
					{
						// Intensity values are stored raw, without unit conversion.
						eleRow[eleIntMeanIdx] = dataDoubleValue;
						iteration++;
					}
					else if (idenTypeID == 66)	// Intensity mean Bgnd Corrected
					{
						eleRow[eleIntMeanBGIdx] = dataDoubleValue;
						iteration++;
					}
					else if (idenTypeID == 72)	// Intensity mean Relavative
					{
						eleRow[eleIntMeanRelIdx] = dataDoubleValue;
						iteration++;
					}
					else if (idenTypeID == 1025)	// RsltRport
					{
						eleRow[eleResultReportIdx] = dataDoubleValue;
						iteration++;
					}

					// The scan stops once seven recognized values have been read; rows of other
					// types pass without counting.
					if (iteration == 7)
						break;
				}

				// valueRowId moves only when this element had matching rows, so an element without
				// values leaves the position where the next element can use it.
				if (chkStd)
					valueRowId = rowIdx;

				// Control standards with target data get a Pass/Fail check: a mean outside
				// limitMin to limitMax is reported with an "F " prefix. Example: limits 4.5 and
				// 5.5 with mean 5.8 give "F 5.8" and Fail. Without limit data the result reads
				// "(No Check)".
				if (hasTargetValue)
				{
					tmpMeanStr = formatValSigFigsStr(meanConc);
					if (controlCheckPass)
					{
						eleRow[eleIsCheckIdx] = true;
						if (meanConc < limitMin || meanConc > limitMax)
						{
							eleRow[eleMeanConcRptIdx] = "F " + tmpMeanStr;
							eleRow[eleCheckResultIdx] = "Fail";
						}
						else
						{
							eleRow[eleMeanConcRptIdx] = tmpMeanStr;
							eleRow[eleCheckResultIdx] = "Pass";
						}
					}
					else
					{
						eleRow[eleIsCheckIdx] = false;
						eleRow[eleMeanConcRptIdx] = tmpMeanStr;
						eleRow[eleCheckResultIdx] = "(No Check)";
					}
				}
				else
				{
					/* check result with report detection limit */
					if (meanConc < dlDefValue)
					{
						// A mean below the detection limit is reported as "< " plus the limit, not
						// the mean: mean 0.01 with DL 0.02 gives "< 0.02" and Flag "<". As
						// dlDefValue stays 0 without a detection-limit row, only negative means
						// land here then.
						tmpMeanStr = formatValSigFigsStr(dlDefValue);
						eleRow[eleMeanConcRptIdx] = "< " + tmpMeanStr;
						eleRow[eleFlagIdx] = "<";
					}
					else if (maxDefValue != 0 && meanConc > maxDefValue)
					{
						// The upper check applies only when a non-zero maximum was read: mean 120
						// with maximum 100 gives "> 100" and Flag ">"; other means show their
						// rounded value.
						tmpMeanStr = formatValSigFigsStr(maxDefValue);
						eleRow[eleMeanConcRptIdx] = "> " + tmpMeanStr;
						eleRow[eleFlagIdx] = ">";
					}
					else
					{
						tmpMeanStr = formatValSigFigsStr(meanConc);
						eleRow[eleMeanConcRptIdx] = tmpMeanStr;
					}
				}
			}
		}

		private string GetElemSymbol(string elemname)
		{
			// Names of two characters or fewer are used as symbols already; longer ones keep the
			// text after the last hyphen, or the whole name when there is none. Example: "Line-Fe"
			// gives "Fe".
			if (elemname.Length <= 2)
			{
				return elemname;
			}

			string[] elemParts = elemname.Split('-');

			return elemParts[elemParts.Length - 1];
		}

		private void ApplyElementsIntensityValues(DataRow eleRow, string elementName, int sampleTypeID, 
													ref double lineswConcMin, ref double lineswConcMax)
		{
			// Copies intensity statistics for one element row. Its child rows, matched on
			// MeasureResultID and BaseConc equal to Value, must hold exactly one type-65 row whose
			// element symbol equals elementName. That row's ID minus one becomes the starting row
			// index, which relies on IDs counting from 0 so that an ID equals the row's position.
			if (mElemValueIntensityRelation != null)
			{
				DataTable resultsIntensityTbl = mLocalDS.Tables["ResultsValuesIntensity"];

				int resultsIntensRowIdx = -1;
				int identTypeID;
				string resultsIntensEle = null;
				string rowIntensEle;
				double resultsIntensValue;

				DataRow[] valueIntensRows = eleRow.GetChildRows(mElemValueIntensityRelation);

				if (valueIntensRows.Length == 1)
				{
					/* was only valueIntens ...means we got the queried Intens */
					DataRow valueIntensRow = valueIntensRows[0];
					identTypeID = (int)valueIntensRow[valIntIdentIdx];
					resultsIntensEle = valueIntensRow[valIntEleIdx].ToString();
					if (identTypeID == 65 && elementName == GetElemSymbol(resultsIntensEle))
					{
						resultsIntensRowIdx = (int)valueIntensRow[valIntIDIdx];
						resultsIntensRowIdx--;
					}
				}
				else if (valueIntensRows.Length > 1)
				{
					/* more than just intens, checking to get just the queried INtens */
					ArrayList matchingRows = new ArrayList();
					for (int i = 0; i < valueIntensRows.Length; i++)
					{
						DataRow valueIntensRow = valueIntensRows[i];
						identTypeID = (int)valueIntensRow[valIntIdentIdx];
						resultsIntensEle = valueIntensRow[valIntEleIdx].ToString();

						if (identTypeID == 65 && elementName == GetElemSymbol(resultsIntensEle))
						{
							matchingRows.Add(i);
						}
					}

					if (matchingRows.Count == 1)
					{
						DataRow valueIntensRow = valueIntensRows[(int)matchingRows[0]];
						resultsIntensRowIdx = (int)valueIntensRow[valIntIDIdx];
						resultsIntensEle = valueIntensRow[valIntEleIdx].ToString();
						resultsIntensRowIdx--;
					}
				}

				// From that start the scan walks forward while the Element text equals the
				// anchor's, counting recognized types until 3 are read, or 5 for sample type 4,
				// which also hands back min and max values.
				if (resultsIntensRowIdx != -1)
				{
					// 3 - Intens, BG, Rel (5 - include Min/Max for std smples)
					int intensIterations = 3;

					if (sampleTypeID == 4)
					{
						intensIterations = 5;
					}

					for (int i = 0; i < intensIterations && resultsIntensRowIdx < resultsIntensityTbl.Rows.Count; resultsIntensRowIdx++)
					{
						identTypeID = (int)resultsIntensityTbl.Rows[resultsIntensRowIdx][valIntIdentIdx];
						rowIntensEle = resultsIntensityTbl.Rows[resultsIntensRowIdx][valIntEleIdx].ToString();
						if (rowIntensEle.CompareTo(resultsIntensEle) != 0)
						{
							// Returning at the first row of another element keeps its neighbours'
							// values out of this row.
							return;
						}
						resultsIntensValue = (double)resultsIntensityTbl.Rows[resultsIntensRowIdx][valIntValueIdx];
						if (identTypeID == 64)
						{
							i++;
							eleRow[eleIntMeanIdx] = resultsIntensValue;
							resultsIntensRowIdx++;
						}
						else if (identTypeID == 66)
						{
							i++;
							eleRow[eleIntMeanBGIdx] = resultsIntensValue;
						}
						else if (identTypeID == 72)
						{
							i++;
							eleRow[eleIntMeanRelIdx] = resultsIntensValue;
						}
						else if (identTypeID == 513 && sampleTypeID == 4)
						{
							i++;
							lineswConcMax = resultsIntensValue;
						}
						else if (identTypeID == 257 && sampleTypeID == 4)
						{
							i++;
							lineswConcMin = resultsIntensValue;
						}
					}
				}
			}
		}
		
		private void ApplyStdElementsValues(DataRow eleRow, DataRow[] eleValueRows, ref int valueRowId, string elementName, string unit, double totDilution)
		{
			// Standard-sample variant: only the background-corrected and relative intensity means
			// are copied, with the same grouped scan and shared position as ApplyElementsValues.
			// Null values are passed over, and the scan stops once both are found.
			bool resultFound = false;
			DataRow valRow;
			int iteration = 0;

			/* Process intensity */
			int idenTypeID;		// int - ElmIdType
			object tmpdataValue;
			double dataDoubleValue;

			int rowIdx = valueRowId;
			for (; rowIdx < eleValueRows.Length; rowIdx++)
			{
				valRow = eleValueRows[rowIdx];

				if (valRow[ValEleIdx].ToString() != elementName)
				{
					if (resultFound)
					{
						break;
					}
					else
					{
						continue;
					}
				}
				resultFound = true;

				tmpdataValue = valRow[valValueIdx];
				if (tmpdataValue != System.DBNull.Value)
				{
					dataDoubleValue = (double)tmpdataValue;

					idenTypeID = (int)valRow[valIdentIdx];
					if (idenTypeID == 66)	// Intensity mean Bgnd Corrected
					{
						eleRow[eleIntMeanBGIdx] = dataDoubleValue;
						iteration++;
					}
					else if (idenTypeID == 72)	// Intensity mean Relavative
					{
						eleRow[eleIntMeanRelIdx] = dataDoubleValue;
						iteration++;
					}

					if (iteration == 2)
						break;
				}
			}

			if (resultFound)
				valueRowId = rowIdx;
		}

		private void ApplyRepeatValues(DataRow repRow, DataRow[] repValueRows, ref int valueRowId, string elementName, string unit)
		{
			DataRow valRow = null;
			object tmpdataValue = null;
			double dataDoubleValue;
			int iteration = 0;
			int idenTypeID;
			bool chkRep = false;

			// Converts the repeat's base concentration like the element mean, unconverted when the
			// unit has no divisor, and adds the ppm value unless the unit is cps or empty.
			// BaseConc must be non-null because it is cast directly.
			repRow[repUnitIdx] = unit;
			dataDoubleValue = (double)repRow[repBaseConcIdx];

			/* Convert to method units */
			tmpdataValue = GetConc(unit, dataDoubleValue);
			if (tmpdataValue != null)
			{
				repRow[repConcIdx] = tmpdataValue;
			}
			else
			{
				repRow[repConcIdx] = dataDoubleValue;
			}

			if (unit != "cps" && unit != "")
			{
				repRow[repCommUnitIdx] = GetCommUnit;
				tmpdataValue = GetConc(GetCommUnit, dataDoubleValue);
				if (tmpdataValue != null)
				{
					repRow[repCommConcIdx] = tmpdataValue;
				}
			}

			// Then copies intensity, background-corrected and relative values from the repeat
			// value rows with the same grouped scan and shared position as ApplyElementsValues,
			// and stops after three.
			int rowIdx = valueRowId;
			for (; rowIdx < repValueRows.Length; rowIdx++)
			{
				valRow = repValueRows[rowIdx];

				if (valRow[valRepEleIdx].ToString() != elementName)
				{
					if (chkRep)
					{
						break;
					}
					else
					{
						continue;
					}
				}
				chkRep = true;

				// Process Conc
				tmpdataValue = valRow[valRepValueIdx];
				if (tmpdataValue != null && tmpdataValue != System.DBNull.Value)
				{
					dataDoubleValue = (double)tmpdataValue;

					idenTypeID = (int)valRow[valRepIdentIdx];

					if (idenTypeID == 0)	// Intensity
					{
						repRow[repIntensityIdx] = dataDoubleValue;
						iteration++;
					}

					if (idenTypeID == 2)	// Intensity Background Corrected
					{
						repRow[repIntBGCorrIdx] = dataDoubleValue;
						iteration++;
					}
					else if (idenTypeID == 8)
					{
						repRow[repIntRelativeIdx] = dataDoubleValue;
						iteration++;
					}

					if (iteration == 3)
						break;
				}
			}

			if (chkRep)
				valueRowId = rowIdx;
		}

		private void ApplyStdRepeatValues(DataRow repRow, DataRow[] repValueRows, ref int valueRowId, string elementName, string unit)
		{
			// Standard-repeat variant: no concentration conversion, only the background-corrected
			// and relative intensities, stopping once both are read.
			DataRow valRow = null;
			object tmpdataValue = null;
			double dataDoubleValue;
			int iteration = 0;
			int idenTypeID;
			bool chkRep = false;

			int rowIdx = valueRowId;
			for (; rowIdx < repValueRows.Length; rowIdx++)
			{
				valRow = repValueRows[rowIdx];

				if (valRow[valRepEleIdx].ToString() != elementName)
				{
					if (chkRep)
					{
						break;
					}
					else
					{
						continue;
					}
				}
				chkRep = true;

				// Process Conc
				tmpdataValue = valRow[valRepValueIdx];
				if (tmpdataValue != null && tmpdataValue != System.DBNull.Value)
				{
					dataDoubleValue = (double)tmpdataValue;

					idenTypeID = (int)valRow[valRepIdentIdx];

					if (idenTypeID == 2)	// Intensity Background Corrected
					{
						repRow[repIntBGCorrIdx] = dataDoubleValue;
						iteration++;
					}
					else if (idenTypeID == 8)
					{
						repRow[repIntRelativeIdx] = dataDoubleValue;
						iteration++;
					}

					if (iteration == 2)
						break;
				}
			}
			if (chkRep)
				valueRowId = rowIdx;
		}


		private void ApplyEleRepData(DataSet dataSet, DataTable methodTbl, ArrayList delElemsList)
		{
			// Turns the raw query tables into the final per-element form: caches every column
			// position, builds the method unit lookups, then for each sample fills or deletes its
			// element rows and repeat rows. Deletions are only marked inside the loops and
			// committed by AcceptChanges at the end; the child-row arrays are separate copies, so
			// marking rows deleted does not upset the loops.
			DataTable sampleTbl = null;
			DataTable elementTbl = null;
			DataTable repTbl = null;
			DataTable resultsTbl = null;
			DataTable resultsIntensityTbl = null;
			DataRelation sampleRelation = null;
			DataRelation smplesRepTempRelation = null;
			DataRelation resultsRelation = null;
			DataRelation resultsIntensityRelation = null;
			// Reset first, so a data set without ElementValuesIntensity leaves the intensity
			// lookup switched off.
			mElemValueIntensityRelation = null;

			DataRow	eleRow;
			DataRow repRow;
			DataRow[] eleRows;
			DataRow[] resRows;
			DataRow[] repRows;

			int eleValueIdx = 0;
			int repValueIdx = 0;
			int eleRowIdx;
			int repRowIdx;
			mLocalDS = dataSet;

			bool delRow;
			bool repDelFlg;
			string	elementNameDefine;
			string elementName;
			string unit;
			double	totDilution;
			object tmpTotDilution;
			object tmpIdObj;
			int smplTypeID;
			string eleLineName;

			/* create hashtable of deleted element */
			Hashtable arryDelLookup = null;
			
			// Deleted names are lower-cased so the later tests ignore case; a name listed twice
			// makes Add throw. An empty list leaves the lookup null, meaning nothing is deleted.
			if (delElemsList.Count > 0)
			{
				arryDelLookup = new Hashtable();
				for (int i = 0; i < delElemsList.Count; i++)
				{
					arryDelLookup.Add(((string)(delElemsList[i])).ToLower(), null);
				}
			}

			Hashtable EleLookup;
			Hashtable chkEleIdNos = new Hashtable();
			string methName;

			// These locals are always null at this point, so every table is taken from the data
			// set by name; a missing table makes the following Columns access throw.
			if (sampleTbl == null) 
				sampleTbl = dataSet.Tables["Samples"];

			int sampleIdx = sampleTbl.Columns.IndexOf("SampleName");
			int MethNameFld = sampleTbl.Columns.IndexOf("MethodName");
			// The dilution column must be present, because indexing a row with -1 throws;
			// SamplesDefWork adds it.
			int totDilutionFld = sampleTbl.Columns.IndexOf("<-TotalDilution->");
			int smplTypeFld = sampleTbl.Columns.IndexOf("SampleTypeID");

			if (elementTbl == null) 
				elementTbl = dataSet.Tables["ElementLines"];
			// These fields must be set before any Apply helper runs, because the helpers index
			// rows with them.
			eleIDIdx = elementTbl.Columns.IndexOf("EleID");
			elementIdx = elementTbl.Columns.IndexOf("Element");
			eleBaseConcIdx = elementTbl.Columns.IndexOf("BaseConc");
			eleUnitIdx = elementTbl.Columns.IndexOf("Unit");
			eleMeanConcIdx = elementTbl.Columns.IndexOf("MeanConc");
			eleCommUnitIdx = elementTbl.Columns.IndexOf("CommonUnit");
			eleCommConcIdx = elementTbl.Columns.IndexOf("CommonMeanConc");
			eleStdDevIdx = elementTbl.Columns.IndexOf("StdDev");
			eleRSDIdx = elementTbl.Columns.IndexOf("RSD");
			eleLimitMinIdx = elementTbl.Columns.IndexOf("LimitMin");
			eleLimitMaxIdx = elementTbl.Columns.IndexOf("LimitMax");
			eleCheckResultIdx = elementTbl.Columns.IndexOf("CheckResult");
			eleIsCheckIdx = elementTbl.Columns.IndexOf("IsChecked");
			eleResultTypeIdx = elementTbl.Columns.IndexOf("ResultType");
			eleMinIdx = elementTbl.Columns.IndexOf("ConcMin");
			eleMaxIdx = elementTbl.Columns.IndexOf("ConcMax");
			eleDLIdx = elementTbl.Columns.IndexOf("DetectionLimit");
			eleMinCorrIdx = elementTbl.Columns.IndexOf("ConcMinCorrected");
			eleMaxCorrIdx = elementTbl.Columns.IndexOf("ConcMaxCorrected");
			eleDLCorrIdx = elementTbl.Columns.IndexOf("DetLimCorrected");
			eleFlagIdx = elementTbl.Columns.IndexOf("Flag");
			eleMeanConcRptIdx = elementTbl.Columns.IndexOf("MeanConcRpt");
			eleIntMeanIdx = elementTbl.Columns.IndexOf("IntensityMean");
			eleIntMeanBGIdx = elementTbl.Columns.IndexOf("IntensityMeanBGCorrected");
			eleIntMeanRelIdx = elementTbl.Columns.IndexOf("IntensityMeanRelative");
			eleResultReportIdx = elementTbl.Columns.IndexOf("ResultReport");
			eleExpectedConcIdx = elementTbl.Columns.IndexOf("ExpectedConc");
			eleControlClassIdx = elementTbl.Columns.IndexOf("ControlClass");

			if (resultsTbl == null) 
				resultsTbl = dataSet.Tables["ResultsValues"];

			valIdentIdx = resultsTbl.Columns.IndexOf("IdentifyType");
			ValEleIdx = resultsTbl.Columns.IndexOf("Element");
			valValueIdx = resultsTbl.Columns.IndexOf("Value");

			if (resultsIntensityTbl == null) 
				resultsIntensityTbl = dataSet.Tables["ResultsValuesIntensity"];

			valIntIdentIdx = resultsIntensityTbl.Columns.IndexOf("IdentifyType");
			valIntEleIdx = resultsIntensityTbl.Columns.IndexOf("Element");
			valIntValueIdx = resultsIntensityTbl.Columns.IndexOf("Value");
			valIntIDIdx = resultsIntensityTbl.Columns.IndexOf("ID");

			if (mSmplBrwParam.GetRepeats && dataSet.Tables.Contains("Repeats"))
			{
				if (repTbl == null) 
					repTbl = dataSet.Tables["Repeats"];

				repMeasIDIdx = repTbl.Columns.IndexOf("MeasureResultID");
				repEleIDIdx = repTbl.Columns.IndexOf("EleID");
				repElementIdx = repTbl.Columns.IndexOf("Element");
				repBaseConcIdx = repTbl.Columns.IndexOf("BaseConc");
				repUnitIdx = repTbl.Columns.IndexOf("Unit");
				repConcIdx = repTbl.Columns.IndexOf("Conc");
				repCommUnitIdx = repTbl.Columns.IndexOf("CommonUnit");
				repCommConcIdx = repTbl.Columns.IndexOf("CommonConc");
				repRepeatIdx = repTbl.Columns.IndexOf("RepNumber");
				repIntensityIdx = repTbl.Columns.IndexOf("Intensity");
				repIntRelativeIdx = repTbl.Columns.IndexOf("IntensityRelative");
				repIntBGCorrIdx = repTbl.Columns.IndexOf("IntensityBGCorrected");


				// SamplesRepTemp links samples to their repeat rows and is read only when repeats
				// are requested.
				smplesRepTempRelation = dataSet.Relations["SamplesRepTemp"];
			}

			// Relations are looked up by the names GetData gave them when it created them.
			sampleRelation = dataSet.Relations["SamplesElementLines"];
			resultsRelation = dataSet.Relations["ElementValues"];
			resultsIntensityRelation = dataSet.Relations["RepeatValuesTmp"];
			mElemValueIntensityRelation = dataSet.Relations["ElementValuesIntensity"];

			/* Determine element units used in methods */
			if (methodTbl != null)
			{
				// Runs before the sample loop, since every sample reads its method's unit lookup
				// from mMtdLookup.
				AssignElementUnits(methodTbl);
			}

			foreach (DataRow nextRow in sampleTbl.Rows)
			{
				/* Process the samples and add the eleline and rep data after.
				 * Reason is because the eles in the Ele table may not
				 * be defined for the sample method.
				 */
				delRow = true;

				totDilution = 1;
				tmpTotDilution = nextRow[totDilutionFld];
				if (tmpTotDilution != System.DBNull.Value)
				{
					totDilution = System.Convert.ToDouble(tmpTotDilution);
				}
				
				smplTypeID = -1;		// int - SmplType
				if (smplTypeFld != -1)
				{
					smplTypeID = (int)nextRow[smplTypeFld];
				}

				methName = nextRow[MethNameFld].ToString();
				// The lookup yields null when the sample's method is missing, and GetUnit then
				// falls back to ppb.
				EleLookup = (Hashtable)mMtdLookup[methName];
				// Per-sample map from element name as read to EleID, used to link repeat rows to
				// their element row; a name appearing twice in one sample makes Add throw.
				chkEleIdNos.Clear();

				/* Process element lines */
				eleRows = nextRow.GetChildRows(sampleRelation);
				// Value rows are fetched once per sample, from the first element row that is kept,
				// and that array plus eleValueIdx is shared by every later element row of the
				// sample.
				resRows = null;

				// Support DataRows deletions
				for (eleRowIdx = 0; eleRows.Length > eleRowIdx; eleRowIdx++)
				{
					eleRow = eleRows[eleRowIdx];
					bool eleDelFlg = false;

					/* Check if element/line is deleted from method */
					elementName = eleRow[elementIdx].ToString();
					// The EleID is recorded under the name as read, before a line name may replace
					// it in the row.
					chkEleIdNos.Add(elementName, eleRow[eleIDIdx]);
					unit = GetUnit(EleLookup, elementName, out eleLineName);
					// In line mode a line entry renames the element to its line name and the
					// deletion test uses the symbol at the start of that name; names starting with
					// 0x are always dropped; everything else is tested by plain element name.
					if ((mSmplBrwParam.GetLines || mSmplBrwParam.CalStandards) && eleLineName != null)
					{
						eleRow[elementIdx] = eleLineName;
						eleDelFlg = IsEleLineDeleted(eleLineName, arryDelLookup);
					}
					else if (elementName.StartsWith("0x"))
					{
						/* Need to get rid of these eles mixed in with actual ele names for now. */
						eleDelFlg = true;
					}
					else
					{
						eleDelFlg = IsEleDeleted(elementName, arryDelLookup);
					}

					if (eleDelFlg)
					{
						// Delete only marks the row; AcceptChanges below removes it.
						eleRows[eleRowIdx].Delete();
						continue;
					}

					/* Process element primary and suplimentary data */
					delRow = false;
					if (resRows == null)		// If no element lines + no reps then skip pulling
					{
						resRows = eleRow.GetChildRows(resultsRelation);
						eleValueIdx = 0;

						// For a control standard the limits are loaded for this method and the
						// sample's name before its first element row is filled.
						if(smplTypeID == 4)		// Control standard
						{
							if (mMethodControlStd == null)
							{
								mMethodControlStd = mProviderAccess.GetCirosMethodControlStd();
							}
							elementNameDefine = nextRow[sampleIdx].ToString();
							mMethodControlStd.GetControlStds(methName, elementNameDefine);
						}
					}

					// With standard samples queried, each row's StdSample flag picks the standard
					// or regular fill; otherwise every row gets the regular fill.
					if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
					{
						if ((bool)eleRow["StdSample"])
						{
							ApplyStdElementsValues(eleRow, resRows, ref eleValueIdx, elementName, unit, totDilution);
						}
						else
						{
							ApplyElementsValues(eleRow, resRows, ref eleValueIdx, elementName, unit, totDilution, smplTypeID);
						}
					}
					else
					{
						ApplyElementsValues(eleRow, resRows, ref eleValueIdx, elementName, unit, totDilution, smplTypeID);
					}
				}

				/* Process element/line replicate data */
				/* Done outside the eleline section, as repeat data is seperate from element data.
				 * Could be processed depending on settings */
				if (mSmplBrwParam.GetRepeats && dataSet.Tables.Contains("Repeats"))
				{
					int measID = -1;
					repRows = null;
					
					// Repeats are processed after the sample's element rows, so chkEleIdNos
					// already holds this sample's EleIDs.
					DataRow[] parentRows = nextRow.GetChildRows(smplesRepTempRelation);
					for (repRowIdx = 0; parentRows.Length > repRowIdx; repRowIdx++)
					{
						repRow = parentRows[repRowIdx];
						repDelFlg = false;

						/* Check if element/line is deleted from method */
						elementName = repRow[repElementIdx].ToString();
						unit = GetUnit(EleLookup, elementName, out eleLineName);
						if ((mSmplBrwParam.GetLines || mSmplBrwParam.CalStandards) && eleLineName != null)
						{
							repRow[repElementIdx] = eleLineName;
							repDelFlg = IsEleLineDeleted(eleLineName, arryDelLookup);
						}
						else if (elementName.StartsWith("0x"))
						{
							/* Need to get rid of these reps mixed in with actual elms for now. */
							repDelFlg = true;
						}
						else
						{
							repDelFlg = IsEleDeleted(elementName, arryDelLookup);
						}

						if (repDelFlg)
						{
							parentRows[repRowIdx].Delete();
							continue;
						}
						else
						{
							// RepNumber is raised by one, turning 0 into 1.
							repRow[repRepeatIdx] = (int)repRow[repRepeatIdx] + 1;

							// The EleID is found by the name as read, matching how chkEleIdNos was
							// keyed; an unknown name leaves EleID as it was.
							tmpIdObj = chkEleIdNos[elementName];
							if (tmpIdObj != null)
							{
								repRow[repEleIDIdx] = tmpIdObj;
							}
						}

						// Repeat value rows are fetched again only when MeasureResultID changes,
						// so consecutive repeats of one measurement share the array and the
						// position in repValueIdx.
						if (measID != (int)repRow[repMeasIDIdx])
						{
							measID = (int)repRow[repMeasIDIdx];

							repRows = repRow.GetChildRows(resultsIntensityRelation);
							repValueIdx = 0;

							// Repeat value column positions are resolved at the first measurement
							// seen, and only when a RepeatValues table exists.
							if (valRepIdentIdx == -1)
							{
								DataTable repValuesTbl = dataSet.Tables["RepeatValues"];
								if (repValuesTbl != null)
								{
									valRepIdentIdx = resultsTbl.Columns.IndexOf("IdentifyType");
									valRepEleIdx = resultsTbl.Columns.IndexOf("Element");
									valRepValueIdx = resultsTbl.Columns.IndexOf("Value");
								}
							}
						}

						if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
						{
							if ((bool)repRow["StdSample"])
							{
								if (valRepIdentIdx != -1)
								{
									ApplyStdRepeatValues(repRow, repRows, ref repValueIdx, elementName, unit);
								}
							}
							else
							{
								ApplyRepeatValues(repRow, repRows, ref repValueIdx, elementName, unit);
							}
						}
						else
						{
							ApplyRepeatValues(repRow, repRows, ref repValueIdx, elementName, unit);
						}
					}
				}

				// A sample whose element rows were all deleted, or that had none, is deleted too.
				if (delRow)
				{
					nextRow.Delete();
				}
			} // Methods iteration

			// AcceptChanges commits the Delete marks, removing those rows from each table.
			if (repTbl != null)
			{
				repTbl.AcceptChanges();
			}
			if (elementTbl != null)
			{
				elementTbl.AcceptChanges();
			}
			if (sampleTbl != null)
			{
				sampleTbl.AcceptChanges();
			}
		}

		/// <summary>
		/// Overrides base - in implementation
		/// </summary>
		protected override void EstablishDataTiers()
		{
		}

		/// <summary>
		/// InitSetup's the Dialog
		/// </summary>
		protected override IBSTierSetup InvokeBSTierSetup()
		{
			// Builds the setup dialog around this tier and the current parameters.
			SampleBrowserDlg setup = new SampleBrowserDlg(this, mISetupParams);
			return setup;
		}

		/// <summary>
		/// Return Query schematic
		/// </summary>
		protected override ISetupParams EstablishSetupParams()
		{
			// A fresh parameter set becomes the current one.
			SampleBrowserParam	sbParam = new SampleBrowserParam();
			mISetupParams = sbParam;
			return mISetupParams;
		}

		/// <summary>
		/// Initialize composite Query schematic from (request - saveStream)
		/// </summary>
		protected override ISetupParams EstablishSetupParams(Stream stream)
		{
			// Restores the parameter set from a binary stream; serialization, invocation and other
			// system failures are rewrapped as BSTierException with the cause attached, and a null
			// result also ends in a BSTierException.
			SampleBrowserParam	sbParam = null;

			try
			{
				// Read composite setup param class
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new
					System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				sbParam = (SampleBrowserParam)bf.Deserialize(stream);

				// if composite Qry object is available
				if (sbParam != null)
				{
					mISetupParams = sbParam;
				}
				else
				{
					throw(new BSTierException("Failed reading Query Parameters"));
				}
			}
			catch(System.Runtime.Serialization.SerializationException e)	// If file is corrupt
			{
				throw(new BSTierException("Failed reading Query Parameters", e));
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				throw(new BSTierException("Failed reading Query Parameters", e));
			}
			catch(System.SystemException e)
			{
				throw(new BSTierException("Failed reading Query Parameters", e));
			}
			return mISetupParams;
		}

		/// <summary>
		/// Overrides base - not used
		/// </summary>
		protected override void EstablishDepSessionObjects()
		{
		}

		/// <summary>
		/// Returns the Requested Result
		/// </summary>
		protected override DataSet GetData()
		{
			// Runs the full query: samples, as regular and standard blocks when calibration
			// standards are on, then sample definitions, element lines, values and intensities,
			// repeats and methods as the parameters request. Last come the per-element processing
			// and relation cleanup. Any DataTierException or SystemException is rewrapped as
			// BSTierException.
			DataSet dataSet;
			bool hiLite = true;
			DataTable samplesTable = null;
			DataTable methodTable = null;
			IGetData	getData;
			string[]	joinCols;
			int nextId = 0;

			// process acquisition types
			if(mAcquisitionType == AcquisitionType.Primary 
				|| mAcquisitionType == AcquisitionType.GetMore
				|| mAcquisitionType == AcquisitionType.Init)
			{	
				// Each call uses a new data set, so nextId is always 0 and CurrentSampleID starts
				// at the beginning of the ID list.
				dataSet = new DataSet();
				if (dataSet.Tables.Contains("Samples"))
				{
					nextId = dataSet.Tables["Samples"].Rows.Count;
				}
			}
			else
				throw(new BSTierException("Invalid or unsupported Data acquisition request for current Session"));

			try
			{
				mSmplBrwParam = (SampleBrowserParam)mISetupParams;

				// Refresh where list
				mSmplBrwParam.ManualWhereList = null;
				mSmplBrwParam.ManualStdWhereList = null;

				mSmplBrwParam.CurrentSampleID = nextId;

				samplesTable = SamplesWork(dataSet);

				// get result
				IGetData sampResults = mProviderAccess.GetCirosSampleResults();
				if (mSmplBrwParam.CalStandards)
				{
					IGetData stdSampResults = mProviderAccess.GetCirosStdSampleResults();

					// With calibration standards, nothing is fetched unless the first ID is
					// negative. Marker entries split the list into blocks: MarkerStdSampleIDs
					// blocks use the standard provider and get StdSample true, MarkerSampleIDs
					// blocks the regular one and false. Each step moves past the marker; the loop
					// ends at the list end or when an iteration leaves the index unmoved, and any
					// other entry throws.
					if ((int)mSmplBrwParam.SampleIDs[0] < 0)
					{
						int checkLastID = -1;
						while (mSmplBrwParam.CurrentSampleID < mSmplBrwParam.SampleIDs.Count &&
							checkLastID != mSmplBrwParam.CurrentSampleID)
						{

							checkLastID = mSmplBrwParam.CurrentSampleID;
							// At index 0 Samples has no StdSample column yet, so the block is
							// fetched first and StdStateInit then adds the column, filling the new
							// rows with the flag. Later blocks set the default before fetching,
							// since changing an existing column's default does not touch rows
							// already present.
							if ((int)mSmplBrwParam.SampleIDs[mSmplBrwParam.CurrentSampleID] == mSmplBrwParam.MarkerStdSampleIDs)
							{
								/* get std sample next */
								if (mSmplBrwParam.CurrentSampleID == 0)	/* if first in list start from return to start */
								{
									mSmplBrwParam.CurrentSampleID += 1;		/* skip start marker and get next block */
									stdSampResults.GetSessionData(dataSet, mISetupParams);
									StdStateInit(dataSet, "Samples", hiLite);
								}
								else
								{
									StdStateInit(dataSet, "Samples", hiLite);
									mSmplBrwParam.CurrentSampleID += 1;		/* skip start marker and get next block */
									stdSampResults.GetSessionData(dataSet, mISetupParams);
								}
							}
							else if ((int)mSmplBrwParam.SampleIDs[mSmplBrwParam.CurrentSampleID] == mSmplBrwParam.MarkerSampleIDs)
							{
								/* go to regular sample */
								if (mSmplBrwParam.CurrentSampleID == 0)	/* if first in list start from return to start */
								{
									mSmplBrwParam.CurrentSampleID += 1;		/* skip start marker and get next block */
									sampResults.GetSessionData(dataSet, mISetupParams);
									StdStateInit(dataSet, "Samples", !hiLite);
								}
								else
								{
									StdStateInit(dataSet, "Samples", !hiLite);
									mSmplBrwParam.CurrentSampleID += 1;		/* skip start marker and get next block */
									sampResults.GetSessionData(dataSet, mISetupParams);
								}
							}
							else
							{
								throw (new BSTierException("Invalid sample list format for Standard sample acquisition"));
							}
						}
					}
				}
				else
				{
					sampResults.GetSessionData(dataSet, mISetupParams);
					StdStateInit(dataSet, "Samples", !hiLite);
				}

				/* Work on the types */
				SamplesTypeWork(dataSet);
				SamplesDefWork(dataSet);

				/* Do some procssing on sample search criteria to findout 
				 * if we have to run a third query (methods with lines) just for
				 * the ones found in the primary query.  This is to avoid downloading
				 * all the sample's methods without lines when only a few methods
				 * are wanted for the rpt.
				 */
				if (mSmplBrwParam.CalStandards)
				{
					// ManualStdWhereList is tested right after this call; when it is non-null the
					// standard branches below are taken.
					AddInUtils.BuildStdManualWhereList(mSmplBrwParam);
				}

				// get sample sekection parameters
				IGetData sampDef = mProviderAccess.GetCirosSampleDef();
				// Regular and standard definition rows both land in SampleDefTemp, told apart by
				// StdSample, and are joined to Samples on SplID plus StdSample, so a regular and a
				// standard sample sharing a SplID stay apart.
				if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
				{
					sampDef.GetSessionData(dataSet, mISetupParams);
					StdStateInit(dataSet, "SampleDefTemp", !hiLite);

					StdStateInit(dataSet, "SampleDefTemp", hiLite);
					getData = mProviderAccess.GetCirosStdSampleDef();
					getData.GetSessionData(dataSet, mISetupParams);

					joinCols = new string[]{"SplID", "StdSample"};

					AddRelation(dataSet, "Samples", joinCols, "SampleDefTemp", joinCols, "SampleDefTempRel");
				}
				else
				{
					sampDef.GetSessionData(dataSet, mISetupParams);
					AddRelation(dataSet, "Samples", "SplID", "SampleDefTemp", "SplID", "SampleDefTempRel", false);
				}

				/* Resolve Sample Defination Data Names (with IDs) */
				int idColIdx = 0;	// default set to first collum	

				// ResolveSplDef runs while SampleDefTempRel exists; afterwards the temporary
				// relation and table are dropped.
				AddInUtils.ResolveSplDef(dataSet, idColIdx);

				DataRelation sampDefRelation = dataSet.Relations["SampleDefTempRel"];
				if (sampDefRelation != null)
				{
					dataSet.Relations.Remove(sampDefRelation);
					dataSet.Tables.Remove("SampleDefTemp");
				}

				// ElementLines gets its fixed columns first. Then measurement and value rows are
				// loaded and joined, Samples to ElementLines by sample and ElementLines to
				// ResultsValues by MeasureResultID, with StdSample added to the keys in the
				// standard branch.
				if (mSmplBrwParam.GetElements)
				{
					// Get element data
					ElementWork(dataSet);

					// Sessiontable data hookup to dataset
					IGetData measResults = mProviderAccess.GetCirosMeasResults();
					IGetData valuesResults = mProviderAccess.GetCirosResultsValues();

					if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
					{
						measResults.GetSessionData(dataSet, mISetupParams);
						StdStateInit(dataSet, "ElementLines", !hiLite);

						StdStateInit(dataSet, "ElementLines", hiLite);
						getData = mProviderAccess.GetCirosStdMeasResults();
						getData.GetSessionData(dataSet, mISetupParams);
						joinCols = new string[]{"SplID", "StdSample"};

						AddRelation(dataSet, "Samples", joinCols, "ElementLines", joinCols, "SamplesElementLines");

						valuesResults.GetSessionData(dataSet, mISetupParams);
						StdStateInit(dataSet, "ResultsValues", !hiLite);

						StdStateInit(dataSet, "ResultsValues", hiLite);
						getData = mProviderAccess.GetCirosStdResultsValues();
						getData.GetSessionData(dataSet, mISetupParams);

						joinCols = new string[]{"MeasureResultID", "StdSample"};

						AddRelation(dataSet, "ElementLines", joinCols, "ResultsValues", joinCols, "ElementValues");
					}
					else
					{
						measResults.GetSessionData(dataSet, mISetupParams);
						StdStateInit(dataSet, "ElementLines", !hiLite);

						AddRelation(dataSet, "Samples", "SplID", "ElementLines", "SplID", "SamplesElementLines", false);

						valuesResults.GetSessionData(dataSet, mISetupParams);
						StdStateInit(dataSet, "ResultsValues", !hiLite);

						AddRelation(dataSet, "ElementLines", "MeasureResultID", "ResultsValues", "MeasureResultID", "ElementValues", false);
					}

					//Create intensity table
					dataSet.Tables.Add("ResultsValuesIntensity");
					DataTable resultsTbl = dataSet.Tables["ResultsValuesIntensity"];
					DataColumn keyColumn = new DataColumn("ID", Type.GetType("System.Int32"));
					keyColumn.AutoIncrement = true;
					keyColumn.AutoIncrementStep = 1;
					keyColumn.AutoIncrementSeed = 0;
					resultsTbl.Columns.Add(keyColumn);

					valuesResults = mProviderAccess.GetCirosResultsValuesIntensity();
					valuesResults.GetSessionData(dataSet, mISetupParams);

					joinCols = new string[]{"MeasureResultID", "BaseConc"};
					string[] joinOnCol = new string[]{"MeasureResultID", "Value"};

					// This relation matches an element row's BaseConc against an intensity row's
					// Value within the same measurement.
					AddRelation(dataSet, "ElementLines", joinCols, "ResultsValuesIntensity", joinOnCol, "ElementValuesIntensity");
				}
				/* Get repeat data if requested */
				if (mSmplBrwParam.GetElements && mSmplBrwParam.GetRepeats)
				{
					// Repeats load only together with elements. Without calibration standards they
					// are fetched only when ManualWhereList is set; otherwise the Repeats table
					// stays empty and no repeat relations are made.
					RepeatWork(dataSet);
					IGetData repResults = mProviderAccess.GetCirosResultsRepeat();

					if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
					{
						repResults.GetSessionData(dataSet, mISetupParams);
						StdStateInit(dataSet, "Repeats", !hiLite);

						StdStateInit(dataSet, "Repeats", hiLite);
						getData = mProviderAccess.GetCirosStdResultsRepeat();
						getData.GetSessionData(dataSet, mISetupParams);
						joinCols = new string[]{"SplID", "StdSample"};

						AddRelation(dataSet, "Samples", joinCols, "Repeats", joinCols, "SamplesRepTemp");

						getData = mProviderAccess.GetCirosRepeatValues();
						getData.GetSessionData(dataSet, mISetupParams);

						StdStateInit(dataSet, "RepeatValues", !hiLite);

						StdStateInit(dataSet, "RepeatValues", hiLite);
						getData = mProviderAccess.GetCirosStdRepeatValues();
						getData.GetSessionData(dataSet, mISetupParams);
						joinCols = new string[]{"MeasureResultID", "StdSample"};

						AddRelation(dataSet, "Repeats", joinCols, "RepeatValues", joinCols, "RepeatValuesTmp");
					}
					else if (mSmplBrwParam.ManualWhereList != null)
					{
						repResults.GetSessionData(dataSet, mISetupParams);
						StdStateInit(dataSet, "Repeats", !hiLite);

						AddRelation(dataSet, "Samples", "SplID", "Repeats", "SplID", "SamplesRepTemp", false);

						getData = mProviderAccess.GetCirosRepeatValues();
						getData.GetSessionData(dataSet, mISetupParams);

						StdStateInit(dataSet, "RepeatValues", !hiLite);

						joinCols = new string[]{"MeasureResultID", "StdSample"};

						AddRelation(dataSet, "Repeats", joinCols, "RepeatValues", joinCols, "RepeatValuesTmp");
					}
				}

				/* Have to get pull the method info before the eleline info */
				if (mSmplBrwParam.GetMethodData || mSmplBrwParam.GetElements)
				{
					// Methods are loaded whenever elements are, since ApplyEleRepData reads each
					// method's serialized text for units.
					if (mSmplBrwParam.ManualWhereList != null)
					{
						IGetData methodList = mProviderAccess.GetCirosMethodList();
						methodList.GetSessionData(dataSet, mISetupParams);
					}

					if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
					{
						getData = mProviderAccess.GetStdCirosMethodList();
						getData.GetSessionData(dataSet, mISetupParams);
					}

					// MethodWork runs between the list fetch and the method fetch: it moves
					// MethodList into SampleMethodList and creates the Method table.
					methodTable = MethodWork(dataSet);
					IGetData meParams = mProviderAccess.GetCirosMethod();
					meParams.GetSessionData(dataSet, mISetupParams);
				}

				/* Handle the data in the tables retreaved and convert to user style dataset */
				if (mSmplBrwParam.GetElements || mSmplBrwParam.GetRepeats)
				{
					// Per-element processing needs the relations made above; afterwards
					// ResultsValues and ResultsValuesIntensity are dropped with their relations,
					// as are the temporary repeat relations and RepeatValues.
					ApplyEleRepData(dataSet, methodTable, mSmplBrwParam.DelElementList);

					// remove redundent BSTier data
					dataSet.Relations.Remove("ElementValues");		// Results values has moved to element table
					dataSet.Tables.Remove("ResultsValues");			// have a element level result data
					
					dataSet.Relations.Remove("ElementValuesIntensity");		// Results values has moved to element table
					dataSet.Tables.Remove("ResultsValuesIntensity");		// have a element level result data

					if (dataSet.Relations.Contains("SamplesRepTemp"))
					{ 
						dataSet.Relations.Remove("SamplesRepTemp");
					}

					if (dataSet.Relations.Contains("RepeatValuesTmp"))
					{
						dataSet.Relations.Remove("RepeatValuesTmp");
						dataSet.Tables.Remove("RepeatValues");			// have a element level result data
					}

					// Cleared so the next query loads control standards afresh.
					mMethodControlStd = null;
				}

				// ElementRepeat is added only after processing, because it joins on the EleID
				// values ApplyEleRepData copied into the repeats.
				if (mSmplBrwParam.GetElements && mSmplBrwParam.GetRepeats)
				{
					if (dataSet.Tables.Contains("Repeats"))
					{
						if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
						{
							joinCols = new string[]{"EleID", "StdSample"};
							AddRelation(dataSet, "ElementLines", joinCols, "Repeats", joinCols, "ElementRepeat");
						}
						else
						{
							AddRelation(dataSet, "ElementLines", "EleID", "Repeats", "EleID", "ElementRepeat", false);
						}
					}
				}

				/* Method only has joins for standard methods, if manual then link */
				if (mSmplBrwParam.GetMethodData)
				{
					// The sample-to-method link is built from method names and exposed as
					// SamplesMethod; without method data the Method table is dropped instead.
					if (samplesTable != null && methodTable != null)
					{
						CreateSmplToMethodRel(samplesTable, methodTable);
						AddRelation(dataSet, "Samples", "MethodID", "Method", "MethodID", "SamplesMethod", false);
					}
				}
				else if (dataSet.Tables.Contains("Method"))
				{
					dataSet.Tables.Remove("Method");
				}

				// In new-sample monitoring mode a primary query records the monitor's last row, so
				// the next refresh only looks past it; the table passed in is thrown away.
				if (mSmplBrwParam.IsRefreshNewSamplesState && mAcquisitionType != AcquisitionType.GetMore)
				{
					DataTable throwAwayTbl = new DataTable();
					IGetDataMonitor getMonitor = mProviderAccess.GetMonitorSample();
					mRefreshLastID = getMonitor.GetLastRow(throwAwayTbl, mISetupParams);
				}
			}
			catch(DataTierException e)
			{
				throw(new BSTierException("Failed getting Session Data", e));
			}
			catch(SystemException e)
			{
				throw(new BSTierException("Failed getting Session Data", e));
			}
			return dataSet;
		}

		/* adds a column to the given table flagging its rows as standard samples,
		 * or sets the default value of that column if it already exists.
		 */
		private void StdStateInit(DataSet dataSet, string tableName, bool stdState)
		{
			// The first call for a table adds StdSample with the given default, which also fills
			// rows already present; later calls only change the default, which affects rows added
			// afterwards. Callers pass false after a regular fetch to flag those rows, then true
			// before a standard fetch so the incoming rows arrive flagged.
			if (dataSet.Tables.Contains(tableName))
			{
				DataTable sampsTbl = dataSet.Tables[tableName];

				if (!sampsTbl.Columns.Contains("StdSample"))
				{
					DataColumn highLite = new DataColumn("StdSample", typeof(System.Boolean));
					highLite.DefaultValue = stdState;
					sampsTbl.Columns.Add(highLite);
				}
				else
				{
					DataColumn highLite = sampsTbl.Columns["StdSample"];
					highLite.DefaultValue = stdState;
				}
			}
		}

		/// <summary>
		/// Retrieve any new data replacing only changed - retrieve; reintegrate
		/// </summary>
		protected override DataSet GetRefreshData()
		{
			// Finds samples to refresh and reruns GetData for them, returning null when there is
			// nothing new. Outside monitoring mode the date range is reset and the browser query
			// supplies the samples; in monitoring mode the monitor's last row is compared with
			// mRefreshLastID.
			DataTable sampsTbl = null;
			IGetDataMonitor getMonitor = mProviderAccess.GetMonitorSample();

			if (mISetupParams != null)
			{
				SampleBrowserParam sBrwParam = (SampleBrowserParam)mISetupParams;
				if (!sBrwParam.IsRefreshNewSamplesState)		// If not 'refresh' watching for new samples
				{
					sBrwParam.InitRefreshStartEndDates();
					DataSet refreshSet = GetBrowserData();
					sampsTbl = refreshSet.Tables["Samples"];
				}
				else
				{
					// With no recorded position the refresh only records it and returns null, so
					// samples already shown are not fetched again.
					if (mRefreshLastID == -1)
					{
						DataTable throwAwayTbl = new DataTable();
						mRefreshLastID = getMonitor.GetLastRow(throwAwayTbl, mISetupParams);
						return null;
					}

					sampsTbl = new DataTable();
					DataTable compareTbl = new DataTable();

					int monitorLastRow = getMonitor.GetLastRow(compareTbl, mISetupParams);

					if (monitorLastRow > mRefreshLastID)
					{
						// Fetches the row range from the recorded ID to the current last row, e.g.
						// 120 to 125, and then stores 125; the position advances only when rows
						// came back, so an empty fetch is tried again next time.
						int numRowsReturned = getMonitor.GetDataRowRange(sampsTbl, mISetupParams, mRefreshLastID, monitorLastRow);
						if (numRowsReturned > 0)
						{
							mRefreshLastID = monitorLastRow;
						}
					}
				}

				if (sampsTbl != null)
				{
					if (sampsTbl.Rows.Count > 0)
					{
						// The ID list is rebuilt from the refreshed rows, with the standard-sample
						// builder when calibration standards are on, and replaces the parameter
						// list before GetData runs.
						if (sBrwParam.CalStandards)
						{
							sBrwParam.SampleIDs = AddInUtils.BuildStdSampleIDList(sampsTbl.Rows, mIdColName, sBrwParam);
						}
						else
						{
							sBrwParam.SampleIDs = AddInUtils.BuildSampleIDList(sampsTbl, mIdColName);
						}

						if (sBrwParam.SampleIDs != null && sBrwParam.SampleIDs.Count > 0)
						{
							return GetData();
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Retrieve any new data replacing only changed - retrieve; reintegrate
		/// </summary>
		public override bool RefreshSetupParams(string templateName)
		{
			/* Initialize base params */
			bool returnVal = base.RefreshSetupParams(templateName);

			/* Here if new batch state - to initialize refresh ID */
			if (returnVal && mSmplBrwParam.IsRefreshNewSamplesState && mRefreshLastID == -1)
			{
				// After a successful base refresh in monitoring mode with no stored position, the
				// monitor's last row is recorded so the first GetRefreshData already has one; this
				// reads mSmplBrwParam as set by an earlier query.
				DataTable throwAwayTbl = new DataTable();
				IGetDataMonitor getMonitor = mProviderAccess.GetMonitorSample();
				mRefreshLastID = getMonitor.GetLastRow(throwAwayTbl, mISetupParams);
			}
			return returnVal;
		}

		/* for browser, we only use a sample tbl */
		public override DataSet GetBrowserData()
		{
			// Builds a lighter data set for browsing: sample rows, standard rows appended and
			// flagged through StdSample when calibration standards are on, their types and
			// definitions, and browser-level measurement rows in ElementLines. Failures are
			// rewrapped as BSTierException.
			bool hiLite = true;
			IGetData	getData;
			DataSet dataSet = new DataSet();

			mSmplBrwParam = (SampleBrowserParam)mISetupParams;

			try
			{
				// get result
				IGetData sampResults = mProviderAccess.GetCirosSampleResults();
				sampResults.GetBrowserData(dataSet, mISetupParams);

				if (dataSet.Tables.Contains("Samples"))
				{
					DataTable sampTbl = dataSet.Tables["Samples"];

					if (mSmplBrwParam.CalStandards)
					{
						// Both calls are made here: the first adds StdSample as false for the
						// regular rows already loaded, the second sets true for the standard rows
						// fetched next.
						StdStateInit(dataSet, "Samples", !hiLite);
						StdStateInit(dataSet, "Samples", hiLite);
						getData = mProviderAccess.GetCirosStdSampleResults();
						getData.GetBrowserData(dataSet, mISetupParams);
					}

					/* Work on the types */
					SamplesTypeWork(dataSet);
					SamplesDefWork(dataSet);

					if (sampTbl.Columns.Contains("SampleTypeID"))
					{
						// SampleTypeID is dropped once SamplesTypeWork has translated it into
						// SampleType text.
						sampTbl.Columns.Remove("SampleTypeID");
					}

					// get sample sekection parameters
					IGetData sampDef = mProviderAccess.GetCirosSampleDef();

					string[] joinCols;

					if (mSmplBrwParam.CalStandards && mSmplBrwParam.ManualStdWhereList != null)
					{
						sampDef.GetSessionData(dataSet, mISetupParams);
						StdStateInit(dataSet, "SampleDefTemp", !hiLite);

						StdStateInit(dataSet, "SampleDefTemp", hiLite);
						getData = mProviderAccess.GetCirosStdSampleDef();
						getData.GetSessionData(dataSet, mISetupParams);

						joinCols = new string[]{"SplID", "StdSample"};

						AddRelation(dataSet, "Samples", joinCols, "SampleDefTemp", joinCols, "SampleDefTempRel");
					}
					else
					{
						sampDef.GetSessionData(dataSet, mISetupParams);
						AddRelation(dataSet, "Samples", "SplID", "SampleDefTemp", "SplID", "SampleDefTempRel", false);
					}
					/* Resolve Sample Defination Data Names (with IDs) */
					int idColIdx = 0;	// default set to first collum	
					AddInUtils.ResolveSplDef(dataSet, idColIdx);
					DataRelation sampDefRelation = dataSet.Relations["SampleDefTempRel"];
					if (sampDefRelation != null)
					{
						dataSet.Relations.Remove(sampDefRelation);
						dataSet.Tables.Remove("SampleDefTemp");
					}

					ElementWorkBrowser(dataSet);
					IGetData measResults = mProviderAccess.GetCirosMeasResults();
					measResults.GetBrowserData(dataSet, mISetupParams);
				}
			}
			catch(DataTierException e)
			{
				throw(new BSTierException("Failed getting Browser Data", e));
			}
			catch(SystemException e)
			{
				throw(new BSTierException("Failed getting Browser Data", e));
			}
			return dataSet;
		}

		/// <summary>
		/// There is one provider for the Add-in, so there is no need
		/// to allow the user to choose the provider.
		/// </summary>
		public override void EstablishProvider(DBConnection dbCon)
		{
			// allow dll to create it's own provider
			mProviderAccess = new ProviderMelvavelAccess();


			if(mProviderAccess == null)
			{
				throw(new BSTierException("Failed to get a valid file provider"));
			}
		}

		/// <summary>
		/// Returns the valid providers for the Add-in.
		/// </summary>
		public override ProviderType[] GetProviderList()
		{
			// A single provider type, the adapter, is offered.
			ProviderType[] typeList = new ProviderType[1];

			typeList[0] = ProviderType.ADAPTER;
			return typeList;
		}

		/// <summary>
		/// Tests the connection of the provider
		/// </summary>
		public override void TestConnection()
		{
			// A DataTierException from the test surfaces as a BSTierException carrying only its
			// message text.
			IGenPurpose generalData = mProviderAccess.GetGenPurpose();
			try
			{
				generalData.TestConnection();
			}
			catch(DataTierException e)
			{
				throw(new BSTierException(e.Message));
			}
		}
	}
}
