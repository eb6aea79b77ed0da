/*
 * Loads the control-standard limits for one method and sample name and keeps them in memory for
 * later lookups by element. GetControlStds queries the concentration rows, calls
 * GetControlStdsClass to fetch the sample class, and indexes the rows by element name in a
 * hashtable. GetLimitData then reads limits from that hashtable. The lookup state lives in
 * instance fields, so GetControlStds must run before GetLimitData, and each call replaces what an
 * earlier call stored.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;

using Topos.TPDataTier;

using System.Collections;

namespace BelveVel.Data
{
    public class CirosMethodControlStdAccess : MSAccessOLE
    {
        /// <summary>
        /// Maps element name to its DataRow from the last GetControlStds call. It is null until
        /// then, and null again if that call throws or finds no rows.
        /// </summary>
        private Hashtable mFindElem;

        /// <summary>
        /// Column indexes within the last loaded table, kept so GetLimitData can read a stored row
        /// by position.
        /// </summary>
        private int mLimitMinIdx;
        private int mLimitMaxIdx;
        private int mTargetConcIdx;
        /// <summary>
        /// Sample class read from MethCtrlStdTbl; it is 0 when no class row was found.
        /// </summary>
        private int mSampleClass;

        public CirosMethodControlStdAccess(OleDbConnection connection)
            : base(connection)
        {
            TableName = "MethodControlStd";
        }

        public int GetControlStds(string methodName, string sampleName)
        {
            int rows = -1;

            TableName = "MethodCtrlStdConc";

            StringBuilder strBuilder;
            OleDbCommand cmd;
            DataTable dataTable = new DataTable();
            StringBuilder whereBuilder = new StringBuilder();

            strBuilder = new StringBuilder("SELECT MethName, CtrlStdName, ElementName, DisplayUnit, Concentration, LimitMin, LimitMax, MaxRSD ");
            strBuilder.Append(" FROM MethCtrlStdConcentrationsTbl WHERE MethName = @methodName and CtrlStdName = @sampleName ");
            strBuilder.Append(whereBuilder.ToString());
            
            cmd = new OleDbCommand(strBuilder.ToString(), Connection);
            // OleDb binds parameters by position, not by name, so they are added in the order
            // their placeholders appear in the query text.
            cmd.Parameters.AddWithValue("@methodName", SqlDbType.Text).Value = methodName;
            cmd.Parameters.AddWithValue("@sampleName", SqlDbType.Text).Value = sampleName;

            try
            {
                // Cleared first so that a failed or empty load leaves no limits from an earlier
                // call.
                mFindElem = null;

                rows = LoadDataTable(dataTable, cmd);

                if (rows > 0)
                {
                    // Reset to 0 so a method without a class row does not keep the class from a
                    // previous call.
                    mSampleClass = 0;
                    // This call also sets TableName back to "MethodControlStd" before this method
                    // continues.
                    GetControlStdsClass(methodName, sampleName);
                    //return data results
                    DataRow row;

                    int nameIdx = dataTable.Columns.IndexOf("ElementName");
                    mLimitMinIdx = dataTable.Columns.IndexOf("LimitMin");
                    mLimitMaxIdx = dataTable.Columns.IndexOf("LimitMax");
                    mTargetConcIdx = dataTable.Columns.IndexOf("Concentration");

                    mFindElem = new Hashtable();

                    if (nameIdx != -1)
                    {
                        for (int i = 0; i < dataTable.Rows.Count; i++)
                        {
                            row = dataTable.Rows[i];

                            //special ordering here as the rule only applies to ICSA 
                            if (sampleName.StartsWith("ICSA") && row[mLimitMaxIdx] != System.DBNull.Value)
                            {
                                // For sample names starting with "ICSA" (a case-sensitive test),
                                // LimitMax holds a spread around 100: a LimitMax of 20 becomes
                                // LimitMin 80 and LimitMax 120. LimitMin is written first because
                                // it needs the unchanged value. Both casts require the column to
                                // hold double values.
                                row[mLimitMinIdx] = 100d - (double)row[mLimitMaxIdx];
                                row[mLimitMaxIdx] = 100d + (double)row[mLimitMaxIdx];
                            }

                            // Hashtable.Add throws ArgumentException when an element name occurs
                            // twice. Keys are the name's text and are matched exactly.
                            mFindElem.Add(row[nameIdx].ToString(), row);
                        }
                    }
                }
            }
            catch (DataTierException e)
            {
                throw new DataTierException("Failed Loading Method Control Std Data", e);
            }

            return rows;
        }

        public int GetControlStdsClass(string methodName, string sampleName)
        {
            int rows = -1;

            TableName = "MethodControlStd";

            string query;
            OleDbCommand cmd;
            DataTable dataTable = new DataTable();

            query = "SELECT SampleClass FROM MethCtrlStdTbl WHERE MethName = @methodName and CtrlStdName = @sampleName ";

            cmd = new OleDbCommand(query, Connection);
            cmd.Parameters.AddWithValue("@methodName", SqlDbType.Text).Value = methodName;
            cmd.Parameters.AddWithValue("@sampleName", SqlDbType.Text).Value = sampleName;

            try
            {
                rows = LoadDataTable(dataTable, cmd);

                if (rows > 0)
                {
                    // Only the first row is read, and a DBNull SampleClass would fail the int
                    // cast.
                    mSampleClass = (int)dataTable.Rows[0]["SampleClass"];
                }
            }
            catch (DataTierException e)
            {
                throw new DataTierException("Failed Loading Method Control Std Data", e);
            }

            return rows;
        }

        /// <summary>
        /// limitMin and limitMax keep the caller's values wherever the column is null or not a
        /// double. For example, passing 90 and 110 against a row with LimitMin null and LimitMax
        /// 120 yields 90 and 120. targetConc and sampleClass stay 0 unless a row is found, and the
        /// method returns true only when the element is present.
        /// </summary>
        public bool GetLimitData(string element, ref double limitMin, ref double limitMax, out double targetConc, out int sampleClass)
        {
            sampleClass = 0;
            targetConc = 0;
            bool rCode = false;

            if (mFindElem != null && mFindElem.Count > 0)
            {
                // A missing key returns null from the Hashtable indexer, so limitRow stays null
                // and rCode stays false.
                DataRow limitRow = mFindElem[element] as DataRow;
                if (limitRow != null)
                {
                    limitMin = limitRow[mLimitMinIdx] as double? ?? limitMin;
                    limitMax = limitRow[mLimitMaxIdx] as double? ?? limitMax;
                    targetConc = limitRow[mTargetConcIdx] as double? ?? targetConc;
                    sampleClass = mSampleClass;
                    rCode = true;
                }
            }
            return rCode;
        }
    }
}
