// Stand-in for the host framework's monitor session types (Sherpa.SherpaBSTier): the calls a host makes on a
// monitoring BSTier, the events it gets back, and the column filters of a monitor query.
using System;
using System.Collections;
using System.Data;
using System.Text;

namespace Sherpa.SherpaBSTier
{
	/// <summary>
	/// How the host takes new monitor data: at once (wait), or by asking for it (refresh, real-time mode)
	/// </summary>
	public enum MonitorAcqType
	{
		MONITOR_WAIT,
		MONITOR_REFRESH
	}

	/// <summary>
	/// New monitor data: in the BSTier's data set, or to be asked for with GetMonitorDataUI when DataRequest
	/// </summary>
	public class MonitorDataEventArg : EventArgs
	{
		public MonitorAcqType AcqType { get; private set; }
		public bool DataRequest { get; private set; }

		public void Init(MonitorAcqType acqType, bool dataRequest)
		{
			AcqType = acqType;
			DataRequest = dataRequest;
		}
	}

	/// <summary>
	/// A monitor message: text, a sample status, or an error
	/// </summary>
	public class MonitorMsgEventArg : EventArgs
	{
		public MonitorMsgEventArg(string message) : this(message, false)
		{
		}

		public MonitorMsgEventArg(string message, bool isSampleStatus)
		{
			Message = message;
			IsSampleStatus = isSampleStatus;
		}

		public MonitorMsgEventArg(Exception exception) : this(exception.Message)
		{
			Exception = exception;
		}

		public string Message { get; private set; }
		public bool IsSampleStatus { get; private set; }
		public Exception Exception { get; private set; }
	}

	/// <summary>
	/// The number of new samples waiting
	/// </summary>
	public class MonitorStatEventArg : EventArgs
	{
		public MonitorStatEventArg(int count)
		{
			Count = count;
		}

		public int Count { get; private set; }
	}

	public delegate void MonNewDataHandler(MonitorDataEventArg e);
	public delegate void MonMessageHandler(MonitorMsgEventArg e);
	public delegate void MonPendingCntHandler(MonitorStatEventArg e);

	/// <summary>
	/// What a host calls on a monitoring BSTier (its GetDepSessionObject)
	/// </summary>
	public interface IMonitor
	{
		bool SetNewDataDelegate(MonNewDataHandler newdata);
		bool SetMessageDelegate(MonMessageHandler messageHandle);
		bool SetPendingCntDelegate(MonPendingCntHandler cntHandler);
		void SetupMonitor(bool isMonRT, int interval, int sampleCnt);
		bool SetupMonitorQuery();
		bool StartMonitoring();
		bool StopMonitoring();
		bool MonitorStatus();
		bool GetMonitorDataUI();
		bool GetMonitorDataPending();
		void MonitorDispose();
	}

	/// <summary>
	/// What the monitor browser dialog hands back to its BSTier
	/// </summary>
	public interface IMonitorBrowser
	{
		void MonitorBrowser(DataSet ds);
		void MonitorSaveBrParams(DataSet ds);
	}

	/// <summary>
	/// Column filters of a monitor query: each a column and a condition on it (such as "LIKE 'QC%'" or "= 'ann'"),
	/// all of them to hold
	/// </summary>
	[Serializable()]
	public class ColFilterList
	{
		private ArrayList mColNames = new ArrayList();
		private ArrayList mConditions = new ArrayList();

		public int Count { get { return mColNames.Count; } }

		public void Add(string colName, string condition)
		{
			mColNames.Add(colName);
			mConditions.Add(condition);
		}

		public void Clear()
		{
			mColNames.Clear();
			mConditions.Clear();
		}

		public string GetCondition(int index)
		{
			return (string)mConditions[index];
		}

		/// <summary>
		/// The filtered columns, or null when there are no filters
		/// </summary>
		public string[] FilterColNames()
		{
			return Count == 0 ? null : (string[])mColNames.ToArray(typeof(string));
		}

		/// <summary>
		/// The filters as a DataView RowFilter
		/// </summary>
		public string BuildDataViewFilters()
		{
			StringBuilder filter = new StringBuilder();
			for (int i = 0; i < Count; i++)
			{
				if (i > 0)
				{
					filter.Append(" AND ");
				}
				filter.AppendFormat("([{0}] {1})", mColNames[i], mConditions[i]);
			}
			return filter.ToString();
		}
	}
}
