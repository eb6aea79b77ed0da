/*
 * Hands out data-access objects for the results, standard-results and methods databases, all
 * derived from the one connection the provider holds. Results accessors use that connection
 * directly. Method and standard accessors use connections from GetMethodConnection and
 * GetStdConnection. These copy the connection string and put SavDB_Methods.mdb or
 * SavDB_StandardResults.mdb in the same directory into its second segment. Each derived connection
 * is built once per provider and then reused. Every factory returns null while Connection is null,
 * and most pass IsCriticalEncryption on as the accessor's RestrictConnectionErrorMsg.
 */
using System;
using System.Data.OleDb;

using Sherpa.DataTierInterface;
using Topos.TPDataTier;

namespace BelveVel.Data
{
    public class ProviderMelvavelAccess : ProviderAccess
    {
        /// <summary>
        /// Holds the accessor most recently created by any factory that uses it; each such call
        /// replaces it and returns the new one.
        /// </summary>
        private IGetData iGetData;
        /// <summary>
        /// Connection to the standard-results database. It stays null until GetStdConnection first
        /// succeeds, then is reused.
        /// </summary>
        private OleDbConnection mStdCon;
        /// <summary>
        /// Connection to the methods database, built the same way by GetMethodConnection.
        /// </summary>
        private OleDbConnection mMethodCon;


        public ProviderMelvavelAccess()
        {
        }

        /// <summary>
        /// Method assumes that the connection string to the result database is going to be similar to the standard and method database file names i.e only the file name differs
        /// so we could formulate the path of the method databse accordingly
        /// </summary>
        private OleDbConnection GetMethodConnection()
        {
            // The connection is only configured here, never opened. Building it once keeps a
            // single OleDbConnection per database for this provider.
            if (mMethodCon == null)
            {
                String connection = Connection.ConnectionString;
                String connectionString, connectionPath;
                // Segment 1 of the ';' split is taken to hold the file path, for example Data
                // Source=C:\Data\Results\r.mdb. All other segments are copied unchanged.
                String[] conarr = connection.Split(';');
                int index, nextIndex;

                // With fewer than two segments nothing is built and null is returned, and the next
                // call tries again.
                if (conarr.Length > 1)
                {
                    if (conarr[1].Contains("\\Results"))
                    {
                        // The +1 keeps the backslash. In Data Source=C:\Data\Results\r.mdb the cut
                        // starts at the R of Results, leaving Data Source=C:\Data\, so the new
                        // file sits beside the Results folder rather than inside it.
                        index = conarr[1].IndexOf("\\Results") + 1;
                        connectionPath = conarr[1].Remove(index, conarr[1].Length - index);
                    }
                    else
                    {
                        // Without a Results folder, everything after the last backslash is
                        // removed: Data Source=C:\Data\r.mdb becomes Data Source=C:\Data\. With no
                        // backslash there is no directory to reuse, so it throws.
                        index = conarr[1].LastIndexOf('\\');
                        if (index == -1)
                        {
                            throw new DataTierException("Unable to connect to SavDB_Methods.mdb table, invalid dir path format");
                        }

                        connectionPath = conarr[1].Remove(index + 1, conarr[1].Length - 1 - index);
                    }

                    connectionPath += "SavDB_Methods.mdb";
                    connectionString = conarr[0];
                    // Rejoins the segments with ';' and replaces segment 1 with the new path,
                    // giving for example Provider=P;Data Source=C:\Data\SavDB_Methods.mdb followed
                    // by the remaining segments.
                    for (nextIndex = 1; nextIndex < conarr.Length; nextIndex++)
                    {
                        if (nextIndex == 1)
                        {
                            connectionString = connectionString + ";" + connectionPath;
                        }
                        else
                        {
                            connectionString = connectionString + ";" + conarr[nextIndex];
                        }
                    }

                    mMethodCon = new OleDbConnection();
                    mMethodCon.ConnectionString = connectionString;
                }
            }
            return mMethodCon;
        }

        /// <summary>
        /// Method assumes that the connection string to the result database is going to be similar to the standard and method database file names i.e only the file name differs
        /// so we could formulate the path of the standard datbase accordingly
        /// </summary>
        private OleDbConnection GetStdConnection()
        {
            // Uses the same path rule as GetMethodConnection and differs only in file name and
            // error text, so a change to the rule must be made in both.
            if (mStdCon == null)
            {
                String connection = Connection.ConnectionString;
                String connectionString, connectionPath;
                String[] conarr = connection.Split(';');
                int index, nextIndex;

                if (conarr.Length > 1)
                {
                    if (conarr[1].Contains("\\Results"))
                    {
                        index = conarr[1].IndexOf("\\Results") + 1;
                        connectionPath = conarr[1].Remove(index, conarr[1].Length - index);
                    }
                    else
                    {
                        index = conarr[1].LastIndexOf('\\');
                        if (index == -1)
                        {
                            throw new DataTierException("Unable to connect to SavDB_StandardResults.mdb table, invalid dir path format");
                        }

                        connectionPath = conarr[1].Remove(index + 1, conarr[1].Length - 1 - index);
                    }

                    // Whatever path the results file had, the standard database is expected under
                    // this fixed file name in the derived directory.
                    connectionPath += "SavDB_StandardResults.mdb";
                    connectionString = conarr[0];
                    for (nextIndex = 1; nextIndex < conarr.Length; nextIndex++)
                    {
                        if (nextIndex == 1)
                        {
                            connectionString = connectionString + ";" + connectionPath;
                        }
                        else
                        {
                            connectionString = connectionString + ";" + conarr[nextIndex];
                        }
                    }

                    mStdCon = new OleDbConnection();
                    mStdCon.ConnectionString = connectionString;
                }
            }
            return mStdCon;
        }

        public IGetData GetCirosSampleResults()
        {
            // When the provider has no connection yet, no accessor is built and callers must
            // handle the null return.
            if (Connection != null)
            {
                // Results accessors share Connection itself rather than a derived connection.
                iGetData = new CirosSampleAccess(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }
        /// <summary>
        /// Returns the monitor accessor without storing it in iGetData.
        /// </summary>
        public IGetDataMonitor GetMonitorSample()
        {
            if (Connection != null)
            {
                IGetDataMonitor idata = new MonitorSampleAccess(Connection);
                idata.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return idata;
            }
            return null;
        }

        public IGetData GetCirosSampleDef()
        {
            if (Connection != null)
            {
                iGetData = new CirosSampleDefAccess(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosMeasResults()
        {
            if (Connection != null)
            {
                iGetData = new CirosMeasAccess(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosResultsRepeat()
        {
            if (Connection != null)
            {
                iGetData = new CirosResultsRepeatAccess(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosResultsValues()
        {
            if (Connection != null)
            {
                // Like the other results accessors, this one is kept in iGetData and returned.
                iGetData = new CirosResultsValuesAccess(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosRepeatValues()
        {
            if (Connection != null)
            {
                iGetData = new CirosRepeatValuesAccess(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }



        public IGetData GetCirosResultsValuesIntensity()
        {
            if (Connection != null)
            {
                iGetData = new CirosResultsValuesIntensity(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosMethodList()
        {
            if (Connection != null)
            {
                iGetData = new CirosMethodListAccess(Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData;
            }
            return null;
        }


        public IGetData GetCirosMethod()
        {
            if (Connection != null)
            {
                // Method definitions come from the methods database, so this passes the derived
                // connection. If the shared connection string has no second segment, the accessor
                // receives null.
                iGetData = new CirosMethodAccess(GetMethodConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData;
            }
            return null;
        }

        public CirosMethodControlStdAccess GetCirosMethodControlStd()
        {
            if(Connection != null)
            {
                // Returns the concrete type and sets no RestrictConnectionErrorMsg on it.
                CirosMethodControlStdAccess idata = new CirosMethodControlStdAccess(GetMethodConnection());
                return idata;
            }
            return null;
        }

        public IGetData GetCirosStdSampleResults()
        {
            if (Connection != null)
            {
                // From here on, each standard accessor gets the same derived standard-results
                // connection, built by whichever of these calls runs first.
                iGetData = new CirosStdSampleAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosStdSampleDef()
        {
            if (Connection != null)
            {
                iGetData = new CirosStdSampleDefAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosStdMeasResults()
        {
            if (Connection != null)
            {
                iGetData = new CirosStdMeasAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosStdRepeatValues()
        {
            if (Connection != null)
            {
                iGetData = new CirosStdRepeatValuesAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosStdResultsValues()
        {
            if (Connection != null)
            {
                // The queries of this accessor, such as its session-data load, run against
                // SavDB_StandardResults.mdb, not the results file.
                iGetData = new CirosStdResultsValuesAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        public IGetData GetCirosStdResultsRepeat()
        {
            if (Connection != null)
            {
                iGetData = new CirosStdResultsRepeatAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;

                return iGetData;
            }
            return null;
        }

        /// <summary>
        /// Following method should be obsolete after adding manual standard sample and measure
        /// IGetData, along with its counterpart set methods in CirosStdMethodListAccess and
        /// ProviderMelvavelAccess, for use of both control and manual std to get method list.
        /// </summary>
        public IGetData GetStdCirosMethodList()
        {
            if (Connection != null)
            {
                iGetData = new CirosStdMethodListAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData;
            }
            return null;
        }

        /// <summary>
        /// Obsoleted method, see above comment for more information
        /// </summary>
        public IGetData GetCirosStdMethodList() // after manaual std + measure is added
        {
            if (Connection != null)
            {
                // Uses the general method-list accessor over the standard database, while
                // GetStdCirosMethodList uses the standard-specific one over the same connection.
                iGetData = new CirosMethodListAccess(GetStdConnection());
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData;
            }
            return null;
        }

        public IGenPurpose GetGenPurpose()
        {
            if (Connection != null)
            {
                // General-purpose accessor on the results connection, held in a local rather than
                // in iGetData.
                IGenPurpose igp = new GenPurposeAccess(Connection);
                igp.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return igp;
            }
            return null;
        }
    }
}
