/*
 * Reads element result values for the sample IDs held in the browser parameter from the
 * measurement tables, over the connection passed to the constructor. Both methods cast the
 * parameter to SampleBrowserParam and paste its ManualWhereList text straight after "IN". Both
 * keep only rows with MeasureID -1, IsDeleted 0 and IdentifyType 65, and load the result through
 * the base class LoadDataSet. GetBrowserData yields the distinct element keys. GetSessionData
 * yields one row per result value with its sample and measurement IDs, and the GetLines flags
 * choose its ResultType set.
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
    public class CirosMeasAccess : MSAccessOLE, IGetData
    {
        public CirosMeasAccess(OleDbConnection connection)
            : base(connection)
        {
            TableName = "ElementLines";
            PrimaryKey = "MeasureResultID";
        }

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
            StringBuilder strBuilder;

            // A parameter of any other type fails this cast with InvalidCastException before any
            // query is built.
            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;

            // With no ManualWhereList the method returns without querying and leaves the data set
            // as it was.
            if (sampleBrowserParam.ManualWhereList != null)
            {
                strBuilder = new StringBuilder("SELECT DISTINCT KResultValueTbl.ResultKey AS [Element]");
                strBuilder.Append(" FROM (KMeasureResultTbl E ");
                strBuilder.Append(" INNER JOIN KResultValueTbl ON E.MeasureResultID = KResultValueTbl.MeasureResultID) ");
                // ManualWhereList is appended unchanged, so it must already be a bracketed ID list
                // such as "(12,15)".
                strBuilder.Append(" WHERE SampleResultID IN " + sampleBrowserParam.ManualWhereList);
                strBuilder.Append(" AND MeasureID = -1 AND IsDeleted = 0 ");
                strBuilder.Append(" AND KResultValueTbl.IdentifyType = 65 AND (KResultValueTbl.ResultType = 2 OR KResultValueTbl.ResultType = 3)");

                // gets fills Elements dataTable with Element data
                OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

                try
                {
                    base.LoadDataSet(dataSet, cmd);
                }
                catch (DataTierException e)
                {
                    // Only DataTierException is rewrapped with this message; any other exception
                    // from the load passes through unchanged.
                    throw new DataTierException("Failed Loading Elements Data", e);
                }
            }
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            StringBuilder strBuilder;

            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;

            strBuilder = new StringBuilder("SELECT RV.ResultValueID, RV.ResultKey AS [Element], RV.Value AS [BaseConc], E.MeasureResultID AS [MeasID], SampleResultID AS [SplID], E.MeasureResultID, RV.ResultType ");
            strBuilder.Append(" FROM (KMeasureResultTbl E ");
            strBuilder.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");

            if (sampleBrowserParam.ManualWhereList != null)
            {
                strBuilder.Append(" WHERE SampleResultID IN " + sampleBrowserParam.ManualWhereList);
                strBuilder.Append(" AND MeasureID = -1 AND IsDeleted = 0 ");
                strBuilder.Append(" AND (RV.IdentifyType = 65 AND ");
                // GetLinesOnly is read only when GetLines is true. GetLines false gives ResultType
                // 2 or 3; GetLines and GetLinesOnly both true give 1 alone; GetLines true with
                // GetLinesOnly false gives 1, 2 and 3. Each branch closes its own bracket and also
                // the one opened before the IdentifyType test.
                if (sampleBrowserParam.GetLines == false)
                {
                    strBuilder.Append(" (RV.ResultType = 2 OR RV.ResultType = 3)) ");
                }
                else if (sampleBrowserParam.GetLinesOnly == true)
                {
                    strBuilder.Append(" RV.ResultType = 1) ");
                }

                else
                {
                    strBuilder.Append(" (RV.ResultType = 2 OR RV.ResultType = 3 OR RV.ResultType = 1)) ");
                }
            }
            else
            {
                // Without a list the query still runs, but this condition matches no row.
                strBuilder.Append(" WHERE 1= 0 ");
            }

            // Rows come back in ResultValueID order, not grouped by sample.
            strBuilder.Append(" ORDER BY RV.ResultValueID");

            OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

            try
            {
                base.LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException("Failed Loading Elements Data", e);
            }
        }

        #endregion
    }

}
