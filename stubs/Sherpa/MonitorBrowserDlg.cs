// Stand-in for the host framework's monitor browser dialog (Sherpa.SherpaBSTier): a plain WinForms dialog that
// shows the BSTier's browser data and lets the user edit the monitor's column filters.
using System;
using System.Data;
using System.Windows.Forms;

using Sherpa.BSTierInterface;
using Topos.ToposExceptions;

namespace Sherpa.SherpaBSTier
{
	public class MonitorBrowserDlg : Form
	{
		private BSTier mBSTier;
		private IMonitorBrowser mBrowser;
		private DataSet mBrowserData;
		private bool mChanged;

		private DataGridView mSamplesGrid;
		private DataGridView mFiltersGrid;
		private Label mMessage;

		public MonitorBrowserDlg(BSTier bsTier, ISetupParams setupParams, IMonitorBrowser browser)
		{
			mBSTier = bsTier;
			mBrowser = browser;

			Text = "Monitor Query";
			Width = 700;
			Height = 500;

			mSamplesGrid = new DataGridView();
			mSamplesGrid.Name = "Samples";
			mSamplesGrid.ReadOnly = true;
			mSamplesGrid.AllowUserToAddRows = false;
			mSamplesGrid.Dock = DockStyle.Fill;

			mFiltersGrid = new DataGridView();
			mFiltersGrid.Name = "Filters";
			mFiltersGrid.Columns.Add("Column", "Column");
			mFiltersGrid.Columns.Add("Condition", "Condition (such as LIKE 'QC%' or = 'ann')");
			mFiltersGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			mFiltersGrid.Dock = DockStyle.Bottom;
			mFiltersGrid.Height = 150;

			mMessage = new Label();
			mMessage.Dock = DockStyle.Top;

			Button ok = new Button();
			ok.Name = "OK";
			ok.Text = "OK";
			ok.Click += new EventHandler(OnOK);
			Button cancel = new Button();
			cancel.Name = "Cancel";
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 35;
			buttons.Controls.Add(ok);
			buttons.Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;

			Controls.Add(mSamplesGrid);
			Controls.Add(mMessage);
			Controls.Add(mFiltersGrid);
			Controls.Add(buttons);

			Load += new EventHandler(OnLoad);
		}

		/// <summary>
		/// The filters edited; read from and written back to this list
		/// </summary>
		public ColFilterList FilterList { get; set; }

		/// <summary>
		/// True when the user accepted the query
		/// </summary>
		public bool GetChangeStatus()
		{
			return mChanged;
		}

		private void OnLoad(object sender, EventArgs e)
		{
			string[] colNames = FilterList.FilterColNames();
			for (int i = 0; i < FilterList.Count; i++)
			{
				mFiltersGrid.Rows.Add(colNames[i], FilterList.GetCondition(i));
			}
			try
			{
				mBrowserData = mBSTier.GetBrowserData();
				mSamplesGrid.DataSource = mBrowserData.Tables["Samples"];
				mBrowser.MonitorBrowser(mBrowserData);
			}
			catch (BSTierException ex)
			{
				mMessage.Text = ex.Message;
			}
		}

		private void OnOK(object sender, EventArgs e)
		{
			FilterList.Clear();
			foreach (DataGridViewRow row in mFiltersGrid.Rows)
			{
				if (!row.IsNewRow && row.Cells[0].Value != null)
				{
					FilterList.Add(row.Cells[0].Value.ToString(), Convert.ToString(row.Cells[1].Value));
				}
			}
			mBrowser.MonitorSaveBrParams(mBrowserData);
			mChanged = true;
			DialogResult = DialogResult.OK;
		}
	}
}
