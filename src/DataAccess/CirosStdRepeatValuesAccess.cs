/*
 * Loads the repeat result values for a chosen set of sample results into a caller's DataSet. It
 * joins each measure result to its result values and keeps only the rows that pass the fixed
 * filters. GetSessionData is the only member that queries.
 */
using System.Data;
using System.Data.OleDb;
using Sherpa.DataTierInterface;
using Sherpa.BSTierInterface;
using Topos.TPDataTier;

namespace BelveVel.Data
{
    /// <summary>
    /// Summary description for CirosStdRepeatValuesAccess.
    /// </summary>
    public class CirosStdRepeatValuesAccess : MSAccessOLE, IGetData
    {
        #region Constructor
        public CirosStdRepeatValuesAccess(OleDbConnection connection)
            : base(connection)
        {
            this.TableName = "RepeatValues";
            this.PrimaryKey = "MeasureResultID";
        }
        #endregion

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            try
            {
                // Any other parameter type throws InvalidCastException, which the handler below
                // does not catch.
                SampleBrowserParam param = (SampleBrowserParam)brParam;
                // The aliases make the loaded columns appear as Element and SplID.
                System.Text.StringBuilder sb = new System.Text.StringBuilder("SELECT RV.ResultValueID, RV.ResultKey AS [Element], RV.Value, RV.IdentifyType, E.MeasureResultID, SampleResultID AS [SplID] ");
                sb.Append(" FROM (KMeasureResultTbl E ");
                sb.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");
                // Unlike the method list query there is no null or empty check, and the list must
                // be a parenthesised SQL list.
                sb.Append(" WHERE SampleResultID IN " + param.ManualStdWhereList);
                // Drops rows whose MeasureID is -1 and rows flagged as deleted.
                sb.Append(" AND MeasureID <> -1 AND IsDeleted = 0 ");
                sb.Append(" AND ((RV.IdentifyType = 2 OR RV.IdentifyType = 8) AND ");
                sb.Append(" (RV.ResultType = 1)) ");
                // Rows load in ascending ResultValueID order.
                sb.Append(" ORDER BY RV.ResultValueID");

                OleDbCommand command = new OleDbCommand(sb.ToString(), this.Connection);
                this.LoadDataSet(dataSet, command);
            }
            catch (DataTierException ex)
            {
                throw new DataTierException("Failed Loading Repeat values Data", ex);
            }
        }
        #endregion
    }
}
