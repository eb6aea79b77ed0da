using System.Data;
using System.Data.OleDb;
using System.Text;

using Topos.Utils;
using Topos.TPDataTier;
using Sherpa.DataTierInterface;
using Sherpa.BSTierInterface;

namespace BelveVel.Data
{
	#region Class CirosRepeatValuesAccess
	/// <summary>
	/// CirosRepeatValuesAccess is a concrete class derived from the MSAccessOLE base class.
	/// It implements the methods for retrieving Trial based test results from the Ciros database
	/// </summary>
	/// 

	//|927| Replace all strings by StringBuilder
	//|1069| Logic of retrieving Line data streamlined
	//|1070| Improved perfomance by not retrieving unnecessary columns

	//|1184| Modified due to structure change for smart background
	public class CirosRepeatValuesAccess: MSAccessOLE, IGetData
	{
		#region CirosRepeatValuesAccess
		/// <overloads></overloads>
		/// <summary>
		/// Constructor for CirosRepeatValuesAccess.
		/// Call the constructor for the base class, initializing the protected
		/// OleDbConnection attribute.
		/// </summary>
		/// <param name="connection">OleDbConnection</param>
		public CirosRepeatValuesAccess (OleDbConnection connection) : base (connection)
		{
			// Set for the base class. GetSessionData builds its own query on KMeasureResultTbl and
			// KResultValueTbl.
			TableName = "RepeatValues";
			PrimaryKey = "MeasureResultID";
		}
		#endregion

		#region GetBrowserSession Data
		/// <summary>
		/// Call the dbProcedure to retrives session infomation from the browser 
		/// </summary>
		/// <param name="dataSet">IrisBrowserSamplesDataSet</param>
		/// <param name="brParam">BrowserParam Class</param>
		public void GetBrowserData ( DataSet dataSet, ISetupParams brParam) 
		{
		}
		#endregion

		#region GetSessionData
		/// <summary>
		/// Call the dbProcedure to retrieves session infomation from the browser 
		/// </summary>
		/// <param name="dataSet">IrisBrowserSamplesDataSet</param>
		/// <param name="brParam">BrowserParam Class</param>
		public void GetSessionData(DataSet dataSet, ISetupParams brParam) 
		{
			//build the sql select command to retreive the infomormation for the current sample list
			StringBuilder sqlCmd;

			// Direct cast, so any other ISetupParams throws InvalidCastException.
			SampleBrowserParam SBrParm = (SampleBrowserParam)brParam;

			sqlCmd = new StringBuilder("SELECT RV.ResultValueID, RV.ResultKey AS [Element], RV.Value, RV.IdentifyType, E.MeasureResultID, SampleResultID AS [SplID] ");
			sqlCmd.Append(" FROM (KMeasureResultTbl E ");
            sqlCmd.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");

			// ManualWhereList is appended as is after IN, so it must already be a parenthesized
			// list such as "(12, 15)". When it is null, WHERE 1 = 0 returns no rows but the same
			// columns.
			if (SBrParm.ManualWhereList != null)
			{
				sqlCmd.Append(" WHERE SampleResultID IN " + SBrParm.ManualWhereList);	
				sqlCmd.Append(" AND MeasureID <> -1 AND IsDeleted = 0 ");
				// Keeps only IdentifyType 0, 2 or 8 with ResultType 1. Rows with MeasureID -1 and
				// deleted rows are left out.
				sqlCmd.Append(" AND (RV.IdentifyType = 0 OR RV.IdentifyType = 2 OR RV.IdentifyType = 8) AND ");
                sqlCmd.Append(" (RV.ResultType = 1) ");
			}
			else
				sqlCmd.Append(" WHERE 1= 0 ");

			sqlCmd.Append(" ORDER BY RV.ResultValueID");	

			OleDbCommand sqlCommand = new OleDbCommand(sqlCmd.ToString(), Connection);

			try
			{
				//Load all repeates for the current sampleID
				base.LoadDataSet(dataSet, sqlCommand);
			}
			catch( DataTierException ex)
			{
				// Only DataTierException is wrapped; other exceptions propagate unchanged.
				throw new DataTierException(
					"Failed Loading Repeat values Data", ex);			
			}
		}
		#endregion
    }
	#endregion
}
