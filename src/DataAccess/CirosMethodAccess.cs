using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Text;

using Topos.Utils;
using Topos.TPDataTier;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;


namespace BelveVel.Data
{
	#region Class CirosMethodAccess
	/// <summary>
	/// CirosMethodAccess is a concrete class derived from the MSAccessOLE base class.
	/// It implements the methods for retrieving Method information from the Ciros database
	/// </summary>
	public class CirosMethodAccess: MSAccessOLE, IGetData
	{
		#region CirosMethodAccess
		/// <overloads></overloads>
		/// <summary>
		/// Constructor for CirosMethodAccess.
		/// Call the constructor for the base class, initializing the protected
		/// OleDbConnection attribute.
		/// </summary>
		/// <param name="connection">OleDbConnection</param>
		public CirosMethodAccess (OleDbConnection connection) : base (connection)
		{
			TableName = "Method";
		}

		#endregion

		#region GetBrowser Data
		/// <summary>
		/// Get the unique method names for the Browser.
		/// </summary>
		/// <param name="dataSet">IrisBrowserMethodDataSet</param>
		/// <param name="brParam"></param>
		public void GetBrowserData (DataSet dataSet, ISetupParams brParam) 
		{	
		}
		#endregion	
		#region GetSession Data

		/// <summary>
		/// Call the dbProcedure to retrieves session infomation from the browser 
		/// </summary>
		/// <param name="dataSet">IrisBrowserSamplesDataSet</param>
		/// <param name="brParam">BrowserParam Class</param>
		public void GetSessionData(DataSet dataSet, ISetupParams brParam)
		{
			//build the sql select command to retreive the infomormation for the current sample list
			StringBuilder sqlCmd;

			// brParam must be a SampleBrowserParam, or this cast throws InvalidCastException.
			SampleBrowserParam SBrParm = (SampleBrowserParam)brParam;
			OleDbCommand sqlCommand;
			//build the comma delimited method name list from the SampleBrowser

			StringBuilder manualWhere = new StringBuilder();
			ArrayList methodValues = new ArrayList();
			// Each method name becomes a positional "?" placeholder. OleDb binds parameters by
			// order, not by name, so methodValues must stay in the same order as the placeholders.
			if (SBrParm.SampleMethodList.Count > 0)
			{
				manualWhere.Append("(");
				int SampleMethodMax = SBrParm.SampleMethodList.Count;
				if (SampleMethodMax > 0)
				{
					manualWhere.Append("?");
					methodValues.Add(Convert.ToString(SBrParm.SampleMethodList[0]));
					for (int index=1; index < SampleMethodMax; index++)
					{
						manualWhere.Append(",");
						manualWhere.Append("?");
						methodValues.Add(Convert.ToString(SBrParm.SampleMethodList[index]));
					}
				}
				manualWhere.Append(")");
			}
			else
				manualWhere.Append("(NULL)");		// no methods in the list: the query finds none
			sqlCmd = new StringBuilder("SELECT `Name` AS [MethodName], Author, Comment, CreationDate, LastChange, SerializedMethod ");
			sqlCmd.Append(" FROM MethodTbl WHERE `Name` IN ");
            sqlCmd.Append(manualWhere.ToString());
			sqlCommand = new OleDbCommand(sqlCmd.ToString(), Connection);
			// The "@MethodName" names are only labels; binding follows the order in which the
			// parameters are added.
			for (int index = 0; index < methodValues.Count; index++)
				sqlCommand.Parameters.AddWithValue("@MethodName" + index, methodValues[index]);
			try
			{
				//Load all methods for the current sample list
				base.LoadDataSet(dataSet, sqlCommand);
			}
			catch( DataTierException ex)
			{
				// Only DataTierException is wrapped here; any other exception reaches the caller
				// unchanged.
				throw new DataTierException(
					"Failed Loading Elements Data", ex);			
			}
		}
		#endregion
		#region DeleteBrowser
		/// <summary>
		/// The Iris Method table has no browser information to delete. Since all methods belong to a 
		/// sample list, only the Samples table contains browser information (the Method table has a 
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
		/// Delete the rows marked for deletion in the method dataset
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
			// Always returns false.
			bool result = false;
			return result;
		}
		#endregion
	}
	#endregion
}
