using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;

using Topos.Utils;
using Sherpa.DataTierInterface;
using Topos.ToposExceptions;

namespace BelveVel.Data
{
	/// <summary>
	/// SampleBrowserParam is a class derived from the BrowserParam class. 
	/// It holds the browser specifc parameters that set the criteria for the 
	/// browser data retrieval from a database.
	/// </summary>
	/// 

	//|927| MethodVersion field added
	//|1012| File format change
	//|1027| Save gets done in try/Catch block
	// 1075 contains  Elements Lines Display option, Sig Figures
	// 1173 Added Correction Data to SampleBrowserParam 
	[Serializable()]
	public class SampleBrowserParam : BrowserParam, ISerializable
	{
		#region Construction

		//|1012| Version number
		private int mVersion = 6;

		// bool variables, for the sample browser, determine what to retrieve
		private bool mUnknowns = true;
		private bool mCalStandards = false;
		private bool mQCs = false;
		private bool mGetElements = true;
		private bool mGetRepeats = true;
		//The following can be used to speed up the browser and the AddIn with user option
		private bool mGetMethodData = true;
	    //if true then just get samples that dont have any results

		private bool mGetNoResultsSamples = false; 
		//Does the Data AddIn do Sig Figs processing (when display Value because all Data AddsIns were having to
		//do there own version of this)
		private bool mApplySigFigs = true;
		//How many Sig figs to use
		private int mNumSigFigs = 4;
		// The Settings and member variables for Element Line Normalization.
		//The types of displays we currently have
		public enum ElementDisplayType 
		{
			/// <summary>
			/// Saved as ints under "ElemLineDisplay", so renumbering these changes how existing
			/// files load.
			/// </summary>
			Elements = 0,
			ElementLines = 1,
			Both = 2
		};
		//The display selection
		private ElementDisplayType mElemLineDisp;
		/// <summary>
		/// Only ever set by the ElemLineDisp setter.
		/// </summary>
		private bool mGetLines;
		private bool mGetLinesOnly;
		//UI option list to support the Controls branch
		private string[] mControlTypeSelections =new string[16] {"All", "Normal Controls", "Special Controls", "CCV", "CRI", "ICSA", "ICSAB", "ICV", "LCS", "QCS", "CCB", "ICB", "PB", "Dilution", "Duplicate", "Spike"};
		// Controls abbreviations list based on DataCalcs.aml pattern
		private string[] mSpecialControlsAbbrev =new string[13] {"CCV", "CRI", "ICSA", "ICSAB", "ICV", "LCS", "QCS", "CCB", "ICB", "PB", "Dil", "Dup", "Spike"};
		/// <summary>
		/// "All" is the first entry of mControlTypeSelections and stays in effect for files before
		/// version 5.
		/// </summary>
		private string mControlTypeSelect = "All";
		private ArrayList mUserNames;
		private ArrayList mSampleTypeIds;
		private ArrayList mMethodNames;
		// Following are the items that are currently selected on the Modify created
		//param object of the browser.
		private ArrayList mEleIDs;
		private ArrayList mElementNames;
		private ArrayList mDelElementNames;
		//build a list of the sample ids that correspond to the standard samples
		private ArrayList mStdSamples;
		/// <summary>
		/// Public fields rather than constants, so a caller can change the markers on one instance.
		/// </summary>
		public int MarkerStdSampleIDs = -1; //When this value exists in the SampleID list, this begins the StdSample list.
		public int MarkerSampleIDs = -2; //When this value exists in the list, it signifies that the standards is over.

		/// <summary>
		/// SampleBrowserParam constructor. Call the base class.
		/// </summary>
		public SampleBrowserParam() 
		{
			mDateTimeParams = new DateTimeParams();
			mUserNames = new ArrayList();
			mSampleTypeIds = new ArrayList();
			mMethodNames = new ArrayList();
			mEleIDs = new ArrayList();
			mSampleMethodNames = new ArrayList();
			mElementNames = new ArrayList();
			mDelElementNames = new ArrayList();
            mStdSamples = new ArrayList();
			initSampleTypes();
		}

		/// <summary>
		/// Deserialization constructor. Each version test below leaves its fields at their
		/// initializer defaults when an older file lacks those keys. For example, a version 3 file
		/// keeps mUnknowns true, mCalStandards and mQCs false, and mControlTypeSelect "All".
		/// </summary>
		protected SampleBrowserParam(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt)
		{
			// These lists are never written by GetObjectData, so they always start empty after a
			// load.
			mEleIDs = new ArrayList();
			mSampleMethodNames = new ArrayList();
            mStdSamples = new ArrayList();

			// Because this constructor gets called regardless of how the class was
			// stored, we have to pull all of the data out of the info block and
			// store them in member variables or, if we can, directly

			//For each version check the read order here
			int version = (int)info.GetValue("SampleBrowserVersion", typeof(int));

			// Keys written since the first version are read without a version test, so a missing
			// one throws SerializationException.
			mGetElements = info.GetBoolean("GetElements");
			mGetRepeats = info.GetBoolean("GetRepeats");
			mGetMethodData = info.GetBoolean("GetMethodData");
			mMethodNames = (ArrayList)info.GetValue("MethodNames", typeof(ArrayList));
			mUserNames = (ArrayList)info.GetValue("UserNames", typeof(ArrayList));
			mSampleTypeIds = (ArrayList)info.GetValue("SampleTypeIds", typeof(ArrayList));
			// Created before the version branches so the legacy date translation and LoadItems
			// both fill this same instance.
			mDateTimeParams = new DateTimeParams();
			//Read backward compatibility dates
			if (version < 6)
			{
				// Before version 6 the date choice was stored as these three values. They are
				// converted using the StartDate and EndDate held at this point.
				string DateSelectType = info.GetString("DateSelectType");
				int DaysSelected = info.GetInt32("DaysSelected");
				int WeeksSelected = info.GetInt32("WeeksSelected");
				//Translate fixed dates to a DateTimeParams() equivalent to back compatability
				mDateTimeParams.BackwardCompInit(DateSelectType, DaysSelected, WeeksSelected, StartDate, EndDate);
			}
			// Each threshold must equal the mVersion in which GetObjectData began writing that
			// key. A new field needs a higher mVersion and a new block here.
			if (version >= 2)
				mGetNoResultsSamples = info.GetBoolean("GetNoResultsSamples");
			if (version >= 3)
			{
				mApplySigFigs = info.GetBoolean("ApplySigFigs");
				// Set through the ElemLineDisp property rather than the field so mGetLines and
				// mGetLinesOnly are derived. Files before version 3 leave the enum at 0 (Elements)
				// with both flags false, which agree.
				mNumSigFigs = (int)info.GetValue("NumSigFigs", typeof(int));
		        // Element Line Normalization changes
				ElemLineDisp = (ElementDisplayType)info.GetValue("ElemLineDisplay", typeof(int));		
		 	}
		    if (version >= 4)
			{
			    mUnknowns = info.GetBoolean("GetUnknowns");
		  	    mCalStandards = info.GetBoolean("GetCalStandards");
			    mQCs = info.GetBoolean("GetQCs");
			}
			if (version >= 5)
			{
				mControlTypeSelect = info.GetString("ControlTypeSelect");
			}
			if (version >= 6)
			{
				// GetObjectData no longer writes the three legacy date keys, so the version < 6
				// branch and this one never both run.
				mDateTimeParams.LoadItems(info);
			}
			//These stay empty so the user has to chose them all over again.
			mElementNames = new ArrayList();
			mDelElementNames = new ArrayList();
			// The sample type table is not serialized and is rebuilt on every load.
			initSampleTypes();
		}

		/// <summary>
		/// Always writes the current mVersion and every key. SerializationInfo looks values up by
		/// name, so the order of AddValue calls is free; only the version tests on the read side
		/// matter.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext ctxt) 
		{
			// The base writes its keys first. A name here equal to a base key makes AddValue throw
			// SerializationException.
			base.GetObjectData(info, ctxt);
			//For each version check the read order here
			info.AddValue( "SampleBrowserVersion", mVersion);

			info.AddValue("GetElements", mGetElements);
			info.AddValue("GetRepeats", mGetRepeats);
			info.AddValue("GetMethodData", mGetMethodData);
			info.AddValue("MethodNames", mMethodNames);
			info.AddValue("UserNames", mUserNames);
			info.AddValue("SampleTypeIds", mSampleTypeIds);
	
			info.AddValue("GetNoResultsSamples", mGetNoResultsSamples);
			info.AddValue("ApplySigFigs", mApplySigFigs);
			info.AddValue("NumSigFigs", mNumSigFigs);
		
			// Element Line Normalization changes
			info.AddValue("ElemLineDisplay", (int)ElemLineDisp);
			
			info.AddValue("GetUnknowns", mUnknowns);
			info.AddValue("GetCalStandards", mCalStandards);
			info.AddValue("GetQCs", mQCs);
			info.AddValue("ControlTypeSelect", mControlTypeSelect);
			// Read back by LoadItems only when the stored version is 6 or higher.
			mDateTimeParams.SaveItems(info);
		}
		#endregion

		#region Refresh Date Time Serialization

		/// <summary>
		/// Retrieve the DateTimeParams that corresponds to the Refresh checkbox and corresponding controls
		/// </summary>
		public DateTimeParams RefDateTimeParams{get{return mDateTimeParams;}}

		 
		/// <summary>
		/// For the normal (reference) case, reinitialize the Start and End Dates 
		/// </summary>
		public void InitStartEndDates()
		{
			// The return value of InitStartEndDate is ignored here, so the base dates are copied
			// whether or not it reports success.
			mDateTimeParams.InitStartEndDate();
			base.StartDate = mDateTimeParams.StartDate;
			base.EndDate = mDateTimeParams.EndDate;
		}

		/// <summary>
		/// Initialize the StartDate and EndDate to refresh the specific refresh mechanism as
		/// specified in RefDateTimeRefreshParams member object. This crucial.   To enable
		/// refresh and manual refresh. This has crucial consequences. Sampleprep can actually
		/// save and restore samples by reproducing all the select criterion. But the start/end
		/// dates have to be recalculated.
		/// </summary>
		public void InitRefreshStartEndDates()
		{	
			// StartDate and EndDate keep their current values when InitStartEndDate returns false.
			if ((RefDateTimeParams != null) &&
				(RefDateTimeParams.InitStartEndDate()
				))
			{
				StartDate = RefDateTimeParams.StartDate;
				EndDate = RefDateTimeParams.EndDate;
			}
		}
		#endregion

		#region ISerializable members
		// bool variable, for the sample browser, determine what to retrieve
		public bool Unknowns
		{
			get
			{
				return mUnknowns;
			}
			set
			{
				mUnknowns = value;
			}
		}

		public bool CalStandards
		{
			get
			{
				return mCalStandards;
			}
			set
			{
				mCalStandards = value;
			}
		}

		public bool QCs
		{
			get
			{
				return mQCs;
			}
			set
			{
				mQCs = value;
			}
		}

		public bool GetElements
		{
			get
			{
				return mGetElements;
			}
			set
			{
				mGetElements = value;
			}
		}

		public bool GetRepeats
		{
			get
			{
				return mGetRepeats;
			}
			set
			{
				mGetRepeats = value;
			}
		}
		// If Element Line concept is present.
		public bool GetLines {get{return mGetLines;}}

		public bool GetLinesOnly {get{return mGetLinesOnly;}}

		public bool GetMethodData 
		{
			get
			{
				return mGetMethodData;
			}
			set
			{
				mGetMethodData = value;
			}
		}

		public bool GetNoResultsSamples
		{
			get
			{
				return mGetNoResultsSamples;
			}
			set
			{
				mGetNoResultsSamples = value;
			}
		}
		public bool ApplySigFigs
		{
			get
			{
				return mApplySigFigs;
			}
			set
			{
				mApplySigFigs = value;
			}
		}
		public int NumSigFigs
		{
			get
			{
				return mNumSigFigs;
			}
			set
			{
				mNumSigFigs = value;
			}
		}
		
		// Element Line Normalization changes
		public ElementDisplayType ElemLineDisp 
		{
			get
			{
				return mElemLineDisp;
			}
			set
			{
				mElemLineDisp = value;
				// ElementLines gives lines only, Elements gives no lines, and anything else gives
				// lines plus elements. That includes Both and any unnamed int read from a file.
				if (mElemLineDisp == ElementDisplayType.ElementLines) 
				{
					mGetLines = true;
					mGetLinesOnly = true;
				}
				else if (mElemLineDisp == ElementDisplayType.Elements) 
				{
					mGetLines = false;
					mGetLinesOnly = false;
				}
				else 
				{
					mGetLines = true;
					mGetLinesOnly = false;
				}
			}
		}

		public ArrayList UserList
		{
			get 
			{
				return mUserNames;
			}
			set
			{
				mUserNames = value;
			}
		}

		public ArrayList SampleTypeIdList
		{
			get 
			{
				return mSampleTypeIds;
			}
			set
			{
				mSampleTypeIds = value;
			}
		}
		public ArrayList MethodList
		{
			get 
			{
				return mMethodNames;
			}
			set
			{
				mMethodNames = value;
			}
		}
		//Sample method list
		public ArrayList SampleMethodList
		{
			get 
			{
				return mSampleMethodNames;
			}
			set
			{
				mSampleMethodNames = value;
			}
		}
		/// <summary>
		///This is generated by a where clause, this string is used for logic that can't be executed
		///in the where clause, such as checking if all samples for testplan are loaded
		/// </summary>
		public string ManualWhereList
		{
			get
			{
				return mManualWhereList;
			}
			set
			{
				mManualWhereList = value;
			}
		}
		public string ManualStdWhereList
		{
			get
			{
				return mManualStdWhereList;
			}
			set
			{
				mManualStdWhereList = value;
			}
		}

		public ArrayList EleIDs 
		{
			get
			{
				return mEleIDs;
			}
			set
			{
				mEleIDs = value;
			}
		}
		//standards sample ID list
		public ArrayList StdSamples 
		{
			get
			{
				return mStdSamples;
			}
			set
			{
				mStdSamples = value;
			}
		}
	    //The Logic is that the first samples are the std samples then markersamples deleniates the beginning the data samples. The user samples are interspersed
		//with element data samples following the user sample, that's the difficult part.  Get the next sampleID from this list
		//to find out if this user sample also has element data.
		public int CurrentSampleID 
		{
			get
			{
				return mCurrentSampleID;
			}
			set
			{
				mCurrentSampleID = value;
			}
		}
		//Use this list for the speedy data window when the Element filter is applied
		public ArrayList ElementList 
		{
			get
			{
				return mElementNames;
			}
			set
			{
				mElementNames = value;
			}
		}
		public ArrayList DelElementList 
		{
			get
			{
				return mDelElementNames;
			}
			set
			{
				mDelElementNames = value;
			}
		}

		// The package selection
		public string ControlTypeSelect {get{return mControlTypeSelect;} set{mControlTypeSelect = value;}}
		/// <summary>
		/// Returns the internal array itself, so changes made by a caller are seen by this
		/// instance.
		/// </summary>
		public string[] ControlTypeSelections {get{return mControlTypeSelections;}}
		//Gets the abbreviation (first three letters) of the control selection, this is important for matching viz patterns.
		public string ControlTypeSelectAbbrev 
		{
			get
			{
				// Names longer than five characters are cut to three, e.g. "Normal Controls" to
				// "Nor" and "Duplicate" to "Dup". "ICSAB", "Spike" and "All" stay whole.
				if (mControlTypeSelect.Length > 5)
					return mControlTypeSelect.Substring(0, 3);
				else 
					return mControlTypeSelect;
			}
		}

		/// <summary>
		/// Returns a copy of the special control abbrev array
		/// </summary>
		/// <returns></returns>
		public string[] GetSpecialControls()
		{
			// Copied element by element so callers cannot change this instance's array.
			string[] result = new string[mSpecialControlsAbbrev.Length];
			for (int i=0; i < mSpecialControlsAbbrev.Length; i++)
				result[i] = mSpecialControlsAbbrev[i];
			return result;
		}
		#endregion

		#region Private/Protected Methods and Attributes

		private ArrayList mSampleMethodNames;
		private int mCurrentSampleID;
		//The start and end date that get stored in the browserparam
		private DateTimeParams mDateTimeParams;
		//This data is the where clause string that gets reused throughout the rest of the application.
		private string mManualWhereList;
		private string mManualStdWhereList;
		private Hashtable mTransSampleType;
		/// <summary>
		/// Private methods to support public access to Constants tables info
		/// </summary>
		private void initSampleTypes()
		{

			//Table of legacy SampleTypeIDs and SampleTypeNames as of version 4.7.1
			mTransSampleType = new Hashtable();
			// Hashtable.Add throws on a duplicate key, so each id may appear only once. Keys are
			// boxed ints, so lookups must pass an int.
			mTransSampleType.Add(0, "unknown");
			mTransSampleType.Add(1, "calibration");
			mTransSampleType.Add(2, "standardization");
			mTransSampleType.Add(4, "control");
			mTransSampleType.Add(8, "binary");
			mTransSampleType.Add(16, "type standardization");
			mTransSampleType.Add(32, "mastercalibration");
			mTransSampleType.Add(64, "reprofiling");
			mTransSampleType.Add(128, "calibration_blank");
			mTransSampleType.Add(256, "bec and dl high");
			mTransSampleType.Add(512, "calib verif");
			mTransSampleType.Add(1024, "interference check");
			mTransSampleType.Add(2048, "spike");
			mTransSampleType.Add(4096, "laboratory control");
			mTransSampleType.Add(8192, "duplicate");
			mTransSampleType.Add(16384, "dilution");
			mTransSampleType.Add(32768, "preparation blank");
			mTransSampleType.Add(65536, "bracketing");
			mTransSampleType.Add(131072, "dyn meas corr");
			mTransSampleType.Add(262144, "smart bg corr");
		}
		/// <summary>
		/// Utility methods to support filtering and display
		/// </summary>
		public int GetSampleTypeId(string sampletype)
		{
			// Linear scan with exact, case-sensitive matching. Returns -1 when no name matches.
			foreach (DictionaryEntry kvp in mTransSampleType) 
				if ((string)kvp.Value == sampletype)
					return (int)kvp.Key;
			return -1;
		}
		/// <summary>
		/// Translate back compatability data from older versions
		/// </summary>
		public string GetSampleType(int Id)
		{
			// The Hashtable indexer yields null for an unknown id, so this returns null rather
			// than throwing.
			return (string) mTransSampleType[Id];
		}

		/// <summary>
		/// Put this in a try/catch block to make sure errors get handled appropriately
		/// </summary>
		/// <param name="stream">Stream to be stored to</param>
		public override void Save(Stream stream)
		{
			// SerializationException and TargetInvocationException both derive from
			// SystemException. C# requires the derived catches to come before the SystemException
			// one.
			try
			{
				BinaryFormatter Bf = new BinaryFormatter();
				Bf.Serialize(stream, this);	
			}
			catch (SerializationException e)
			{
				throw new BSTierException("Failed Saving Session Query params", e);
				
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				throw new BSTierException("Failed Saving Session Query params", e);
			}
			catch (SystemException e)
			{
				throw new BSTierException("Failed Saving Session Query Params", e);
			}
		}
		#endregion
	}
}
