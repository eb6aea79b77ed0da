/*
 * Finds standard samples for the browser, then loads them in groups for a session. GetBrowserData
 * filters KSampleResultTbl by date range and by optional method, sample type and user lists. After
 * a load that adds rows, it stores a where-list built from the Samples table in
 * ManualStdWhereList. GetSessionData walks SampleIDs from CurrentSampleID, takes one group of IDs,
 * stores it as ManualStdWhereList and loads those samples; the other Std access classes then query
 * with that same list. Both methods change state on the shared SampleBrowserParam, so the order of
 * calls decides which samples later queries see.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;

using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Topos.ToposExceptions;
using Topos.TPDataTier;

namespace BelveVel.Data
{
    public class CirosStdSampleAccess : MSAccessOLE, IGetData
    {
        public CirosStdSampleAccess(OleDbConnection connection)
            : base(connection)
        {
            TableName = "Samples";
            PrimaryKey = "SplID";
        }

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
            int rowsReturned = -1;

            StringBuilder strBuilder;

            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;

            // DISTINCT removes the repeats the joins in the results branch produce, since one
            // sample can match many measurement and result rows.
            strBuilder = new StringBuilder("SELECT DISTINCT");
            strBuilder.Append(" S.SampleResultID AS SplID, ");
            strBuilder.Append(" SampleName, StoreDateTime, MethodName, MethodVersion, UserID AS [User], ");
            strBuilder.Append(" SampleType AS [SampleTypeID]");

            // When GetNoResultsSamples is true, every sample in the date range is listed.
            // Otherwise a sample appears only if it has a measurement with MeasureID 0 and a
            // ResultType other than 2, holding a result value of ResultType 1.
            if (sampleBrowserParam.GetNoResultsSamples)
            {
                strBuilder.Append(" FROM KSampleResultTbl S ");
                strBuilder.Append(" WHERE StoreDateTime >= @StartDate and StoreDateTime <= @EndDate");
            }
            else
            {
                strBuilder.Append(" FROM ((KSampleResultTbl S ");
                strBuilder.Append(" INNER JOIN KMeasureResultTbl M ON S.SampleResultID = M.SampleResultID) ");
                strBuilder.Append(" INNER JOIN KResultValueTbl R ON M.MeasureResultID = R.MeasureResultID) ");
                strBuilder.Append(" WHERE StoreDateTime >= @StartDate and StoreDateTime <= @EndDate");
                strBuilder.Append(" AND ((R.ResultType = 1) AND M.MeasureID = 0 AND M.ResultType <> 2) ");
            }

            if (sampleBrowserParam.MethodList != null && sampleBrowserParam.MethodList.Count > 0)
            {
                strBuilder.Append(" AND (");
                // Adds one placeholder per method; for example, two methods give " AND (MethodName
                // = @Method0 OR MethodName = @Method1)". The values are bound further down.
                strBuilder.AppendFormat("MethodName = @Method{0}", 0);
                for (int i = 1; i < sampleBrowserParam.MethodList.Count; i++)
                {
                    strBuilder.AppendFormat(" OR MethodName = @Method{0}", i);
                }
                strBuilder.Append(")");
            }

            if (sampleBrowserParam.SampleTypeIdList != null && sampleBrowserParam.SampleTypeIdList.Count > 0)
            {
                strBuilder.Append(" AND (");
                // Sample type IDs are formatted into the text rather than bound, so this clause
                // adds no parameter and does not shift the positional order.
                strBuilder.AppendFormat("SampleType = {0}", sampleBrowserParam.SampleTypeIdList[0]);
                for (int i = 1; i < sampleBrowserParam.SampleTypeIdList.Count; i++)
                {
                    strBuilder.AppendFormat(" OR SampleType = {0}", sampleBrowserParam.SampleTypeIdList[i]);
                }
                strBuilder.Append(")");
            }

            if (sampleBrowserParam.UserList != null && sampleBrowserParam.UserList.Count > 0)
            {
                strBuilder.Append(" AND (");
                strBuilder.AppendFormat("UserID = @User{0}", 0);
                for (int i = 1; i < sampleBrowserParam.UserList.Count; i++)
                {
                    strBuilder.AppendFormat(" OR UserID = @User{0}", i);
                }
                strBuilder.Append(")");
            }

            strBuilder.Append(" ORDER BY S.SampleResultID");            
            OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

            // OleDb binds by position. Adding StartDate, EndDate, then methods, then users matches
            // the order the placeholders appear in the text, so reordering the clauses means
            // reordering these adds too.
            cmd.Parameters.Add("@StartDate", OleDbType.Date, 8).Value = sampleBrowserParam.StartDate;
            cmd.Parameters.Add("@EndDate", OleDbType.Date, 8).Value = sampleBrowserParam.EndDate;

            if (sampleBrowserParam.MethodList != null && sampleBrowserParam.MethodList.Count > 0)
            {
                for (int i = 0; i < sampleBrowserParam.MethodList.Count; i++)
                {
                    // string.Format("{0}", ...) turns each entry into its text; a null entry
                    // becomes an empty string.
                    cmd.Parameters.AddWithValue("@Method" + i, string.Format("{0}", sampleBrowserParam.MethodList[i]));
                }
            }

            if (sampleBrowserParam.UserList != null && sampleBrowserParam.UserList.Count > 0)
            {
                for (int i = 0; i < sampleBrowserParam.UserList.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@User" + i, string.Format("{0}", sampleBrowserParam.UserList[i]));
                }
            }
            
            try
            {
                int count = 0;

                // The row count before the load lets the code tell whether this load added rows to
                // the Samples table, the same name set as TableName.
                if (dataSet.Tables.Contains("Samples"))
                {
                    count = dataSet.Tables["Samples"].Rows.Count;
                }

                rowsReturned = base.LoadDataSet(dataSet, cmd);

                if (rowsReturned > 0 && dataSet.Tables.Contains("Samples") && count < dataSet.Tables["Samples"].Rows.Count)
                {
                    // Runs only when the load returned rows and the table grew. It passes the
                    // Samples table, the SplID column and the earlier row count. When nothing is
                    // added, ManualStdWhereList keeps its previous value.
                    sampleBrowserParam.ManualStdWhereList = AddInUtils.BuildManualWhereList(dataSet.Tables["Samples"], "SplID", count);
                }
               
            }
            catch (DataTierException e)
            {
                throw new DataTierException("Failed Loading Sample Data", e);
            }
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
         
            StringBuilder strBuilder;

            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;



            // An empty SampleIDs list does nothing and leaves ManualStdWhereList unchanged.
            if (sampleBrowserParam.SampleIDs.Count > 0)
            {
                StringBuilder whereClause = new StringBuilder();
                whereClause.Append("(");
                int count = sampleBrowserParam.SampleIDs.Count;
                if (count > 0)
                {
                    // The item at CurrentSampleID is always taken. Following items are then added
                    // while they are 0 or more, and a negative value ends the group with the
                    // cursor resting on it. With SampleIDs [3,4,-1,7] and CurrentSampleID 0 this
                    // gives "(3,4)" and leaves CurrentSampleID at 2; the next call starts at the
                    // -1 and gives "(-1,7)".
                    whereClause.Append(sampleBrowserParam.SampleIDs[sampleBrowserParam.CurrentSampleID++]);
                    int index = sampleBrowserParam.CurrentSampleID;
                    // The bound check comes first so the end of the list stops the loop before
                    // indexing. Items must be boxed ints for this cast.
                    while (index < count && (int)sampleBrowserParam.SampleIDs[index] >= 0)
                    {
                        whereClause.Append(",");
                        whereClause.Append(sampleBrowserParam.SampleIDs[index]);
                        index++;
                        sampleBrowserParam.CurrentSampleID++;
                    }
                }
                whereClause.Append(")");

                // Stored on the parameter so the Std measurement, repeat and definition queries of
                // this session use the same group.
                sampleBrowserParam.ManualStdWhereList = whereClause.ToString();

                strBuilder = new StringBuilder("SELECT SampleResultID AS [SplID], SampleName, StoreDateTime, MethodName, MethodVersion, UserID AS [User], ");
                strBuilder.Append(" SampleType AS [SampleTypeID] FROM KSampleResultTbl ");
                strBuilder.Append(" WHERE SampleResultID IN ");
                strBuilder.Append(sampleBrowserParam.ManualStdWhereList);
                strBuilder.Append(" ORDER BY SampleResultID");

                OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

                try
                {
                    // gets and fills Sample dataTable with Sample data
                    base.LoadDataSet(dataSet, cmd);

                }
                catch (DataTierException e)
                {
                    // Only DataTierException is rewrapped; other exceptions propagate.
                    throw new DataTierException("Failed Loading Sample Data", e);
                }
            }
        }

        #endregion
    }
}
