/*
 * Runs the Monitor data type's IMonitor against TestDb files while the tests store new samples.
 * The handlers queue every event in arrival order: the acquisition type of new data, the pending
 * count as an int, or message text. Next takes these events one at a time, with a timeout.
 * mRefreshHandled lets a test hold the new-data handler on a refresh event, like a host that is
 * still busy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using BelveVel.Data;
using Sherpa.SherpaBSTier;
using Topos.TPDBConnection;

namespace BelveVel.Data.Tests
{
	/// <summary>
	/// The Monitor data type as the host runs it: its IMonitor polls the results file every second while the
	/// test stores new samples, and reports through the host's handlers
	/// </summary>
	public class MonitorTests : IDisposable
	{
		private TestDb mDb = new TestDb();
		private List<IMonitor> mMonitors = new List<IMonitor>();
		private BlockingCollection<object> mEvents = new BlockingCollection<object>();
		private ManualResetEventSlim mRefreshHandled = new ManualResetEventSlim(true);

		public void Dispose()
		{
			// Opened first so that a handler blocked in Wait can return while the monitors are
			// disposed.
			mRefreshHandled.Set();
			mMonitors.ForEach(m => m.MonitorDispose());
			mDb.Dispose();
		}

		/// <summary>
		/// The monitor of the BSTier with handlers that record each event: the acquisition type of new data,
		/// the pending count, the text of a message (with its errors)
		/// </summary>
		private IMonitor Monitor(BSTier bsTier, bool realTime, int sampleCount)
		{
			IMonitor monitor = (IMonitor)bsTier.GetDepSessionObject();
			mMonitors.Add(monitor);
			monitor.SetNewDataDelegate(e =>
			{
				// The event is queued before the wait, so the test sees the refresh even while the
				// handler is held.
				mEvents.Add(e.AcqType);
				if (e.AcqType == MonitorAcqType.MONITOR_REFRESH)
				{
					mRefreshHandled.Wait();
				}
			});
			monitor.SetPendingCntDelegate(e => mEvents.Add(e.Count));
			monitor.SetMessageDelegate(e => mEvents.Add(e.Exception == null ? e.Message : e.Exception.ToString()));
			monitor.SetupMonitor(realTime, 1, sampleCount);
			return monitor;
		}

		private object Next()
		{
			object monitorEvent;
			// Waits up to 15 seconds, well over the poll interval, then fails the test instead of
			// hanging.
			Assert.True(mEvents.TryTake(out monitorEvent, 15000), "No monitor event");
			return monitorEvent;
		}

		private static int[] Ids(BSTier bsTier)
		{
			return bsTier.DataSet.Tables["ElementLines"].Rows.Cast<DataRow>().Select(r => (int)r["SplID"]).ToArray();
		}

		[Fact]
		public void WaitModeHandsOverTheNewSamplesData()
		{
			BSTier bsTier = mDb.Connect("Monitor");
			IMonitor monitor = Monitor(bsTier, false, 1);
			Assert.True(monitor.StartMonitoring());
			Assert.True(monitor.MonitorStatus());

			mDb.AddSamples("ann", DateTime.Now, 7);

			Assert.Equal(MonitorAcqType.MONITOR_WAIT, Next());
			Assert.Equal(new[] { 7 }, Ids(bsTier));
			// 3000000 base units, at ppm = 1E6, give 3.0.
			Assert.Equal(3.0, bsTier.DataSet.Tables["ElementLines"].Rows[0]["MeanConc"]);
			Assert.False(monitor.StopMonitoring());
			Assert.False(monitor.MonitorStatus());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void AFilterKeepsOutTheSamplesItDoesNotMatch(bool fromSavedQuery)
		{
			BSTier bsTier = mDb.Connect("Monitor");
			// The filter goes through Save and then OpenQuery on a second tier, so it must survive
			// being read back; the other case sets the filter in the dialog.
			if (fromSavedQuery)
			{
				MonitorBrowserParam query = (MonitorBrowserParam)bsTier.BaseISetupParams;
				query.FilterList.Add("User", "= 'bob'");
				MemoryStream saved = new MemoryStream();
				query.Save(saved);
				saved.Position = 0;
				bsTier = mDb.Connect("Monitor");
				bsTier.OpenQuery(saved);
			}
			IMonitor monitor = Monitor(bsTier, false, 1);
			if (!fromSavedQuery)
			{
				// SetupMonitorQuery shows the dialog and returns only once it has closed, so the
				// driver has to be started before it.
				DialogDriver<MonitorBrowserDlg> driver = new DialogDriver<MonitorBrowserDlg>(dialog =>
				{
					DialogDriver<MonitorBrowserDlg>.Find<DataGridView>(dialog, "Filters").Rows.Add("User", "= 'bob'");
					DialogDriver<MonitorBrowserDlg>.Find<Button>(dialog, "OK").PerformClick();
				});
				Assert.True(monitor.SetupMonitorQuery());
				// Raises any failure of the steps, which ran inside the driver's timer and were
				// caught there.
				driver.Check();
				monitor.SetupMonitor(false, 1, 1);
			}
			Assert.True(monitor.StartMonitoring());

			mDb.AddSamples("ann", DateTime.Now, 7);
			mDb.AddSamples("bob", DateTime.Now, 8);

			Assert.Equal(MonitorAcqType.MONITOR_WAIT, Next());
			// Sample 7 was stored by ann, so the User filter leaves only bob's sample 8.
			Assert.Equal(new[] { 8 }, Ids(bsTier));
		}

		[Fact]
		public void AFailedPollLeavesTheNextOnesWorking()
		{
			BSTier bsTier = mDb.Connect("Monitor");
			((MonitorBrowserParam)bsTier.BaseISetupParams).FilterList.Add("User", "= 'bob'");
			IMonitor monitor = Monitor(bsTier, false, 1);
			// A definition row with a NULL name for sample 7 makes the poll that fetches it fail
			// with a message. Sample 8 then arrives on its own in a later poll.
			TestDb.Execute(mDb.ResultsFile, "INSERT INTO KSampleIdDefTbl VALUES (7, NULL, 'no identifier')");
			Assert.True(monitor.StartMonitoring());

			mDb.AddSamples("bob", DateTime.Now, 7);
			Assert.Contains("Failed getting Monitor Data", (string)Next());
			mDb.AddSamples("bob", DateTime.Now, 8);

			Assert.Equal(MonitorAcqType.MONITOR_WAIT, Next());
			Assert.Equal(new[] { 8 }, Ids(bsTier));
		}

		[Fact]
		public void RealTimeModeGivesTheFirstDataThenAsksTheHostToGetTheNext()
		{
			BSTier bsTier = mDb.Connect("Monitor");
			IMonitor monitor = Monitor(bsTier, true, 1);
			Assert.True(monitor.StartMonitoring());

			mDb.AddSamples("ann", DateTime.Now, 7);
			Assert.Equal(MonitorAcqType.MONITOR_WAIT, Next());
			Assert.Equal(new[] { 7 }, Ids(bsTier));

			mDb.AddSamples("ann", DateTime.Now, 8);
			// In real-time mode only the first data is handed over. Later samples raise
			// MONITOR_REFRESH and arrive only when the host calls GetMonitorDataUI, which gives
			// sample 8 alone.
			Assert.Equal(MonitorAcqType.MONITOR_REFRESH, Next());
			Assert.True(monitor.GetMonitorDataUI());
			Assert.Equal(new[] { 8 }, Ids(bsTier));
		}

		[Fact]
		public void SamplesBelowTheRequestedCountWaitAsPending()
		{
			BSTier bsTier = mDb.Connect("Monitor");
			IMonitor monitor = Monitor(bsTier, false, 3);
			Assert.True(monitor.StartMonitoring());

			mDb.AddSamples("ann", DateTime.Now, 7);

			// With three samples requested, one new sample is only reported as a pending count of
			// 1; GetMonitorDataPending then hands it over anyway.
			Assert.Equal(1, Next());
			Assert.True(monitor.GetMonitorDataPending());
			Assert.Equal(MonitorAcqType.MONITOR_WAIT, Next());
			Assert.Equal(new[] { 7 }, Ids(bsTier));
		}

		[Fact]
		public void SamplesPilingUpWhileTheHostIsBusyAreReported()
		{
			BSTier bsTier = mDb.Connect("Monitor");
			IMonitor monitor = Monitor(bsTier, true, 1);
			Assert.True(monitor.StartMonitoring());
			mDb.AddSamples("ann", DateTime.Now, 7);
			Assert.Equal(MonitorAcqType.MONITOR_WAIT, Next());

			// Holds the handler on the next refresh, so samples 8 and 9, stored together, go over
			// the requested count of 1 while the host is busy.
			mRefreshHandled.Reset();
			mDb.AddSamples("ann", DateTime.Now, 8, 9);

			Assert.Equal(MonitorAcqType.MONITOR_REFRESH, Next());
			Assert.StartsWith("Requested sample count of 1 has been exceeded", (string)Next());
		}

		[Fact]
		public void StartingOnAMissingDatabaseFailsWithAMessage()
		{
			BSTier bsTier = new AddInManager().GetBSTier(new BSTierInfo("Monitor"));
			bsTier.Connect(new DBConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mDb.Dir + "\\Nothing\\SavDB_Results.mdb"));
			// Done by hand as TestDb.Connect does it, but on a folder that does not exist.
			bsTier.OpenQuery(null);
			IMonitor monitor = Monitor(bsTier, false, 1);

			// The failure comes both as the false result and as a message event naming the missing
			// path.
			Assert.False(monitor.StartMonitoring());
			string message = (string)Next();
			Assert.Contains("Database Test Connection failure", message);
			Assert.Contains("Nothing/SavDB_Results.mdb", message);
		}

		[Fact]
		public void ACancelledMonitorQueryKeepsItsFilters()
		{
			BSTier bsTier = mDb.Connect("Monitor");
			((MonitorBrowserParam)bsTier.BaseISetupParams).FilterList.Add("User", "= 'bob'");
			IMonitor monitor = Monitor(bsTier, false, 1);
			MonitorBrowserDlg shown = null;
			DialogDriver<MonitorBrowserDlg> driver = new DialogDriver<MonitorBrowserDlg>(dialog =>
			{
				shown = dialog;
				DataGridView filters = DialogDriver<MonitorBrowserDlg>.Find<DataGridView>(dialog, "Filters");
				filters.Rows[0].Cells[1].Value = "= 'ann'";
				DialogDriver<MonitorBrowserDlg>.Find<Button>(dialog, "Cancel").PerformClick();
			});

			Assert.False(monitor.SetupMonitorQuery());
			driver.Check();
			// The edit to ann made in the grid is dropped with Cancel, so the query keeps bob.
			Assert.Equal("([User] = 'bob')", ((MonitorBrowserParam)bsTier.BaseISetupParams).FilterList.BuildDataViewFilters());
			Assert.True(shown.IsDisposed);
		}
	}
}
