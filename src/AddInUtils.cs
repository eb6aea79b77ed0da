using System;
using System.Collections;
using System.Data;
using System.Text;
using Topos.ToposExceptions;
namespace BelveVel.Data
{
	/// <summary>
	/// <p>AddInUtils</p>
	/// <p>The first portion of this file provides Data Tables/Sets access utilities </p>
	/// <p>The second portion of this file provides Data Tables manupulation functions"</p>
	/// </summary>
	/// 
	/// <example> 
	/// <p><b>Example:</b></p>
	///	<code>
	///		//Not an object
	///	</code>
	/// </example>
	/// 
	/// <seealso>Sherpa Package Class Diagram</seealso>
	public class AddInUtils
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public AddInUtils()
		{
		}

        /// <summary>
        /// ResolveSplDef
        /// </summary>
        /// 
        /// <remarks>
        /// The relationship between SampleDefTemp and Samples tables MUST be in place.
        /// The sample definition  values are resolved based on the Sample Identifier strings
        /// found on the sample definition.The string value are transfered over by replacing spaces
        /// with underscores in Identifier field.If the column (based on Identifier string) does not already 
        /// exist in the samples table, it will be added as a string column to the end of the current Samples table columns.
        /// All transfers proceed from sample to sample row by row.
        /// </remarks>
		public static void ResolveSplDef(DataSet ds, int splStartRow)
		{
			// Caches Identifier text to Samples column ordinal for the whole call, so each
			// identifier is looked up or added only once however many samples use it.
			Hashtable splNameOrdinalLookUp = new Hashtable();
			DataRow[] rows;
			DataRow sRow;
			string idtOrgName;
			int ordinal;
			DataRelation splDefRel = null;
			DataTable Samples = null;
			DataTable splDefTable = null;
			const string idtField = "Identifier";
			const string valField = "FieldTxt";
			int identifierCol = -1;
			int fieldTxtCol = -1;


			// Each piece is optional: if the relation, the Samples table or either SampleDefTemp
			// column is missing, the method returns without changing anything.
			if (ds.Relations.Contains("SampleDefTempRel"))
			{
				splDefRel = ds.Relations["SampleDefTempRel"];
			}
			if (ds.Tables.Contains("Samples"))
			{
				Samples = ds.Tables["Samples"];
			}
			if (ds.Tables.Contains("SampleDefTemp"))
			{
				splDefTable = ds.Tables["SampleDefTemp"];
				identifierCol = splDefTable.Columns.IndexOf(idtField);
				fieldTxtCol = splDefTable.Columns.IndexOf(valField);

			}
			if (Samples != null && splDefRel != null && 
				identifierCol != -1 && fieldTxtCol != -1)
			{
				//For each sample
				for (int i = splStartRow; i < Samples.Rows.Count; i++)
				{
					// Rows before splStartRow are left untouched, and a splStartRow at or past
					// Rows.Count does no work.
					sRow = Samples.Rows[i];
					rows = sRow.GetChildRows(splDefRel);
					foreach (DataRow splDefRow in rows)
					{	
						// Identifier must hold a string, because a DBNull value fails this cast.
						idtOrgName = (string)splDefRow[identifierCol];
						// This may append a column to Samples, so the column count can grow while
						// the loop runs.
						ordinal = GetSplColOrdinal(idtOrgName, Samples, splNameOrdinalLookUp);
						if (ordinal != -1)
						{
							// If two child rows share an identifier, the later row's FieldTxt
							// overwrites the earlier one in the same sample row.
							sRow[ordinal] = splDefRow[fieldTxtCol];
						}
					}
				}
			}
		}


		/// <summary>
		/// GetSplColOrdinal. 
		/// </summary>
		/// <remarks>
		/// 1. convert sample def name from 'XXX XXX" to "XXX_XXX_XXX"
		/// 2. Create a new Sample Coumn in the Samples table foir the monitor if it does not exist.
		/// 3. Store in the hastable with Key Identfier==idtOrgName and lookupvalue==column ordinal
		/// </remarks>
		private static int GetSplColOrdinal(string idtOrgName, DataTable splTbl, Hashtable colOrdinalLookUp)
		{
			int splColOrdinal = -1;
			object o;
			// Hashtable returns null for a missing key. The key is the identifier before spaces
			// are replaced, so "A B" and "A_B" are cached separately but resolve to the same
			// column.
			o = colOrdinalLookUp[idtOrgName];
			if (o != null)
			{
				splColOrdinal = (int)o;
			}
			else
			{
				// Example: "Cal Std 1" becomes column "Cal_Std_1".
				string modSplDefName = idtOrgName.Replace(" ", "_");
				splColOrdinal = splTbl.Columns.IndexOf(modSplDefName);

				if (splColOrdinal != -1)
				{
					// Only ordinals that were found are cached; -1 is never stored, so a miss is
					// retried on the next call.
					colOrdinalLookUp.Add(idtOrgName, splColOrdinal);
				}
				else
				{
					//add then
					try
					{

						// The new column is a string column added after the existing ones, so
						// ordinals already in the cache stay valid.
						splTbl.Columns.Add(modSplDefName, Type.GetType("System.String"));
						splColOrdinal = splTbl.Columns.IndexOf(modSplDefName);
						if (splColOrdinal != -1)
						{
							colOrdinalLookUp.Add(idtOrgName, splColOrdinal);
						}
					}
					catch (DuplicateNameException ev)
					{
						// This clause must stay ahead of the SystemException one, because
						// DuplicateNameException derives from SystemException.
						throw new BSTierException("Duplictate column name. Tried to add Column name - " + modSplDefName, ev);
					}
					catch (SystemException ev)
					{
						throw new BSTierException("Error while trying to add Column name - " + modSplDefName, ev);
					}
				}
			}
			// Returns -1 only when the newly added column cannot be found again.
			return splColOrdinal;
		}


		/// <summary>
		/// SampleIDs is one flat list in which a marker value switches which list the following IDs
		/// go to. Example: [MarkerStd, 5, 6, Marker, 9] gives ManualStdWhereList "(5,6) " and
		/// ManualWhereList "(9) ". IDs before the first marker are dropped unless a marker value is
		/// 0.
		/// </summary>
		public static void BuildStdManualWhereList(SampleBrowserParam smplBrwParam)
		{
			// Both lists are reset first, so a block with no IDs ends as null instead of keeping a
			// previous call's text.
			smplBrwParam.ManualWhereList = null;
			smplBrwParam.ManualStdWhereList = null;
			int prevMarker = 0;

			if (smplBrwParam.SampleIDs.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				StringBuilder sbStd = new StringBuilder();

				//add once for each different marker type
				for (int i = 0; i < smplBrwParam.SampleIDs.Count; i++)
				{
					// Every entry must be a boxed int for this cast.
					if ((int)smplBrwParam.SampleIDs[i] == smplBrwParam.MarkerStdSampleIDs)
					{
						prevMarker = smplBrwParam.MarkerStdSampleIDs;
					}
					else if ((int)smplBrwParam.SampleIDs[i] == smplBrwParam.MarkerSampleIDs)
					{
						prevMarker = smplBrwParam.MarkerSampleIDs;
					}
					else if (prevMarker == smplBrwParam.MarkerStdSampleIDs)
					{
						if (sbStd.Length == 0)
						{
							sbStd.Append("(");
							sbStd.Append(smplBrwParam.SampleIDs[i]);
						}
						else
						{
							sbStd.Append(",");
							sbStd.Append(smplBrwParam.SampleIDs[i]);
						}
					}
					else if (prevMarker == smplBrwParam.MarkerSampleIDs)
					{
						if (sb.Length == 0)
						{
							sb.Append("(");
							sb.Append(smplBrwParam.SampleIDs[i]);
						}
						else
						{
							sb.Append(",");
							sb.Append(smplBrwParam.SampleIDs[i]);
						}
					}
				}
				// The trailing space lets callers append more SQL directly after the list.
				if (sbStd.Length > 0)
				{
					sbStd.Append(") ");
					smplBrwParam.ManualStdWhereList = sbStd.ToString();
				}

				if (sb.Length > 0)
				{
					sb.Append(") ");
					smplBrwParam.ManualWhereList = sb.ToString();
				}
			}
		}


		/// <summary>
		/// BuildSampleIDList
		/// </summary>
		/// 
		/// <remarks>Takes the provided table and returns an Array List of its sample Id column</remarks>
		public static ArrayList BuildSampleIDList(DataTable tbl, string idColName)
		{
			ArrayList sampleIDs = new ArrayList();
			int idIndex = -1;

			if (tbl.Rows.Count > 0)
			{
				idIndex = tbl.Columns.IndexOf(idColName);

				if (idIndex != -1)
				{
					foreach (DataRow r in tbl.Rows)
					{
						sampleIDs.Add(r[idIndex]);
					}
				}
			}

			// Returns null, not an empty list, when the table has no rows or lacks idColName, so
			// callers must check for null.
			if (sampleIDs.Count > 0)
			{
				return sampleIDs;
			}
			return null;
		}

		/// <summary>
		/// BuildStdSampleIDList
		/// </summary>
		/// 
		/// <remarks>Takes the provided sample rows and returns their sample Ids in the form the standard sample
		/// acquisition reads: the standards (rows with StdSample true) behind MarkerStdSampleIDs, then the samples
		/// behind MarkerSampleIDs, each block only when it has any</remarks>
		public static ArrayList BuildStdSampleIDList(IEnumerable rows, string idColName, SampleBrowserParam smplBrwParam)
		{
			ArrayList stdSampleIDs = new ArrayList();
			ArrayList sampleIDs = new ArrayList();

			foreach (DataRow r in rows)
			{
				// Rows whose table has no StdSample column count as ordinary samples. A DBNull
				// StdSample fails the bool cast.
				if (r.Table.Columns.Contains("StdSample") && (bool)r["StdSample"])
				{
					stdSampleIDs.Add(r[idColName]);
				}
				else
				{
					sampleIDs.Add(r[idColName]);
				}
			}

			// Example: standards 3 and 4 with sample 7 give [MarkerStd, 3, 4, Marker, 7], the
			// layout BuildStdManualWhereList splits. No rows gives an empty list, not null.
			ArrayList list = new ArrayList();
			if (stdSampleIDs.Count > 0)
			{
				list.Add(smplBrwParam.MarkerStdSampleIDs);
				list.AddRange(stdSampleIDs);
			}
			if (sampleIDs.Count > 0)
			{
				list.Add(smplBrwParam.MarkerSampleIDs);
				list.AddRange(sampleIDs);
			}
			return list;
		}

		/// <summary>
		/// BuildManualWhereList
		/// </summary>
		/// 
		/// <remarks>Takes the provided table and appends to a string builder all the sampleIDs that are in the 
		/// table starting with the row index startIdx - places the sampleIDs into a parenthesised IN list for the 
		/// where clause of a SQL statement</remarks>
		public static string BuildManualWhereList(DataTable tbl, string idColName, int startIdx)
		{
			StringBuilder sb = null;
			int idIndex = -1;
			int rCnt = tbl.Rows.Count;
			int i = startIdx;

			sb = new StringBuilder();

			if (rCnt > 0)
			{
				idIndex = tbl.Columns.IndexOf(idColName);
				// A startIdx at or past the row count returns null, as does an empty table or a
				// missing column.
				if (idIndex != -1 && startIdx < rCnt)
				{
					// Example: IDs 10, 11, 12 with startIdx 1 give " (11,12) ". Values are written
					// unquoted, so they are expected to be numeric.
					sb.AppendFormat(" ({0}", tbl.Rows[i++][idIndex]);
					for (; i < rCnt; i++)
					{
						sb.AppendFormat(",{0}", tbl.Rows[i][idIndex]);
					}
					sb.Append(") ");

					return sb.ToString();
				}
			}
			return null;
		}


		/// <summary>
		/// BuildManualWhereList
		/// </summary>
		public static string BuildManualWhereList(ArrayList list)
		{
			StringBuilder sb = new StringBuilder();

			if (list.Count > 0)
			{
				sb.Append("(");
				// Example: [4, 8] gives "(4,8) ". Values are unquoted, and an empty list returns
				// null.
				sb.AppendFormat("{0}", list[0]);
				for (int idx = 1; idx < list.Count; idx++)
				{
					sb.AppendFormat(",{0}", list[idx]);
				}
				sb.Append(") ");
				return sb.ToString();
			}
			return null;
		}
	}
}
