/*
 * Supplies method names for a sample browser session. Only GetSessionData queries: it lists the
 * distinct MethodName values of the samples whose IDs are in ManualWhereList. The browser and
 * delete members do nothing, and ValidateData reports false.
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
    public class CirosMethodListAccess : MSAccessOLE, IGetData
    {
        public CirosMethodListAccess(OleDbConnection connection)
            : base(connection)
        {
            TableName = "MethodList";
            PrimaryKey = "SplID";
        }

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            StringBuilder strBuilder;

            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;
            
            // Unlike the other session queries, an empty ManualWhereList also skips the query, so
            // nothing is loaded and no match-nothing query is run.
            try
            {
                // need to filter by the where condition we created in the raw sample browser if 
                // the raw sample browser had something in it.
                if (sampleBrowserParam.ManualWhereList != null && sampleBrowserParam.ManualWhereList.Length > 0)
                {
                    strBuilder = new StringBuilder("SELECT DISTINCT MethodName FROM KSampleResultTbl ");
                    strBuilder.Append(" WHERE SampleResultID IN ");
                    // The list text follows IN directly and must supply its own brackets, e.g.
                    // "(3,4)".
                    strBuilder.Append(sampleBrowserParam.ManualWhereList);

                    OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

                    // gets and fills Sample dataTable with Sample data
                    base.LoadDataSet(dataSet, cmd);
                }

            }
            catch (DataTierException e)
            {
                // Only DataTierException is rewrapped; other exceptions from the load propagate
                // unchanged.
                throw new DataTierException("Failed Loading Sample Data", e);
            }
        }

        public void DeleteBrowser(DataSet dataSet, ISetupParams brParam)
        {
            //nothing needed here
        }

        public void DeleteData(DataSet dataSet, ISetupParams brParam)
        {
            //nothing needed here
        }

        public bool ValidateData(int RecordId)
        {
            // Returns false for every RecordId without checking any record.
            bool rCode = false;
            return rCode;
        }
        #endregion
    }
}
