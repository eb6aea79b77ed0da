using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Text;

using Topos.TPDataTier;
using Sherpa.DataTierInterface;
using Sherpa.BSTierInterface;

namespace BelveVel.Data
{
	//|927| replaced all string by StringBuilder
	//|1012| File format change
	//|1047| Improved performance for accessing Methods Table
	//|1075| contains  Elements Lines Display option, Sig Figures

	//|1161| Improved perfomance by moving all where clause items.
	//|1171,1191| Moved SampleTypeName from samples file to sampleType
	//|1192| Modified for Element Line Norm
	


	#region Class CirosSampleAccess
	/// <summary>
	/// CirosSampleAccess is a concrete class derived from the MSAccessOLE base class.
	/// It implements the methods for retrieving sample browser and session 
	/// information from the Ciros database
	/// </summary>
	/// 
	public class CirosSampleAccess : MSAccessOLE, IGetData
	{
		#region CirosSampleAccess
		/// <overloads></overloads>
		/// <summary>
		/// Constructor for CirosSampleAccess.
		/// Call the constructor for the base class, initializing the protected
		/// OleDbConnection attribute.
		/// </summary>
		/// <param name="connection">OleDbConnection</param>
		public CirosSampleAccess (OleDbConnection connection) : base (connection)
		{
			// "SplID" matches the alias that the queries below give to SampleResultID.
			TableName = "Samples";
			PrimaryKey = "SplID";
		}
		#endregion

		#region GetBrowserData
		///<summary>
		///Call the dbProcedure that retrieves the sample data from the Project Browser into the sampleBrDataSet.
		///</summary>
		///<param name="dataSet">IrisBrowserSamplesDataSet</param>
		///<param name="brParam">BrowserParam Class</param>
		public void GetBrowserData (DataSet dataSet, ISetupParams brParam) 
		{
			int rowsReturned = -1;
			StringBuilder sqlCmd;	
			ArrayList queryValues = new ArrayList();

			SampleBrowserParam SBrParm = (SampleBrowserParam)brParam;
			//setup the query parameters
			sqlCmd = new StringBuilder("SELECT DISTINCT");
			sqlCmd.Append(" S.SampleResultID AS SplID, ");
			sqlCmd.Append(" SampleName, StoreDateTime, MethodName, MethodVersion, UserID AS [User], ");
			sqlCmd.Append(" SampleType AS [SampleTypeID]");
			// Without GetNoResultsSamples, only samples that have a matching result row are
			// returned. The joins can repeat a sample once for each result, which is why the query
			// uses SELECT DISTINCT.
			if (SBrParm.GetNoResultsSamples)
			{
				sqlCmd.Append(" FROM KSampleResultTbl S ");
				sqlCmd.Append(" WHERE StoreDateTime >= @StartDate and StoreDateTime <= @EndDate");
			}
			else
			{
				sqlCmd.Append(" FROM ((KSampleResultTbl S ");
				sqlCmd.Append(" INNER JOIN KMeasureResultTbl M ON S.SampleResultID = M.SampleResultID) ");
				sqlCmd.Append(" INNER JOIN KResultValueTbl R ON M.MeasureResultID = R.MeasureResultID) ");
				sqlCmd.Append(" WHERE StoreDateTime >= @StartDate and StoreDateTime <= @EndDate");
				sqlCmd.Append(" AND ((R.ResultType = 2 OR R.ResultType = 3) AND M.MeasureID = 0 AND M.ResultType <> 2) ");
			}

			// The two dates are bound first and queryValues after them, in the order their "?"
			// placeholders appear in the text: methods, then the control prefix, then users. Any
			// new placeholder must keep that order.
			if ((SBrParm.MethodList != null) && (SBrParm.MethodList.Count > 0))
			{
				sqlCmd.Append(" AND (");
				sqlCmd.Append("MethodName = ?");
				queryValues.Add(Convert.ToString(SBrParm.MethodList[0]));
				for (int index=1; index < SBrParm.MethodList.Count; index++)
				{
					sqlCmd.Append(" OR MethodName = ?");
					queryValues.Add(Convert.ToString(SBrParm.MethodList[index]));
				}
				sqlCmd.Append(")");
			}

			if ((SBrParm.SampleTypeIdList != null) && (SBrParm.SampleTypeIdList.Count > 0))
			{
				sqlCmd.Append(" AND (");
				sqlCmd.AppendFormat("SampleType = {0}", SBrParm.SampleTypeIdList[0]);
				for (int index = 1; index < SBrParm.SampleTypeIdList.Count; index++)
				{
					sqlCmd.AppendFormat(" OR SampleType = {0}", SBrParm.SampleTypeIdList[index]);
				}
				sqlCmd.Append(")");

				// The control filter is decided by the type of the first entry in SampleTypeIdList
				// only.
				string sampleType = SBrParm.GetSampleType((int)SBrParm.SampleTypeIdList[0]);

				if (sampleType == "control" && SBrParm.ControlTypeSelect != "All")
				{
					sqlCmd.Append(" AND (");
					if (SBrParm.ControlTypeSelect == "Normal Controls")
					{
						string controlSQLCmd;

						string[] specControlList = SBrParm.GetSpecialControls();

						// "Normal Controls" rejects every name that starts with a special-control
						// prefix (conditions joined with AND). "Special Controls" below accepts a
						// name with any such prefix (joined with OR).
						for (int index = 0; index < (specControlList.Length); index++)
						{
							controlSQLCmd = String.Format("SampleName Not Like '{0}%'", specControlList[index]);
							if (index < (specControlList.Length - 1)) controlSQLCmd += " AND ";
							sqlCmd.Append(controlSQLCmd);
						}
					}
					else if (SBrParm.ControlTypeSelect == "Special Controls")
					{
						string controlSQLCmd;

						string[] specControlList = SBrParm.GetSpecialControls();

						for (int index = 0; index < (specControlList.Length); index++)
						{
							controlSQLCmd = String.Format("SampleName Like '{0}%'", specControlList[index]);
							if (index < (specControlList.Length - 1)) controlSQLCmd += " OR ";
							sqlCmd.Append(controlSQLCmd);
						}
					}
					else
					{
						// Example: abbreviation "ICSA" gives the pattern "ICSA%".
						string CS = (SBrParm.ControlTypeSelectAbbrev) + "%";
						sqlCmd.Append("SampleName Like ?");
						queryValues.Add(CS);
						//This is hack to deal with the similarities between ICSA and ICSAB
						if (CS == "ICSA%") sqlCmd.Append(" AND SampleName Not Like 'ICSAB%'");
					}
					sqlCmd.Append(")");
				}
			}

			if ((SBrParm.UserList != null) && (SBrParm.UserList.Count > 0))
			{
				sqlCmd.Append(" AND (");
				sqlCmd.Append("UserID = ?");
				queryValues.Add(Convert.ToString(SBrParm.UserList[0]));
				for(int index=1; index < SBrParm.UserList.Count; index++)
				{
					sqlCmd.Append(" OR UserID = ?");
					queryValues.Add(Convert.ToString(SBrParm.UserList[index]));
				}
				sqlCmd.Append(")");
			}
			
            // Rows come back ordered by ID, so the IN list built from row 0 is in ascending order.
            sqlCmd.Append(" ORDER BY S.SampleResultID");

			OleDbCommand sqlCommand = new OleDbCommand(sqlCmd.ToString(), Connection);

			//setup parameter list (to optimze calls to the server)

			sqlCommand.Parameters.Add("@StartDate", OleDbType.Date, 8).Value = SBrParm.StartDate;
			sqlCommand.Parameters.Add("@EndDate", OleDbType.Date, 8).Value = SBrParm.EndDate;
			for (int index = 0; index < queryValues.Count; index++)
				sqlCommand.Parameters.AddWithValue("@Param" + index, queryValues[index]);
			try
			{
				rowsReturned = base.LoadDataSet(dataSet, sqlCommand);
				// ManualWhereList is only replaced when rows come back; otherwise it keeps
				// whatever it held before.
				if ((rowsReturned > 0) && dataSet.Tables.Contains("Samples"))
				{
					SBrParm.ManualWhereList = AddInUtils.BuildManualWhereList(dataSet.Tables["Samples"], "SplID", 0);
				}
			}
			catch (DataTierException ex)
			{
				throw new DataTierException(
					"Failed Loading Sample Data", ex);			
			}
		}
		#endregion

		#region GetSessionData
		/// <summary>
		/// Call the dbProcedure to retrives session infomation from the browser 
		/// </summary>
		/// <param name="dataSet">IrisBrowserSamplesDataSet</param>
		/// <param name="brParam">BrowserParam Class</param>
		public void GetSessionData(DataSet dataSet, ISetupParams brParam) 
		{
			StringBuilder sqlCmd;
			OleDbCommand sqlCommand;

			//build the comma delimited list to return all session information

			SampleBrowserParam SBrParm = (SampleBrowserParam)brParam;
			// SampleIDs is consumed in batches through CurrentSampleID. The entry at
			// CurrentSampleID is always taken, followed by the next IDs up to the first negative
			// one. Example: [5, 6, -1, 9] from 0 gives "(5,6)" and leaves CurrentSampleID at 2;
			// the next call gives "(-1,9)" and leaves it at 4.
			if (SBrParm.SampleIDs.Count > 0)
			{
				StringBuilder manualWhere = new StringBuilder();
				int SampleIDMax = SBrParm.SampleIDs.Count;
				if (SampleIDMax > 0)
				{
					manualWhere.Append("(");
					manualWhere.Append(SBrParm.SampleIDs[SBrParm.CurrentSampleID++]);
					// Entries must be boxed ints for this cast. CurrentSampleID advances together
					// with index, so it stops on the first negative entry.
					for (int index = SBrParm.CurrentSampleID; (index < SampleIDMax) && ((int)SBrParm.SampleIDs[index] >= 0); index++)
					{
						manualWhere.Append(",");
						manualWhere.Append(SBrParm.SampleIDs[index]);
						SBrParm.CurrentSampleID++;
					}
				}
				manualWhere.Append(")");
				// ManualWhereList is overwritten with this batch and spliced into the query
				// unquoted.
				SBrParm.ManualWhereList = manualWhere.ToString();

				sqlCmd = new StringBuilder("SELECT SampleResultID AS [SplID], SampleName, StoreDateTime, MethodName, MethodVersion, UserID AS [User], ");
				sqlCmd.Append(" SampleType AS [SampleTypeID] FROM KSampleResultTbl ");

				sqlCmd.Append(" WHERE SampleResultID IN ");
				sqlCmd.Append(SBrParm.ManualWhereList);

                sqlCmd.Append(" ORDER BY SampleResultID");

				sqlCommand = new OleDbCommand(sqlCmd.ToString(), Connection);
				try
				{
					base.LoadDataSet(dataSet, sqlCommand);
				}
				catch( DataTierException ex)
				{
					throw new DataTierException(
						"Failed Loading Sample Data", ex);			
				}
			}
		}
		#endregion
	}
	#endregion
}
