/*
 * Loads the per-line values (ResultType 1) of the session's samples for a fixed set of
 * IdentifyType codes. Unlike CirosResultsValuesAccess, its code set includes 65 and leaves out
 * 1025. It also never reads the GetLines flags, so ResultType 1 is always required. A null
 * ManualWhereList gives a query that matches no row, and rows come back in ResultValueID order.
 */
using System.Data;
using System.Data.OleDb;
using System.Text;

using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Topos.ToposExceptions;
using Topos.TPDataTier;

namespace BelveVel.Data
{
    public class CirosResultsValuesIntensity : MSAccessOLE, IGetData
    {
        public CirosResultsValuesIntensity(OleDbConnection connection)
            : base(connection)
        {
            TableName = "ResultsValuesIntensity";
            PrimaryKey = "MeasureResultID";
        }

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            StringBuilder strBuilder;

            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;

            strBuilder = new StringBuilder("SELECT RV.ResultValueID, RV.ResultKey AS [Element], RV.Value, RV.IdentifyType, E.MeasureResultID, SampleResultID AS [SplID], RV.ResultType");
            strBuilder.Append(" FROM (KMeasureResultTbl E ");
            strBuilder.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");

            if (sampleBrowserParam.ManualWhereList != null)
            {
                // ManualWhereList is pasted after IN as is and must be a bracketed ID list.
                strBuilder.Append(" WHERE SampleResultID IN " + sampleBrowserParam.ManualWhereList);
                strBuilder.Append(" AND MeasureID = -1 AND IsDeleted = 0 ");
                // Opens the outer bracket and the IdentifyType group. The ResultType append that
                // follows closes the outer one, so the two appends must stay together.
                strBuilder.Append(" AND ((RV.IdentifyType = 257 OR RV.IdentifyType = 513 OR RV.IdentifyType = 129 OR RV.IdentifyType = 64 OR RV.IdentifyType = 65 OR RV.IdentifyType = 66  OR RV.IdentifyType = 72) AND ");
                strBuilder.Append(" (RV.ResultType = 1)) ");
            }
            else
            {
                strBuilder.Append(" WHERE 1= 0 ");
            }

            strBuilder.Append(" ORDER BY RV.ResultValueID");

            OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

            try
            {
                base.LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                // Only DataTierException is rewrapped; other exceptions from the load pass
                // through.
                throw new DataTierException("Failed Loading Elements Data", e);
            }
        }
        #endregion
    }
}
