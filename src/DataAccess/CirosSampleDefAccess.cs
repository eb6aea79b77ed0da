/*
 * Loads the identifier fields of the session's samples from KSampleIdDefTbl, each row carrying
 * SampleResultID as SplID with its Identifier and FieldTxt. The sample IDs come from
 * ManualWhereList, and a null list gives a query that matches nothing. No ORDER BY is added, so
 * the database decides the row order.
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
    public class CirosSampleDefAccess:MSAccessOLE, IGetData
    {
        public CirosSampleDefAccess(OleDbConnection connection)
            : base(connection)
        {
            TableName = "SampleDefTemp";
            PrimaryKey = "SampleResultID";
        }

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            StringBuilder strBuilder;

            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;

            strBuilder = new StringBuilder("SELECT SampleResultID AS [SplID], Identifier, FieldTxt ");
            strBuilder.Append(" FROM KSampleIdDefTbl ");

            if (sampleBrowserParam.ManualWhereList != null)
            {
                // The list is appended unchanged and must be a bracketed ID list such as "(3,4)".
                strBuilder.Append(" WHERE SampleResultID IN " + sampleBrowserParam.ManualWhereList);
            }
            else
            {
                // The query still runs but returns no rows.
                strBuilder.Append(" WHERE 1= 0 ");
            }
           
            OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

            try
            {
                base.LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                // Only DataTierException is rewrapped; other exceptions propagate as thrown.
                throw new DataTierException("Failed Loading Elements Data", e);
            }
        }
        #endregion
    }
}
