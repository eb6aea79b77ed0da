// Stand-in for the host framework's query and data tier interfaces (Sherpa.BSTierInterface,
// Sherpa.DataTierInterface): the saved query, the setup dialog and the data access calls of an add-in.
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;

using Sherpa.BSTierInterface;

namespace Sherpa.BSTierInterface
{
	/// <summary>
	/// A query the host saves and reads back
	/// </summary>
	public interface ISetupParams
	{
		void Save(Stream stream);
	}

	/// <summary>
	/// An add-in's query setup dialog
	/// </summary>
	public interface IBSTierSetup
	{
		DialogResult ShowDialog();
	}
}

namespace Sherpa.DataTierInterface
{
	/// <summary>
	/// Reads one table of browser or session data
	/// </summary>
	public interface IGetData
	{
		void GetBrowserData(DataSet dataSet, ISetupParams brParam);
		void GetSessionData(DataSet dataSet, ISetupParams brParam);
		bool RestrictConnectionErrorMsg { get; set; }
	}

	/// <summary>
	/// The browser query: a date range, the chosen sample IDs and the refresh mode
	/// </summary>
	[Serializable()]
	public abstract class BrowserParam : ISetupParams, ISerializable
	{
		private DateTime mStartDate;
		private DateTime mEndDate;
		private ArrayList mSampleIDs;
		private bool mIsRefreshNewSamplesState;

		protected BrowserParam()
		{
			mStartDate = DateTime.Today;
			mEndDate = DateTime.Today.AddDays(1);
			mSampleIDs = new ArrayList();
		}

		protected BrowserParam(SerializationInfo info, StreamingContext ctxt)
		{
			mStartDate = info.GetDateTime("StartDate");
			mEndDate = info.GetDateTime("EndDate");
			mSampleIDs = (ArrayList)info.GetValue("SampleIDs", typeof(ArrayList));
			mIsRefreshNewSamplesState = info.GetBoolean("IsRefreshNewSamplesState");
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("StartDate", mStartDate);
			info.AddValue("EndDate", mEndDate);
			info.AddValue("SampleIDs", mSampleIDs);
			info.AddValue("IsRefreshNewSamplesState", mIsRefreshNewSamplesState);
		}

		public DateTime StartDate { get { return mStartDate; } set { mStartDate = value; } }
		public DateTime EndDate { get { return mEndDate; } set { mEndDate = value; } }
		public ArrayList SampleIDs { get { return mSampleIDs; } set { mSampleIDs = value; } }
		public bool IsRefreshNewSamplesState { get { return mIsRefreshNewSamplesState; } set { mIsRefreshNewSamplesState = value; } }

		public abstract void Save(Stream stream);
	}
}
