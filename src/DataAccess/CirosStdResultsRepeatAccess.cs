/*
 * Loads the individual repeat intensities of the standard samples named in ManualStdWhereList.
 * These are rows whose MeasureID is not -1, with MeasureID returned as RepNumber and Value as
 * Intensity. It pairs with CirosStdMeasAccess, which reads the MeasureID -1 rows of the same
 * samples. Only GetSessionData queries; the browser, delete and validate members do nothing.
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
    public class CirosStdResultsRepeatAccess : MSAccessOLE, IGetData
    {
        public CirosStdResultsRepeatAccess(OleDbConnection connection)
            : base(connection)
        {    
            TableName = "Repeats";
            PrimaryKey = "RepeatID";
        }

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            StringBuilder strBuilder;

            SampleBrowserParam sampleBrowserParam = (SampleBrowserParam)brParam;

            strBuilder = new StringBuilder("SELECT RV.ResultKey AS [Element], RV.Value AS [Intensity], MeasureID  AS [RepNumber], E.MeasureResultID, SampleResultID AS [SplID], RV.ResultValueID");
            strBuilder.Append(" FROM (KMeasureResultTbl E ");
            strBuilder.Append(" INNER JOIN KResultValueTbl RV ON E.MeasureResultID = RV.MeasureResultID) ");
            // ManualStdWhereList is appended unchanged and must hold a bracketed ID list when this
            // runs.
            strBuilder.Append(" WHERE SampleResultID IN " + sampleBrowserParam.ManualStdWhereList);
            // Excluding MeasureID -1 leaves out the rows CirosStdMeasAccess reads, so each row
            // here is one repeat.
            strBuilder.Append(" AND MeasureID <> -1 AND IsDeleted = 0 ");
            // IdentifyType 0 and ResultType 1 must both hold; the brackets here wrap only the
            // first test.
            strBuilder.Append(" AND (RV.IdentifyType = 0) AND ");
            strBuilder.Append(" (RV.ResultType = 1) ");

            strBuilder.Append(" ORDER BY  RV.ResultValueID");

            OleDbCommand cmd = new OleDbCommand(strBuilder.ToString(), Connection);

            try
            {
                base.LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                // Only DataTierException is rewrapped; other exceptions pass through.
                throw new DataTierException("Failed Loading Repeat Data", e);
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
            // Returns false for every RecordId.
            bool rCode = false;
            return rCode;
        }
        #endregion
    }
}
