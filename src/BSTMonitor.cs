/*
 * Polls a database monitor table on a timer, collects the sample IDs of newly appended rows that
 * pass the browser's filters, and once enough have built up, loads the full sample data through
 * the base class and hands it to the UI through a new-data callback. EstablishProvider supplies
 * the provider, and EstablishDataTiers takes the monitor, sample-definition and general-purpose
 * data tiers from it. StartMonitoring records the current last row ID as the starting point and
 * enables the timer; SetupMonitor sets the interval, the batch size and whether a DataView filter
 * is used. Each tick first reads new rows into mMonBrwParam.SampleIDs. It then fetches and
 * notifies if the batch threshold is met and no other work is under way. The three in-progress
 * flags and mGetDataLock are shared by timer ticks and the UI-called fetch methods. Errors go to
 * the message callback, capped by mErrorOverrunCnt.
 */
using System;
using System.Collections;
using System.IO;
using System.Timers;
using System.Data;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Sherpa.SherpaBSTier;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Topos.ToposExceptions;

namespace BelveVel.Data
{
    /// <summary>	
    /// BSTMonitor business services tier class inherits BSTCirosDB.
    /// Specific Application Business Rules to manage LabSpeed Ciros Monitor
    /// </summary>
    /// 
    /// <remarks>	
    /// <seealso href="file://\Sherpa_Classes.zip">Sherpa Classes Class Diagram</seealso> 
    /// </remarks>
    public class BSTMonitor : BSTCirosDB, IMonitor, IMonitorBrowser
    {
        #region Member Variables

        /// <summary>
        /// Reads the monitor table's last row ID and row ranges; it is set in EstablishDataTiers
        /// and must be set before StartMonitoring or a tick uses it.
        /// </summary>
        private IGetDataMonitor mIGetMonitorDataSample;
        /// <summary>
        /// Fills the "SampleDefTemp" table in mDS during a tick; when null, sample definition
        /// resolution is skipped but filtering still runs.
        /// </summary>
        private IGetData mIGetDataSmplInfo;
        /// <summary>
        /// Used only for the connection test in StartMonitoring; while it is null, StartMonitoring
        /// leaves the timer off.
        /// </summary>
        private Topos.TPDataTier.IGenPurpose mIGen;
        /// <summary>
        /// Set by EstablishProvider; EstablishDataTiers does nothing while it is null.
        /// </summary>
        private ProviderMelvavelAccess mProviderMonitor = null;
        /// <summary>
        /// Holds the filter list, the SampleIDs accumulator and the temporary ManualWhereList; both
        /// EstablishSetupParams overloads also store it in mISetupParams, so data-tier calls given
        /// mISetupParams see the same object.
        /// </summary>
        private MonitorBrowserParam mMonBrwParam = null;
        /// <summary>
        /// Snapshot of the browser parameters, alive only while SetupMonitorQuery runs.
        /// </summary>
        private Stream mSaveBrwParams;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so OnTimedEvent runs apart
        /// from the UI methods that share the flags below.
        /// </summary>
        private System.Timers.Timer mMonitorTimer;
        /// <summary>
        /// Scratch table for GetLastRow on each tick; only the returned ID is used, and the table
        /// is cleared before every call.
        /// </summary>
        private DataTable mLastTbl;
        /// <summary>
        /// Holds the rows of the current ID range; it is added to mDS only for the time that sample
        /// definitions are being resolved.
        /// </summary>
        private DataTable mMonTbl;
        private DataSet mDS;
        /// <summary>
        /// Non-null only when SetupMonitor found filters, so it also acts as the switch between
        /// filtering rows and taking all of them.
        /// </summary>
        private DataView mDataView;

        /// <summary>
        /// When true, each tick acts as if one new row arrived, and the last ID is reset to
        /// mTestLastId after delivery; the constructor sets it to false.
        /// </summary>
        private bool mTest = true;
        private int mTestLastId = -1;
        /// <summary>
        /// Highest monitor row ID already read; -1 until StartMonitoring finds a last row.
        /// </summary>
        private int mLastProcID = -1;

        /// <summary>
        /// Number of pending sample IDs a tick needs before it fetches; SetupMonitor forces it to 1
        /// in real-time mode.
        /// </summary>
        private int mRequestedSampleCnt;
        /// <summary>
        /// SampleIDs count at the end of the previous tick, so the pending-count callback and the
        /// overrun warning fire only when the count has grown.
        /// </summary>
        private int mLastEvalSampleCnt;

        // Maximum number of overrun details to display.
        // User is ignoring the problem and not following up~
        private int mErrorOverrunCnt;
        /// <summary>
        /// Messages go out only while the incremented counter stays below this limit: counts 1 to 4
        /// send, so at most four messages are sent until the counter is reset.
        /// </summary>
        private int mErrorOverrunMax = 5;

        /// <summary>
        /// True if BSTMonitor is evaluating database Monitor table
        /// </summary>
        private bool mDataEvalInProgress;

        /// <summary>
        /// True if BSTMonitor is getting data
        /// </summary>
        private bool mGetDataInProgress;

        /// <summary>
        /// True if BSTMonitor is doing somthing with the data, filtering combining, resolving etc~
        /// </summary>
        private bool mProcessingData;

        /// <summary>
        /// Thread protection object 
        /// </summary>
        private object mGetDataLock;

        /// <summary>
        /// Thread protection object
        /// </summary>
        private object mMsgLock;

        /// <summary>
        /// Monitor New Data Argument
        /// </summary>
        private MonitorDataEventArg mMonitorDataEventArg;

        /// <summary>
        /// New Data Event Delegata
        /// </summary>
        private MonNewDataHandler mDelegateNewData;

        /// <summary>
        /// New Message Event Delegata
        /// </summary>
        private MonMessageHandler mDelegateMessage;

        /// <summary>
        /// Pending Count Event Delegata
        /// </summary>
        private MonPendingCntHandler mDelegatePendingCnt;
        #endregion


        #region Constructors and Destructors

        /// <summary>
        /// Puts the base tier in monitor mode with delete, requery, append and refresh disabled;
        /// the timer is created but not enabled, so nothing is polled until StartMonitoring.
        /// </summary>
        public BSTMonitor()
        {
            mDeleteEnabled = false;
            mRequeryEnable = false;
            mAppendEnable = false;
            mRefreshEnable = false;
            mIsMonitorMode = true;
            mIsMonitorRT = false;
            mIsMonitorStarted = false;

            mTest = false;
            mLastTbl = new System.Data.DataTable();
            mMonTbl = new System.Data.DataTable();
            mDS = new System.Data.DataSet();

            mGetDataLock = new object();
            mMsgLock = new object();
            mMonitorDataEventArg = new MonitorDataEventArg();

            if (!mTest)
            {
                // mTest is false at this point, so this 4-second interval applies until
                // SetupMonitor sets its own.
                mMonitorTimer = new System.Timers.Timer(4000);
            }
            else
            {
                mMonitorTimer = new System.Timers.Timer(6000);
            }

            // Wiring the handler here, once, means enabling and disabling the timer later never
            // adds a second handler.
            mMonitorTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
        }


        /// <summary>
        /// Turns the timer off before closing it, so no further Elapsed events start;
        /// MonitorDispose calls this with true.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing && mMonitorTimer != null)
            {
                mMonitorTimer.Enabled = false;
                mMonitorTimer.Close();
                mMonitorTimer.Dispose();
            }
        }


        #endregion


        #region implemented abstract IBSTier methods
        /// <summary>
        /// <p>Implementation:</p>
        /// <ul class="docBullets">
        ///		<li>Create an IGetDataMonitor object from the associated provider class
        ///		specific to this BSTier</li>
        ///		<li>Create an IGetData object from the associated provider class
        ///		specific to Ciros type sample definition</li>
        /// </ul>
        /// </summary>
        protected override void EstablishDataTiers()
        {
            // base.EstablishDataTiers runs only once a provider exists, after the three data-tier
            // objects have been taken from it.
            if (mProviderMonitor != null)
            {
                mIGetMonitorDataSample = mProviderMonitor.GetMonitorSample();
                mIGetDataSmplInfo = mProviderMonitor.GetCirosSampleDef();
                mIGen = mProviderMonitor.GetGenPurpose();
                base.EstablishDataTiers();
            }
        }


        protected override IBSTierSetup InvokeBSTierSetup()
        {   //So user setup not avail.
            return null;
        }


        /// <summary>
        /// The new parameter object is also stored as mISetupParams, so filter changes made through
        /// mMonBrwParam reach every data-tier call that gets mISetupParams.
        /// </summary>
        protected override ISetupParams EstablishSetupParams()
        {
            mMonBrwParam = new MonitorBrowserParam();
            mISetupParams = mMonBrwParam;

            return mISetupParams;

        }

        /// <summary>
        /// Establish setup params from the querystream 
        /// </summary>
        protected override ISetupParams EstablishSetupParams(Stream stream)
        {
            // Rebuilds the parameters from a BinaryFormatter stream; a failure is rethrown as a
            // BSTierException with the original as its inner exception, so callers need only one
            // catch.
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                mMonBrwParam = (MonitorBrowserParam)formatter.Deserialize(stream);
                if (mMonBrwParam == null)
                {
                    throw new BSTierException("Failed reading Query Parameters");
                }
            }
            catch (SerializationException ev)
            {
                throw new BSTierException("Failed reading Query Parameters",
                    ev);
            }
            catch (System.Reflection.TargetInvocationException ev)
            {
                throw new BSTierException("Failed reading Query Parameters",
                    ev);
            }
            catch (SystemException ev)
            {
                throw new BSTierException("Failed reading Query Parameters",
                    ev);
            }



            //Make sure we have freshen the interface
            if (mMonBrwParam != null)
            {
                // Points mISetupParams at the newly read object so the rest of the tier stops
                // using the old instance.
                mISetupParams = mMonBrwParam;
            }
            return mISetupParams;
        }


        protected override void EstablishDepSessionObjects()
        {
            //Do nothing
        }
        #endregion

        #region implemented abstract BSTierConnection methods
        //------
        public override void EstablishProvider(Topos.TPDBConnection.DBConnection dbCon)
        {
            // The base call sets ProviderRef; an explicit cast of null gives null, which the check
            // below turns into an exception, and a provider of another type makes the cast itself
            // throw.
            base.EstablishProvider(dbCon);

            mProviderMonitor = (ProviderMelvavelAccess)ProviderRef;
            if (mProviderMonitor == null)
            {
                throw new BSTierException("Failed to get a valid database provider");
            }

        }

        #endregion



        /// <summary>
        /// We wil never getData this way, we do it through the delegate and monitor new data event
        /// Response. Just return an empty dataset
        /// </summary>
        protected override DataSet GetData()
        {
            // Returning an empty set keeps outside callers of GetData from running a query;
            // monitoring fetches call base.GetData directly instead.
            return new DataSet();
        }



        /// <summary>
        /// Appends the value in column sampleIdIndex of every mMonTbl row that passes the browser
        /// filters to sampleIDs. If the filter list has no column names, or any named column is
        /// missing from mMonTbl, nothing is added for this range. Filter errors are counted and
        /// reported, not thrown.
        /// </summary>
        private void ApplyFilters(System.Collections.ArrayList sampleIDs, int sampleIdIndex)
        {
            // Dataview will let me apply complex filters, and by using mDataview Sort functions
            // I can support the same combined filtering using different filters on the same column name
            // unlike with the DataTable Select do not apply filters using - if columnName is not available in DataTable

            bool filterColumnsExist = true;

            string[] fNames = mMonBrwParam.FilterList.FilterColNames();
            if (fNames != null)
            {
                // One missing column is enough to skip filtering, because a DataView RowFilter
                // that names an unknown column throws when it is set.
                foreach (string nm in fNames)
                {
                    if (!mMonTbl.Columns.Contains(nm))
                    {
                        filterColumnsExist = false;
                        break;
                    }
                }
                if (filterColumnsExist)
                {
                    string rowFilter;
                    int i;

                    // The view is bound to mMonTbl only for this call and is unbound in the
                    // finally block below.
                    mDataView.Table = mMonTbl;
                    try
                    {
                        rowFilter = mMonBrwParam.FilterList.BuildDataViewFilters();
                        // Setting RowFilter parses and applies the expression at once, so a bad
                        // expression raises EvaluateException here.
                        mDataView.RowFilter = rowFilter;

                        if (mDataView.Count > 0)
                        {
                            for (i = 0; i < mDataView.Count; i++)
                            {
                                // mDataView[i] is the i-th row that passed the filter; indexing it
                                // by ordinal reads that row's SplID value.
                                sampleIDs.Add(mDataView[i][sampleIdIndex]);
                            }
                        }
                    }
                    catch (System.Data.EvaluateException ev)
                    {
                        // Each catch counts the error and sends a message while under the limit;
                        // the IDs of this range that were not added yet are lost because
                        // mLastProcID has already moved past them.
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                        {
                            SendMonitorMessage(new MonitorMsgEventArg("Monitor Filter - Invalid Expression " + ev.Message));
                        }
                    }
                    catch (System.Data.DataException ev)
                    {
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                        {
                            SendMonitorMessage(new MonitorMsgEventArg("Monitor Filter - " + ev.Message));
                        }
                    }
                    catch (SystemException ev)
                    {
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                        {
                            SendMonitorMessage(new MonitorMsgEventArg("Monitor Filter - " + ev.Message));
                        }
                    }
                    finally
                    {   //Return the data-view and datatble the dataview operated on to their orginal Clean state, ready for ASAP GC
                        // Clearing the filter before unbinding the table leaves the view empty for
                        // the next call, which sets both again.
                        mDataView.RowFilter = null;
                        mDataView.Table = null;
                    }

                }
            }
        }
        /// <summary>
        /// We need to get access to MonitorData sample rows that will
        /// match the filters provided by the Browser
        /// We use the provider to call getData to create a monitor table
        /// we evaluate the new rows in this table against the current filter
        /// We add only the samplesId to our internal ArrayList
        /// </summary>
        private void OnTimedEvent(System.Object sender, ElapsedEventArgs e)
        {
            // Runs in two phases. The first reads any rows added since mLastProcID and adds their
            // sample IDs to SampleIDs. The second fetches the full data and calls the new-data
            // callback once enough IDs are pending. The end of the method warns when IDs pile up
            // past the requested count. Every tick finishes by saving the current count.
            int lastID = -1;

            // Skips evaluation while an earlier tick or a fetch is still running, so mMonTbl, mDS
            // and SampleIDs are not changed under it.
            if (!mDataEvalInProgress && !mGetDataInProgress)
            {
                try
                {
                    mDataEvalInProgress = true;       //Rely on Timer Elapsed event not re-triggering itself.
                    mLastTbl.Clear();
                    // The returned ID is the monitor table's last row ID; the rows written into
                    // mLastTbl are not used.
                    lastID = mIGetMonitorDataSample.GetLastRow(mLastTbl, mISetupParams);
                    if (mTest)
                    {
                        lastID = mLastProcID + 1;
                    }
                    // No new rows means no work. For example, with mLastProcID 120 and a last ID
                    // of 125, rows between 120 and 125 are read and mLastProcID becomes 125; the
                    // provider sets whether the bounds are inclusive.
                    if (lastID > mLastProcID)
                    {   //We have dataTo Do
                        mMonTbl.Clear();
                        int totalRows = mIGetMonitorDataSample.GetDataRowRange(mMonTbl, mISetupParams, mLastProcID, lastID);
                        // Moving mLastProcID forward before evaluating means a range whose
                        // evaluation fails is not read again on the next tick.
                        mLastProcID = lastID;

                        if (totalRows > 0 && mMonBrwParam != null && mMonTbl != null && mMonTbl.Rows.Count > 0)
                        {
                            // Without an "SplID" column, the rows of this range add no IDs, yet
                            // mLastProcID has still moved past them.
                            int sampleIdIndex = mMonTbl.Columns.IndexOf("SplID");
                            if (sampleIdIndex != -1)
                            {
                                //Browser Filter looks at a Monitor Style table therefore no need to do FastView stuff
                                lock (mGetDataLock)
                                {
                                    // Filtered mode: the samples are checked, their definitions
                                    // resolved, and then filtered before their IDs are taken.
                                    if (mDataView != null)
                                    {
                                        //put the monmTbl samples through the standard and released marker checks
                                        SamplesTypeWork(mMonTbl);

                                        //Build the large manual iN clause and filter rows that have been retunred
                                        mMonBrwParam.ManualWhereList = AddInUtils.BuildManualWhereList(mMonTbl, "SplID", 0);
                                        // ManualWhereList is set on mMonBrwParam, which
                                        // mISetupParams normally points to, so GetSessionData
                                        // below is limited to the SplID values of this range.
                                        if (mMonBrwParam.ManualWhereList != null && mIGetDataSmplInfo != null)
                                        {
                                            mIGetDataSmplInfo.GetSessionData(mDS, mISetupParams);
                                            if (mDS.Tables.Contains("SampleDefTemp"))
                                            {
                                                DataTable smplDefTemp = mDS.Tables["SampleDefTemp"];
                                                try
                                                {
                                                    if (smplDefTemp != null && smplDefTemp.Rows.Count > 0)
                                                    {
                                                        // mMonTbl joins mDS only so the relation and
                                                        // ResolveSplDef can link its rows to
                                                        // "SampleDefTemp".
                                                        mDS.Tables.Add(mMonTbl);
                                                        AddRelation(mDS, "Samples", "SplID",
                                                                                                "SampleDefTemp", "SplID",
                                                                                                "SampleDefTempRel", false);

                                                        AddInUtils.ResolveSplDef(mDS, 0);
                                                    }
                                                }
                                                finally
                                                {   //Also when resolving failed, so that the next tick can add them again
                                                    // The relation is removed first because a DataSet
                                                    // will not remove a table that still takes part in a
                                                    // relation.
                                                    if (mDS.Relations.Contains("SampleDefTempRel"))
                                                        mDS.Relations.Remove("SampleDefTempRel");
                                                    if (mMonTbl.DataSet == mDS)
                                                        mDS.Tables.Remove(mMonTbl);     //Doesnt dispose table, just remove Its parent
                                                    // Dropping "SampleDefTemp" lets the next
                                                    // GetSessionData create it again instead of clashing
                                                    // with the old table.
                                                    mDS.Tables.Remove("SampleDefTemp");
                                                }
                                            }
                                            // Cleared so that later queries through the same
                                            // parameter object are not limited to this range's
                                            // sample IDs.
                                            mMonBrwParam.ManualWhereList = null;
                                        }

                                        // Filtering runs after the checks and the definition
                                        // resolution, so the filter sees mMonTbl in its resolved
                                        // state.
                                        ApplyFilters(mMonBrwParam.SampleIDs, sampleIdIndex);
                                    }
                                    else
                                    {   //No Filters and maybe multiple Index defns, just add them.
                                        // Without a DataView, SetupMonitor found no filters, so
                                        // every row's sample ID is queued.
                                        foreach (DataRow dr in mMonTbl.Rows)
                                        {
                                            mMonBrwParam.SampleIDs.Add(dr[sampleIdIndex]);
                                        }
                                    }
                                }

                                if (mDelegatePendingCnt != null)
                                {
                                    // Fires only in batch mode and only when the count grew. For
                                    // example, with 10 requested, 3 last tick and 5 now, the
                                    // callback gets 5.
                                    if (mRequestedSampleCnt > 1 && mMonBrwParam.SampleIDs.Count > mLastEvalSampleCnt)
                                        mDelegatePendingCnt(new MonitorStatEventArg(mMonBrwParam.SampleIDs.Count));
                                }
                            }
                        }

                    }

                    // Each catch below also clears the flag, so the flag is reset after success
                    // and after any of the caught errors.
                    mDataEvalInProgress = false;

                }
                catch (Topos.TPDataTier.DataTierException ev)
                {
                    mErrorOverrunCnt++;
                    mDataEvalInProgress = false;
                    if (mErrorOverrunCnt < mErrorOverrunMax)
                    {
                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", ev)));
                    }
                }
                catch (BSTierException ev)
                {
                    mErrorOverrunCnt++;
                    mDataEvalInProgress = false;
                    if (mErrorOverrunCnt < mErrorOverrunMax)
                    {
                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", ev)));
                    }
                }
                catch (SystemException ev)
                {
                    mErrorOverrunCnt++;
                    mDataEvalInProgress = false;
                    if (mErrorOverrunCnt < mErrorOverrunMax)
                    {
                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", ev)));
                    }
                }
            }

            // Fetches only when nothing else is running and at least mRequestedSampleCnt IDs are
            // pending. For example, with 10 requested and 12 pending it fetches; with 8 pending it
            // waits for more.
            if (!mDataEvalInProgress && !mGetDataInProgress && !mProcessingData && mMonBrwParam.SampleIDs.Count >= mRequestedSampleCnt)
            {
                mGetDataInProgress = true;      //Rely on Timer Elapsed event not re-triggering itself.
                mProcessingData = true;
                try
                {

                    if (mDelegateNewData != null)
                    {
                        // Resetting the counter here lets error messages be shown again after each
                        // fetch attempt.
                        mErrorOverrunCnt = 0;
                        // Batch mode fetches on every trigger; GetMonitorData clears SampleIDs in
                        // its finally block, so the next batch starts empty.
                        if (!mIsMonitorRT)
                        {
                            lock (mGetDataLock)
                            {
                                GetMonitorData();
                                // The flag is cleared inside the lock, before the callback, so a
                                // UI fetch made from within the callback is not blocked by this
                                // tick.
                                mGetDataInProgress = false;
                            }
                            mMonitorDataEventArg.Init(MonitorAcqType.MONITOR_WAIT, false);
                            mDelegateNewData(mMonitorDataEventArg);
                            mProcessingData = false;
                        }
                        else
                        {
                            // In real-time mode, an empty mDataSet (as StartMonitoring leaves it)
                            // means this is the first delivery, so AppendId restarts at 0 and a
                            // full fetch is made.
                            if (mDataSet.Tables.Count == 0)
                            {
                                AppendId = 0;

                                lock (mGetDataLock)
                                {
                                    GetMonitorData();
                                    mGetDataInProgress = false;
                                }

                                mMonitorDataEventArg.Init(MonitorAcqType.MONITOR_WAIT, false);
                                mDelegateNewData(mMonitorDataEventArg);
                                mProcessingData = false;
                            }
                            else
                            {
                                // Later real-time ticks make no fetch here and only signal a
                                // refresh, so SampleIDs is not cleared on this path.
                                mMonitorDataEventArg.Init(MonitorAcqType.MONITOR_REFRESH, true);
                                mDelegateNewData(mMonitorDataEventArg);
                                mProcessingData = false;
                            }
                        }

                        if (mTest)
                        {
                            mLastProcID = mTestLastId;
                        }
                    }
                }
                catch (Topos.TPDataTier.DataTierException ev)
                {
                    mErrorOverrunCnt++;
                    if (mErrorOverrunCnt < mErrorOverrunMax)
                    {
                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", ev)));
                    }
                }
                catch (BSTierException ev)
                {
                    mErrorOverrunCnt++;
                    if (mErrorOverrunCnt < mErrorOverrunMax)
                    {
                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", ev)));
                    }
                }
                catch (SystemException ev)
                {
                    mErrorOverrunCnt++;
                    if (mErrorOverrunCnt < mErrorOverrunMax)
                    {
                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", ev)));
                    }
                }
                finally
                {
                    // Both flags are cleared whatever happened, so one failed fetch does not halt
                    // later ticks.
                    mGetDataInProgress = false;
                    mProcessingData = false;
                }
            }
            else
            {
                // Reached when the threshold was not met or work was still running; the warning
                // fires only when the pending count is above the requested count and grew since
                // the last tick.
                if (mMonBrwParam.SampleIDs.Count > mRequestedSampleCnt && mMonBrwParam.SampleIDs.Count > mLastEvalSampleCnt)
                {
                    mErrorOverrunCnt++;
                    if (mErrorOverrunCnt < mErrorOverrunMax)
                    {
                        // Format argument {0} is the pending count and {1} the requested count.
                        // For example, with 10 requested and 14 pending the message reads
                        // "Requested sample count of 10 ... Samples pending - 14."
                        SendMonitorMessage(new MonitorMsgEventArg(
                                String.Format(
                                "Requested sample count of {1} has been exceeded and could result in a processing delay. Samples pending - {0}.\n" +
                                "Possible causes - \n" +
                                "1. Something has interupted the processing of the last Monitor set of samples, such as a request for user input, or\n" +
                                "2. Another long-running LabSpeed operation was started in a different Session, such as loading a large number of samples.",
                                mMonBrwParam.SampleIDs.Count, mRequestedSampleCnt)));
                    }
                }
            }

            //Potential transend issue has delegatePending fired prior to a transaction completion, do diagnose
            mLastEvalSampleCnt = mMonBrwParam.SampleIDs.Count;

        }

        /// <summary>
        /// Loads the queued samples into mDataSet through the base query and returns true on
        /// success. Callers hold mGetDataLock. Data-tier and tier errors are reported and give
        /// false; other exceptions pass to the caller after the finally block.
        /// </summary>
        private bool GetMonitorData()
        {
            bool dataAvail = false;
            try
            {
                mDataSet = base.GetData();
                dataAvail = true;

            }
            catch (Topos.TPDataTier.DataTierException e)
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                {
                    SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting instrument Data", e)));
                }
            }
            catch (BSTierException e)
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                {
                    SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting instrument Data", e)));
                }
            }
            finally
            {       //Reset for next round of Monitoring
                if (mMonBrwParam != null)
                {
                    // SampleIDs is cleared after failures too, so the samples of a failed fetch
                    // are dropped rather than retried.
                    mMonBrwParam.SampleIDs.Clear();  // 1-min resolution timestamps could otherwise send repeated data
                }
            }
            return dataAvail;
        }

        /// <summary>
        /// Called by UI to Monitor the Data
        /// </summary>
        public bool GetMonitorDataUI()
        {
            // Runs the base append steps and moves AppendId on by one before fetching, so the
            // result is added as a new append rather than replacing the last one.
            bool dataAvail = false;

            AppendState();
            AppendSetup();

            AppendId = AppendId + 1;
            AppendDefault();

            lock (mGetDataLock)
            {
                dataAvail = GetMonitorData();
                // Clears the shared flag on exit so that a pending timer tick can fetch again
                // after this UI call.
                mGetDataInProgress = false;
            }

            return dataAvail;
        }

        /// <summary>
        /// Called by UI to Monitor the Data by Processing already pending data
        /// </summary>
        public bool GetMonitorDataPending()
        {
            // Delivers the IDs already queued at once, without waiting for the batch threshold; it
            // works only in batch mode and only when at least one ID is pending.
            bool dataAvail = false;

            if (!mGetDataInProgress)
            {
                // Setting both flags first makes timer ticks skip evaluation and fetching while
                // this call runs.
                mGetDataInProgress = true;
                mProcessingData = true;

                //Browser Filter looks at a Monitor Style table therefore no need to do FastView stuff
                if (mMonBrwParam.SampleIDs.Count > 0 && !mIsMonitorRT)
                {
                    try
                    {
                        lock (mGetDataLock)
                        {
                            mDataSet = base.GetData();
                            mGetDataInProgress = false;
                        }
                        mMonitorDataEventArg.Init(MonitorAcqType.MONITOR_WAIT, false);
                        // The callback is invoked directly here; SetNewDataDelegate must have
                        // registered a handler before this path runs.
                        mDelegateNewData(mMonitorDataEventArg);
                        mProcessingData = false;
                        dataAvail = true;

                    }
                    catch (Topos.TPDataTier.DataTierException e)
                    {
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                        {
                            SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting instrument Data", e)));
                        }
                    }
                    catch (BSTierException e)
                    {
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                        {
                            SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting instrument Data", e)));
                        }
                    }
                    finally
                    {       //Reset for next round of Monitoring
                        if (mMonBrwParam != null)
                        {
                            // Cleared on success and on caught errors alike, as in GetMonitorData,
                            // so the same samples are not delivered twice.
                            mMonBrwParam.SampleIDs.Clear();  // 1-min resolution timestamps could otherwise send repeated data
                        }
                        mGetDataInProgress = false;
                        mProcessingData = false;
                    }
                }
            }

            return dataAvail;
        }


        // IBSTierDelegates
        public override object GetDepSessionObject()
        {
            return this;
        }

        /// <summary>
        /// The first handler registered stays in place; any later call, even with the same handler,
        /// gets false and changes nothing.
        /// </summary>
        public bool SetNewDataDelegate(MonNewDataHandler newdata)
        {
            if (mDelegateNewData == null)
            {
                mDelegateNewData = newdata;
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// First registration wins, as in SetNewDataDelegate; with no handler, SendMonitorMessage
        /// drops every message.
        /// </summary>
        public bool SetMessageDelegate(MonMessageHandler messageHandle)
        {
            if (mDelegateMessage == null)
            {
                mDelegateMessage = messageHandle;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// First registration wins; while none is set, the tick's pending-count step is skipped.
        /// </summary>
        public bool SetPendingCntDelegate(MonPendingCntHandler cntHandler)
        {
            if (mDelegatePendingCnt == null)
            {
                mDelegatePendingCnt = cntHandler;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns whether the timer is running afterward. A failed connection test is reported
        /// through the message callback and leaves the timer off.
        /// </summary>
        public bool StartMonitoring()
        {
            try
            {
                if (mIGen != null)
                {
                    // The connection is tested before any state is reset, so a failed test leaves
                    // the previous state as it was.
                    mIGen.TestConnection();

                    mMonTbl.Clear();

                    // Clears the flags and counters left by an earlier run, so the first tick is
                    // not blocked or measured against old counts.
                    mGetDataInProgress = false;
                    mDataEvalInProgress = false;
                    mProcessingData = false;
                    mErrorOverrunCnt = 0;
                    mLastEvalSampleCnt = 0;

                    // A new empty mDataSet makes the first real-time tick do a full fetch rather
                    // than a refresh.
                    mDataSet = new DataSet();
                    mIGetMonitorDataSample.ClearSQLStatments();
                    // Starting from the current last row means rows already in the table are never
                    // queued; a result of -1 keeps the previous mLastProcID.
                    int startProcessingID = mIGetMonitorDataSample.GetLastRow(mMonTbl, mISetupParams);

                    if (startProcessingID != -1)
                    {
                        mLastProcID = startProcessingID;
                    }
                    if (mTest)
                    {
                        mLastProcID = mTestLastId;
                    }

                    if (mMonBrwParam != null)
                    {
                        // Drops IDs left over from an earlier run so they are not delivered with
                        // the new one.
                        mMonBrwParam.SampleIDs.Clear();
                    }

                    mMonitorTimer.Enabled = true;
                }

            }
            catch (Topos.TPDataTier.DataTierException e)
            {
                if (mDelegateMessage != null)
                {
                    SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Database Test Connection failure, Make sure SQL Server is running and there are no network problems", e)));
                }
            }
            finally
            {
                // Keeps the base flag in step with the timer whether the start worked or threw.
                mIsMonitorStarted = mMonitorTimer.Enabled;
            }
            return mMonitorTimer.Enabled;
        }

        /// <summary>
        /// Disabling the timer stops new ticks but does not end one already under way; the return
        /// value is the timer state, which is false here.
        /// </summary>
        public bool StopMonitoring()
        {
            mMonitorTimer.Enabled = false;
            mIsMonitorStarted = false;

            return mMonitorTimer.Enabled;
        }

        /// <summary>
        /// Resyncs the base flag with the timer before returning the state, in case something else
        /// changed the timer.
        /// </summary>
        public bool MonitorStatus()
        {
            mIsMonitorStarted = mMonitorTimer.Enabled;

            return mMonitorTimer.Enabled;
        }

        /// <summary>
        /// interval is in seconds; for example, 5 gives 5000 ms. A value that is zero or less makes
        /// Timer.Interval throw ArgumentException. mMonBrwParam must be set before this call.
        /// </summary>
        public void SetupMonitor(bool isMonRT, int interval, int sampleCnt)
        {
            mMonitorTimer.Interval = interval * 1000;
            mIsMonitorRT = isMonRT;
            mRequestedSampleCnt = sampleCnt;
            if (isMonRT)
            {
                // Real-time mode delivers each new sample at once, so the batch size is forced to
                // 1 whatever sampleCnt says.
                mRequestedSampleCnt = 1;
            }
            mDataView = null;
            if (mMonBrwParam.FilterList != null && mMonBrwParam.FilterList.Count > 0)
            {
                // A DataView is created only when there are filters, which makes the tick take the
                // filtering path.
                mDataView = new DataView();
            }
        }



        /// <summary>
        /// Setup Monitor custom Qry
        /// </summary>
        public bool SetupMonitorQuery()
        {

            // Snapshots the current parameters, runs the browser dialog modally, and restores the
            // snapshot when the dialog reports no change; returns that change flag.
            MonitorBrowserDlg mbrw = new MonitorBrowserDlg(this,
                                                            mISetupParams, this);

            mSaveBrwParams = new MemoryStream();
            // The snapshot must be taken before the dialog opens, because the dialog works on the
            // live filter list assigned below.
            mMonBrwParam.Save(mSaveBrwParams);

            mbrw.FilterList = mMonBrwParam.FilterList;
            mbrw.ShowDialog();

            bool retVal = mbrw.GetChangeStatus();
            mbrw.Dispose();

            if (!retVal)
            {
                if (mSaveBrwParams != null && mSaveBrwParams.Length > 0)
                {
                    //This is required as the Install Query target does not do a new interface do to setups need
                    //instead it just calls this function, to allow the Browser to Cancel out of a quey it needs to 
                    //restore from the save stream.
                    try
                    {
                        // Save leaves the stream at its end, so it is rewound before
                        // EstablishSetupParams reads it back.
                        mSaveBrwParams.Position = 0;
                        // Assigning the restored object through BaseISetupParams puts the base
                        // tier back on the pre-dialog parameters.
                        BaseISetupParams = EstablishSetupParams(mSaveBrwParams);
                    }
                    catch (BSTierException ev)
                    {
                        mErrorOverrunCnt++;
                        mDataEvalInProgress = false;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                        {
                            SendMonitorMessage(new MonitorMsgEventArg(
                                                new BSTierException("Failed restoring Monitor browser parameters", ev)));
                        }
                    }
                    catch (SystemException ev)
                    {
                        mErrorOverrunCnt++;
                        mDataEvalInProgress = false;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                        {
                            SendMonitorMessage(new MonitorMsgEventArg(
                                                new BSTierException("Failed restoring Monitor browser parameters", ev)));
                        }
                    }
                    finally
                    {
                        if (mSaveBrwParams != null)
                        {
                            mSaveBrwParams.Close();
                            mSaveBrwParams = null;
                        }
                    }
                }
            }
            // Covers the path where the dialog reported a change and no restore ran, so the
            // snapshot stream is closed on both paths.
            if (mSaveBrwParams != null)
            {
                mSaveBrwParams.Close();
                mSaveBrwParams = null;
            }

            return retVal;
        }


        /// <summary>
        /// The lock serializes messages from timer ticks and UI calls, so the handler is never
        /// entered by two of these callers at once; with no handler, the message is dropped.
        /// </summary>
        protected void SendMonitorMessage(MonitorMsgEventArg evArg)
        {
            if (mDelegateMessage != null)
            {
                lock (mMsgLock)
                {
                    mDelegateMessage(evArg);
                }
            }
        }
        public override void AddMonitorMessage(string msg)
        {
            MonitorMsgEventArg evArg = new MonitorMsgEventArg(msg);
            SendMonitorMessage(evArg);
        }

        /// <summary>
        /// Same path as AddMonitorMessage, but the argument is built with the extra true flag so
        /// the receiver can tell the two kinds apart.
        /// </summary>
        public override void AddMonitorSampleStatus(string msg)
        {
            MonitorMsgEventArg evArg = new MonitorMsgEventArg(msg, true);
            SendMonitorMessage(evArg);
        }

        public void MonitorDispose()
        {
            Dispose(true);
        }

        public void MonitorBrowser(DataSet ds)
        {
            //Not Req.
        }

        /// <summary>
        /// An empty filter list is deleted from the parameters; a null list is left alone, and the
        /// data set argument is not used.
        /// </summary>
        public void MonitorSaveBrParams(DataSet ds)
        {
            if (mMonBrwParam.FilterList != null && mMonBrwParam.FilterList.Count == 0)
            {
                mMonBrwParam.DeleteFilterList();
            }
        }

    }
}
