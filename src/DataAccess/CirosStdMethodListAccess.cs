/*
 * Loads the distinct method names of a chosen set of sample results into a caller's DataSet, for
 * the manual standard-alone case. Only GetSessionData runs a query; the other IGetData members are
 * empty and ValidateData returns a constant.
 */
using System.Data;
using System.Data.OleDb;
using Sherpa.DataTierInterface;
using Sherpa.BSTierInterface;
using Topos.TPDataTier;

namespace BelveVel.Data
{
	/// <summary>
	/// Summary description for CirosStdMethodListAccess.
	/// </summary>
    public class CirosStdMethodListAccess : MSAccessOLE, IGetData
	{
        #region Constructor
        public CirosStdMethodListAccess(OleDbConnection connection)
            : base(connection)
        {
            // These values are only stored on the base class; the query below reads
            // KSampleResultTbl rather than this table.
            this.TableName = "MethodList";
            this.PrimaryKey = "SplID";
        }
        #endregion

        #region IGetData Members
        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        //used for manual std alone ONLY
        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            try
            {
                // A parameter of any other type makes this cast throw InvalidCastException, which
                // the DataTierException handler below does not catch.
                SampleBrowserParam param = (SampleBrowserParam)brParam;
                // With a null or empty list no query runs and the DataSet is left as it was.
                if (param.ManualStdWhereList != null && param.ManualStdWhereList.Length > 0)
                {

                    System.Text.StringBuilder sb = new System.Text.StringBuilder("SELECT DISTINCT MethodName " +
                        "FROM KSampleResultTbl ");
                    sb.Append(" WHERE SampleResultID IN ");
                    // The list goes straight after IN, so it must already be a parenthesised SQL
                    // list such as "(3,7)".
                    sb.Append(param.ManualStdWhereList);
                    OleDbCommand command = new OleDbCommand(sb.ToString(), this.Connection);
                    this.LoadDataSet(dataSet, command);
                }



            }
            catch (DataTierException ex)
            {
                // Only DataTierException is wrapped with this message; any other exception
                // propagates unchanged.
                throw new DataTierException("Failed Loading Sample Data", ex);
            }
        }

        public void DeleteBrowser(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void DeleteData(DataSet dataSet, ISetupParams brParam)
        {
        }


        public bool ValidateData(int RecordId)
        {
            // Always false whatever RecordId is passed.
            bool bNoHistory = false;

            return bNoHistory;
        }


        #endregion
    }
}
