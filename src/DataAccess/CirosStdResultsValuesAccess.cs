/*
 * Reads result-value rows for manual standard samples from the standard-results database behind
 * the connection it is given. GetSessionData joins measure results to their value rows, limits
 * them to the sample IDs named in the browser parameters, and loads them into the caller's
 * DataSet. GetBrowserData leaves the DataSet unchanged.
 */
using System.Text;
using System.Data;
using System.Data.OleDb;

using Topos.TPDataTier;
using Sherpa.BSTierInterface;

namespace BelveVel.Data
{
    public class CirosStdResultsValuesAccess : MSAccessOLE, Sherpa.DataTierInterface.IGetData
    {
        public CirosStdResultsValuesAccess(OleDbConnection connection)
            : base( connection )
        {
            TableName = "ResultsValues";
            PrimaryKey = "MeasureResultID";
        }

        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            StringBuilder query;
            SampleBrowserParam spBrParam = (SampleBrowserParam)brParam;

            query = new StringBuilder("SELECT RV.ResultValueID, RV.ResultKey AS [Element], RV.Value, RV.IdentifyType, E.MeasureResultID, SampleResultID AS [SplID] ");
            query.Append(" FROM (KMeasureResultTbl E ");
            query.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");
            // ManualStdWhereList is pasted in as it stands, so it must already be a parenthesised
            // SQL list such as ('a','b').
            query.Append(" WHERE SampleResultID IN " + spBrParam.ManualStdWhereList);
            query.Append(" AND MeasureID = -1 AND IsDeleted = 0 ");
            query.Append(" AND ((RV.IdentifyType = 66  OR RV.IdentifyType = 72) AND ");
            query.Append(" (RV.ResultType = 1)) ");
            query.Append(" ORDER BY RV.ResultValueID");

            OleDbCommand cmd = new OleDbCommand(query.ToString(), Connection);

            try
            {
                LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                // Adds which load failed and keeps the original exception as the inner one.
                throw new DataTierException("Failed Loading Elements Data", e);
            }
        } 

    }    
}
