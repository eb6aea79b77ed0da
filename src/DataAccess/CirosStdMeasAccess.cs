/*
 * Loads the mean intensities of a session's standard samples: rows with MeasureID -1, IsDeleted 0,
 * IdentifyType 64 and ResultType 1, with Value returned as IntensityMean. The sample IDs come from
 * ManualStdWhereList, which CirosStdSampleAccess stores, rather than from ManualWhereList. There
 * is no fallback clause here, so the list must be set before GetSessionData runs. GetBrowserData
 * does nothing.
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
    public class CirosStdMeasAccess : MSAccessOLE, IGetData
    {
        public CirosStdMeasAccess(OleDbConnection connection)
            : base(connection)
        {
            TableName = "ElementLines";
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

            strBuilder = new StringBuilder("SELECT RV.ResultValueID, RV.ResultKey AS [Element], RV.Value AS [IntensityMean], E.MeasureResultID AS [MeasID], SampleResultID AS [SplID], E.MeasureResultID ");
            strBuilder.Append(" FROM (KMeasureResultTbl E ");
            strBuilder.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");
            // Appended as is, so the text must be a bracketed list such as "(3,4)", the form
            // CirosStdSampleAccess.GetSessionData builds.
            strBuilder.Append(" WHERE SampleResultID IN " + sampleBrowserParam.ManualStdWhereList);
            strBuilder.Append(" AND MeasureID = -1 AND IsDeleted = 0 ");
            strBuilder.Append(" AND (RV.IdentifyType = 64 AND ");
            // Closes the bracket opened on the line above.
            strBuilder.Append(" RV.ResultType = 1) ");

            strBuilder.Append(" ORDER BY RV.ResultValueID");

            OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

            try
            {
                base.LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                // Only DataTierException is rewrapped with this message.
                throw new DataTierException("Failed Loading Elements Data", e);
            }
        }
        #endregion
    }
}
