using System.Data;
using System.Data.OleDb;
using System.Text;

using Topos.Utils;
using Topos.TPDataTier;
using Sherpa.DataTierInterface;
using Sherpa.BSTierInterface;

namespace BelveVel.Data
{
	#region Class CirosResultsRepeatAccess
	/// <summary>
	/// CirosResultsRepeatAccess is a concrete class derived from the MSAccessOLE base class.
	/// It implements the methods for retrieving Trial based test results from the Ciros database
	/// </summary>
	/// 

	//|927| Replace all strings by StringBuilder
	//|1008| Contains Element Line data
	//|1069| Logic of retrieving Line data streamlined
	//|1070| Improved perfomance by not retrieving unnecessary columns

	//|1184| Modified due to structure change for smart background

	public class CirosResultsRepeatAccess: MSAccessOLE, IGetData
	{
		#region CirosResultsRepeatAccess
		/// <overloads></overloads>
		/// <summary>
		/// Constructor for CirosResultsRepeatAccess.
		/// Call the constructor for the base class, initializing the protected
		/// OleDbConnection attribute.
		/// </summary>
		/// <param name="connection">OleDbConnection</param>
		public CirosResultsRepeatAccess (OleDbConnection connection) : base (connection)
		{
			TableName = "Repeats";
			PrimaryKey = "RepeatID";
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
			StringBuilder sqlCmd;

			//build the query command
			SampleBrowserParam SBrParm = (SampleBrowserParam)brParam;

			// Joins the same tables as CirosRepeatValuesAccess, but selects IdentifyType 65 or 1
			// and a ResultType set that depends on the element line display.
			sqlCmd = new StringBuilder("SELECT RV.ResultKey AS [Element], RV.Value AS [BaseConc], MeasureID  AS [RepNumber], E.MeasureResultID, SampleResultID AS [SplID],  RV.ResultValueID");
			sqlCmd.Append(" FROM (KMeasureResultTbl E ");
            sqlCmd.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");

			// When null, WHERE 1 = 0 still yields the column set with no rows.
			if (SBrParm.ManualWhereList != null)
			{
				sqlCmd.Append(" WHERE SampleResultID IN " + SBrParm.ManualWhereList);	
				sqlCmd.Append(" AND MeasureID <> -1 AND IsDeleted = 0 ");
				// Ends in AND, so exactly one ResultType clause from the branches below must
				// follow.
				sqlCmd.Append(" AND (RV.IdentifyType = 65 or RV.IdentifyType = 1) AND ");
				// Elements gives ResultType 2 or 3, ElementLines gives only 1, and Both gives 1, 2
				// and 3. GetLinesOnly is true only together with GetLines, so the middle branch
				// matches ElementLines alone.
				if (!SBrParm.GetLines)
				{
	                sqlCmd.Append(" (RV.ResultType = 2 OR RV.ResultType = 3) ");
				}
				else if (SBrParm.GetLinesOnly)
				{
					sqlCmd.Append(" (RV.ResultType = 1) ");
				}
				else
				{
					sqlCmd.Append(" (RV.ResultType = 2 OR RV.ResultType = 3 OR RV.ResultType = 1) ");
				}
			}
			else
				sqlCmd.Append(" WHERE 1= 0 ");

			
			sqlCmd.Append(" ORDER BY  RV.ResultValueID");	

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
					"Failed Loading Repeat Data", ex);			
			}
		}
		#endregion

		#region DeleteBrowser
		/// <summary>
		/// The Iris Repeat table has no browser information to delete. Since all repeats belong to a 
		/// sample list, only the Samples table contains browser information (the Repeat table has a 
		/// FK constraint to the Sample table)
		/// </summary>
		/// <param name="dataSet"></param>
		/// <param name="brParam"></param>
		public void DeleteBrowser(DataSet dataSet, ISetupParams brParam) 
		{
		}
		#endregion

		#region DeleteData
		/// <summary>
		/// Delete the rows marked for deletion in the repeat dataset
		/// </summary>
		/// <param name="dataSet"></param>
		/// <param name="brParam"></param>
		public void DeleteData(DataSet dataSet, ISetupParams brParam) 
		{
		}
		#endregion

		#region ValidateData
		/// <summary>
		/// Validate the record that is being deleted.
		/// </summary>
		/// <param name="RecordId">int</param>
		/// <returns>bool</returns>
		public bool ValidateData(int RecordId) 
		{	
			// Always returns false for any id.
			bool result = false;
			return result;
		}
		#endregion
	}
	#endregion
}
