// Stand-in for the host framework's business-services tier (Sherpa.SherpaBSTier): the base class an add-in's
// BSTier derives from, the add-in manager interface and the few public calls the host program makes on a
// BSTier. Plain and minimal: only the members the add-in and its host use.
using System.Collections;
using System.Data;
using System.IO;
using System.Windows.Forms;

using Sherpa.BSTierInterface;
using Topos.TPDataTier;
using Topos.TPDBConnection;
using Topos.DatabaseTypes;

namespace Sherpa.SherpaBSTier
{
	/// <summary>
	/// The kind of data acquisition the host asks for.
	/// </summary>
	public enum AcquisitionType
	{
		Init,
		Primary,
		GetMore
	}

	/// <summary>
	/// Names the data type whose BSTier the host asks an add-in for.
	/// </summary>
	public class BSTierInfo
	{
		public BSTierInfo(string dataTypeName)
		{
			DataTypeName = dataTypeName;
		}

		public string DataTypeName { get; private set; }
	}

	/// <summary>
	/// What the host asks of an add-in's manager.
	/// </summary>
	public interface IAddInMgr
	{
		ArrayList GetDataTypeList();
		BSTier GetBSTier(BSTierInfo bsTierInfo);
		byte[] GetWhat();
	}

	/// <summary>
	/// Business services tier: one per data type of an add-in, driven by the host.
	/// </summary>
	public abstract class BSTier
	{
		protected bool mDeleteEnabled;
		protected bool mRequeryEnable;
		protected bool mAppendEnable;
		protected bool mRefreshEnable;
		protected bool mIsMonitorMode;
		protected bool mIsMonitorRT;
		protected bool mIsMonitorStarted;

		protected AcquisitionType mAcquisitionType;
		protected DataSet mDataSet;

		/// <summary>
		/// The query of the session
		/// </summary>
		public ISetupParams BaseISetupParams { get; protected set; }

		/// <summary>
		/// Number of the data block the host appends next
		/// </summary>
		protected int AppendId { get; set; }

		protected abstract Provider ProviderRef { get; }

		#region Host calls
		/// <summary>
		/// Connects the BSTier: its provider, the provider's connection, then its data tiers.
		/// </summary>
		public void Connect(DBConnection dbCon)
		{
			EstablishProvider(dbCon);
			ProviderRef.SetConnection(dbCon);
			EstablishDataTiers();
		}

		/// <summary>
		/// Opens a new query, or the query saved in the stream when one is given.
		/// </summary>
		public void OpenQuery(Stream stream)
		{
			BaseISetupParams = stream == null ? EstablishSetupParams() : EstablishSetupParams(stream);
			EstablishDepSessionObjects();
		}

		/// <summary>
		/// Runs the BSTier's setup dialog; true when the user accepted it.
		/// </summary>
		public bool RunSetup()
		{
			IBSTierSetup setup = InvokeBSTierSetup();
			return setup != null && setup.ShowDialog() == DialogResult.OK;
		}

		/// <summary>
		/// Acquires the session data.
		/// </summary>
		public DataSet Acquire(AcquisitionType acquisitionType)
		{
			mAcquisitionType = acquisitionType;
			mDataSet = GetData();
			return mDataSet;
		}

		/// <summary>
		/// Refreshes the session data; null when there is nothing new.
		/// </summary>
		public DataSet Refresh()
		{
			DataSet dataSet = GetRefreshData();
			if (dataSet != null)
			{
				mDataSet = dataSet;
			}
			return dataSet;
		}

		public DataSet DataSet { get { return mDataSet; } }
		#endregion

		#region Append mode
		/// <summary>
		/// The host shows that data is being appended to the session (nothing to show here)
		/// </summary>
		protected void AppendState()
		{
		}

		/// <summary>
		/// The next acquisition adds to the session's data
		/// </summary>
		protected void AppendSetup()
		{
			mAcquisitionType = AcquisitionType.GetMore;
		}

		/// <summary>
		/// The host's default place for appended data (nothing to place here)
		/// </summary>
		protected void AppendDefault()
		{
		}
		#endregion

		#region Relations
		/// <summary>
		/// Relates two tables of the data set on several columns, without constraints
		/// </summary>
		protected void AddRelation(DataSet dataSet, string parentTable, string[] parentCols,
			string childTable, string[] childCols, string relationName)
		{
			AddRelation(dataSet, parentTable, parentCols, childTable, childCols, relationName, false);
		}

		/// <summary>
		/// Relates two tables of the data set on one column
		/// </summary>
		protected void AddRelation(DataSet dataSet, string parentTable, string parentCol,
			string childTable, string childCol, string relationName, bool createConstraints)
		{
			AddRelation(dataSet, parentTable, new string[] { parentCol }, childTable, new string[] { childCol },
				relationName, createConstraints);
		}

		private void AddRelation(DataSet dataSet, string parentTable, string[] parentCols,
			string childTable, string[] childCols, string relationName, bool createConstraints)
		{
			DataColumn[] parents = new DataColumn[parentCols.Length];
			DataColumn[] children = new DataColumn[childCols.Length];
			for (int i = 0; i < parentCols.Length; i++)
			{
				parents[i] = dataSet.Tables[parentTable].Columns[parentCols[i]];
				children[i] = dataSet.Tables[childTable].Columns[childCols[i]];
			}
			dataSet.Relations.Add(new DataRelation(relationName, parents, children, createConstraints));
		}
		#endregion

		#region Overridden by the add-in
		protected abstract void EstablishDataTiers();
		protected abstract IBSTierSetup InvokeBSTierSetup();
		protected abstract ISetupParams EstablishSetupParams();
		protected abstract ISetupParams EstablishSetupParams(Stream stream);
		protected abstract void EstablishDepSessionObjects();
		protected abstract DataSet GetData();

		public abstract void EstablishProvider(DBConnection dbCon);
		public abstract ProviderType[] GetProviderList();
		public abstract void TestConnection();

		public abstract DataSet GetBrowserData();
		protected abstract DataSet GetRefreshData();

		/// <summary>
		/// Reads the query saved under the template name
		/// </summary>
		public virtual bool RefreshSetupParams(string templateName)
		{
			using (Stream stream = File.OpenRead(templateName))
			{
				BaseISetupParams = EstablishSetupParams(stream);
			}
			return true;
		}

		public virtual object GetDepSessionObject()
		{
			return null;
		}

		public virtual void AddMonitorMessage(string msg)
		{
		}

		public virtual void AddMonitorSampleStatus(string msg)
		{
		}
		#endregion
	}
}
