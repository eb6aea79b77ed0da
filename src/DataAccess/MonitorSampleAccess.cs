/*
 * Loads sample rows for a monitor view from the results database in ID ranges. GetLastRow finds
 * the highest SampleResultID so a caller knows how far the data reaches. GetDataRowRange loads
 * samples whose IDs fall in the half-open range (fromID, toID], filtered by method, sample type
 * and user from the browser parameters. The range query text is built on the first GetDataRowRange
 * call and cached in a field. Later calls reuse it with new bounds until ClearSQLStatments drops
 * it, so changed filters take effect only after that call.
 */
using System;
using System.Text;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;

using Topos.TPDataTier;
using Sherpa.BSTierInterface;

namespace BelveVel.Data
{
    public class MonitorSampleAccess : MSAccessOLE, IGetDataMonitor
    {
        public MonitorSampleAccess(OleDbConnection connection)
            : base( connection )
        {
            TableName = "Samples";
            PrimaryKey = "AnalysisNo";
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal: it's becomes
        /// it''s. Convert.ToString turns null into an empty string.
        /// </summary>
        static string QuoteValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Turns a list of a and b into ('a','b') with a trailing space, ready to follow IN. An
        /// empty list trips the debug assertion and returns null.
        /// </summary>
        string BuildManualWhereList(ArrayList list)
        {
            StringBuilder whereList = new StringBuilder();
            System.Diagnostics.Debug.Assert(list.Count > 0);
            if (list.Count > 0)
            {
                whereList.Append("(");
                whereList.AppendFormat("'{0}'", QuoteValue(list[0]));
                for (int i = 1; i < list.Count; i++)
                {
                    whereList.AppendFormat(",'{0}'", QuoteValue(list[i]));
                }
                whereList.Append(") ");
                return whereList.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Cached text of the range query. Null means it is rebuilt from the next call's
        /// parameters.
        /// </summary>
        String mGetDataRowRangeQuery;

        public void ClearSQLStatments()
        {
            mGetDataRowRangeQuery = null;
        }

        public int GetLastRow(DataTable tbl, ISetupParams brParam)
        {
            int count = -1;
            OleDbCommand cmd = new OleDbCommand("SELECT TOP 1 S.SampleResultID AS [SplID] " +
                "FROM KSampleResultTbl S " +
                "ORDER BY S.SampleResultID DESC", Connection);
            try
            {
                tbl.TableName = TableName;
                count = LoadDataTable(tbl, cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException("Failed Loading Sample Data", e);
            }

            // The result is accepted only when exactly one row came back with the SplID column,
            // which is column 0, and that value is returned. An empty table throws with the count
            // read.
            if (count == 1 && tbl.Rows.Count == 1 && tbl.Columns.Contains("SplID"))
                return (int)tbl.Rows[0][0];
            else
                throw new DataTierException("Get Last Sample Row resulted in counts read - " + count);
        }

        public int GetRowCount(DataTable tbl, ISetupParams brParam, int fromID)
        {
            return -1;
        }

        public int GetDataRowRange(DataTable tbl, ISetupParams brParam, int fromID, int toID)
        {
            int count = -1;
            StringBuilder query;
            SampleBrowserParam spBrParam = (SampleBrowserParam)brParam;

            // brParam is cast on every call, so it must always be a SampleBrowserParam, but its
            // filters are read only when the text is built here.
            if (mGetDataRowRangeQuery == null)
            {
                query = new StringBuilder("SELECT DISTINCT");
                query.Append(" S.SampleResultID AS [SplID], ");
                query.Append(" SampleName, StoreDateTime, MethodName, MethodVersion, UserID AS [User], ");
                query.Append(" SampleType AS [SampleTypeID]");
                // With GetNoResultsSamples every sample in range is listed. Otherwise the joins
                // keep only samples with at least one matching result value, and DISTINCT
                // collapses the repeated rows the joins give for each value.
                if (spBrParam.GetNoResultsSamples)
                {
                    query.Append(" FROM KSampleResultTbl S ");
                    query.Append(" WHERE S.SampleResultID > @FromID AND S.SampleResultID <= @ToID ");
                }
                else
                {
                    // current element code value of UseAsIs status is 2 and value of IsCurrent is 3
                    query.Append(" FROM ((KSampleResultTbl S ");
                    query.Append(" INNER JOIN KMeasureResultTbl M ON S.SampleResultID = M.SampleResultID) ");
                    query.Append(" INNER JOIN KResultValueTbl R ON M.MeasureResultID = R.MeasureResultID) ");
                    query.Append(" WHERE S.SampleResultID > @FromID AND S.SampleResultID <= @ToID ");
                    query.Append(" AND ((R.ResultType = 2 OR R.ResultType = 3) AND M.MeasureID = 0 AND M.ResultType <> 2) ");
                }

                // Each filter list becomes one AND group of ORed equalities on its column. A null
                // or empty list adds no condition.
                if (spBrParam.MethodList != null && spBrParam.MethodList.Count > 0)
                {
                    query.Append(" AND (");
                    query.AppendFormat("MethodName = '{0}'", QuoteValue(spBrParam.MethodList[0]));
                    for (int i = 1; i < spBrParam.MethodList.Count; i++)
                    {
                        query.AppendFormat("OR MethodName = '{0}'", QuoteValue(spBrParam.MethodList[i]));
                    }
                    query.Append(")");
                }

                if (spBrParam.SampleTypeIdList != null && spBrParam.SampleTypeIdList.Count > 0)
                {
                    query.Append(" AND (");
                    // Sample type IDs are written unquoted, as numbers.
                    query.AppendFormat("SampleType = {0}", spBrParam.SampleTypeIdList[0]);
                    for (int i = 1; i < spBrParam.SampleTypeIdList.Count; i++)
                    {
                        query.AppendFormat(" OR SampleType = {0}", spBrParam.SampleTypeIdList[i]);
                    }

                    query.Append(")");
                }

                if (spBrParam.UserList != null && spBrParam.UserList.Count > 0)
                {
                    query.Append(" AND (");
                    query.AppendFormat("UserID = '{0}'", QuoteValue(spBrParam.UserList[0]));
                    for (int i = 1; i < spBrParam.UserList.Count; i++)
                    {
                        query.AppendFormat("OR UserID = '{0}'", QuoteValue(spBrParam.UserList[i]));
                    }

                    query.Append(")");
                }

                query.Append(" ORDER BY S.SampleResultID");

                mGetDataRowRangeQuery = query.ToString();
            }

            OleDbCommand cmd = new OleDbCommand(mGetDataRowRangeQuery, Connection);
            // OleDb binds parameters by position, not by name, so FromID must be added before ToID
            // to match their order in the query text.
            cmd.Parameters.AddWithValue("@FromID", System.Data.SqlDbType.Int).Value = fromID;
            cmd.Parameters.AddWithValue("@ToID", System.Data.SqlDbType.Int).Value = toID;

            try
            {
                tbl.TableName = TableName;
                count = LoadDataTable(tbl, cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException("Failed Loading Sample Data", e);
            }

            // Returns the count reported by LoadDataTable; the rows themselves land in tbl,
            // renamed to Samples.
            return count;
        }
    }
}
