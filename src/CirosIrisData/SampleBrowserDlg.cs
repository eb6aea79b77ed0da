/*
 * Builds a query setup dialog over a SampleBrowserParam and edits that object in place. The
 * constructor lays out one criteria control per query setting, filled from the object's current
 * values. Browse and OK both call ApplyCriteria first, so the object holds what the controls show
 * before the tier is asked for browser data or the dialog closes. Browse fills the samples grid
 * and the element list. OK turns the selected grid rows and the unchecked elements into the
 * query's sample IDs and deleted elements, then sets the OK result.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Sherpa.BSTierInterface;
using Topos.ToposExceptions;
using Topos.Utils;

namespace BelveVel.Data
{
	/// <summary>
	/// The query setup and sample browser dialog of the SAV Database data type: the user sets the criteria,
	/// browses the samples they select, and chooses the samples and the elements the session loads.
	/// </summary>
	public class SampleBrowserDlg : Form, IBSTierSetup
	{
		#region Member Variables

		private BSTCirosDB mBSTier;
		/// <summary>
		/// The same object the caller passed in, not a copy. A Browse followed by Cancel still
		/// leaves the browsed criteria in it, because ApplyCriteria has already written them.
		/// </summary>
		private SampleBrowserParam mParam;

		private FlowLayoutPanel mCriteria;
		private ComboBox mDateSelect;
		private DateTimePicker mStartDate;
		private DateTimePicker mEndDate;
		private NumericUpDown mDays;
		private NumericUpDown mWeeks;
		private TextBox mMethods;
		private TextBox mUsers;
		private CheckedListBox mSampleTypes;
		private ComboBox mControlType;
		private CheckBox mNoResults;
		private CheckBox mCalStandards;
		private CheckBox mElements;
		private CheckBox mRepeats;
		private CheckBox mMethodData;
		private CheckBox mApplySigFigs;
		private NumericUpDown mNumSigFigs;
		private ComboBox mElemLineDisp;
		private CheckBox mRefreshNew;

		private DataGridView mSamplesGrid;
		private CheckedListBox mElementList;
		private Label mMessage;
		#endregion

		#region Constructor
		/// <summary>
		/// Shows the criteria of the query with their current values
		/// </summary>
		public SampleBrowserDlg(BSTCirosDB bsTier, ISetupParams setupParams)
		{
			mBSTier = bsTier;
			// A setup object of any other type makes this cast throw InvalidCastException.
			mParam = (SampleBrowserParam)setupParams;

			Text = "SAV Database Query";
			Width = 1000;
			Height = 700;

			mCriteria = new FlowLayoutPanel();
			mCriteria.Dock = DockStyle.Top;
			mCriteria.AutoSize = true;

			DateTimeParams dates = mParam.RefDateTimeParams;
			mDateSelect = Add("DateSelect", "Dates", Combo(Enum.GetValues(typeof(DateTimeParams.DateSelectType)), dates.SelectType));
			mStartDate = Add("StartDate", "From", new DateTimePicker());
			mStartDate.Value = dates.StartDate;
			mEndDate = Add("EndDate", "To", new DateTimePicker());
			mEndDate.Value = dates.EndDate;
			mDays = Add("Days", "Last days", Number(dates.Days));
			mWeeks = Add("Weeks", "Last weeks", Number(dates.Weeks));

			mMethods = Add("Methods", "Methods", new TextBox());
			mMethods.Text = string.Join(",", mParam.MethodList.ToArray());
			mUsers = Add("Users", "Users", new TextBox());
			mUsers.Text = string.Join(",", mParam.UserList.ToArray());
			mSampleTypes = Add("SampleTypes", "Sample types", new CheckedListBox());
			// Walks the ids 0, 1, 2, 4, 8 and so on, stopping at the first id with no sample type.
			// Zero is stepped to 1 by hand because doubling 0 would loop on 0 forever. Each type
			// starts checked when its id is in the query's list.
			for (int id = 0; mParam.GetSampleType(id) != null; id = id == 0 ? 1 : id * 2)
			{
				mSampleTypes.Items.Add(mParam.GetSampleType(id), mParam.SampleTypeIdList.Contains(id));
			}
			mControlType = Add("ControlType", "Controls", Combo(mParam.ControlTypeSelections, mParam.ControlTypeSelect));

			mNoResults = Add("NoResults", null, Check("Samples without results", mParam.GetNoResultsSamples));
			mCalStandards = Add("CalStandards", null, Check("Calibration standards", mParam.CalStandards));
			mElements = Add("Elements", null, Check("Elements", mParam.GetElements));
			mRepeats = Add("Repeats", null, Check("Repeats", mParam.GetRepeats));
			mRepeats.DataBindings.Add("Enabled", mElements, "Checked");
			mMethodData = Add("MethodData", null, Check("Methods data", mParam.GetMethodData));
			mApplySigFigs = Add("ApplySigFigs", null, Check("Significant figures", mParam.ApplySigFigs));
			// Number caps the value at 1000 with a minimum of 0, so a stored count outside that
			// range makes the Value setter throw.
			mNumSigFigs = Add("NumSigFigs", null, Number(mParam.NumSigFigs));
			mElemLineDisp = Add("ElemLineDisp", "Show", Combo(Enum.GetValues(typeof(SampleBrowserParam.ElementDisplayType)), mParam.ElemLineDisp));
			mRefreshNew = Add("RefreshNew", null, Check("Refresh with new samples", mParam.IsRefreshNewSamplesState));

			mSamplesGrid = new DataGridView();
			mSamplesGrid.Name = "Samples";
			mSamplesGrid.Dock = DockStyle.Fill;
			mSamplesGrid.ReadOnly = true;
			mSamplesGrid.AllowUserToAddRows = false;
			mSamplesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

			mElementList = new CheckedListBox();
			mElementList.Name = "ElementList";
			mElementList.Dock = DockStyle.Right;

			mMessage = new Label();
			mMessage.Dock = DockStyle.Top;

			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 35;
			Button browse = new Button();
			browse.Name = "Browse";
			browse.Text = "Browse";
			browse.Click += new EventHandler(OnBrowse);
			Button ok = new Button();
			ok.Name = "OK";
			ok.Text = "OK";
			ok.Click += new EventHandler(OnOK);
			Button cancel = new Button();
			cancel.Name = "Cancel";
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			buttons.Controls.AddRange(new Control[] { browse, ok, cancel });
			CancelButton = cancel;

			// Docking runs from the last added control to the first. Buttons take the bottom,
			// criteria the top, the message goes below the criteria, the element list takes the
			// right side, and the grid fills what is left.
			Controls.Add(mSamplesGrid);
			Controls.Add(mElementList);
			Controls.Add(mMessage);
			Controls.Add(mCriteria);
			Controls.Add(buttons);
		}
		#endregion

		#region Controls
		/// <summary>
		/// Adds a named criteria control, after its label when it has one
		/// </summary>
		private T Add<T>(string name, string label, T control) where T : Control
		{
			// A null label adds the control alone, as the check boxes do.
			if (label != null)
			{
				Label text = new Label();
				text.Text = label;
				text.AutoSize = true;
				mCriteria.Controls.Add(text);
			}
			control.Name = name;
			mCriteria.Controls.Add(control);
			return control;
		}

		private static ComboBox Combo(IEnumerable items, object selected)
		{
			ComboBox combo = new ComboBox();
			combo.DropDownStyle = ComboBoxStyle.DropDownList;
			combo.Items.AddRange(items.Cast<object>().ToArray());
			// With a DropDownList, a value that is not among the items leaves nothing selected.
			combo.SelectedItem = selected;
			return combo;
		}

		private static NumericUpDown Number(int value)
		{
			NumericUpDown number = new NumericUpDown();
			number.Maximum = 1000;
			number.Value = value;
			number.Width = 50;
			return number;
		}

		private static CheckBox Check(string text, bool value)
		{
			CheckBox check = new CheckBox();
			check.Text = text;
			check.AutoSize = true;
			check.Checked = value;
			return check;
		}
		#endregion

		#region Query
		/// <summary>
		/// Sets the query from the criteria controls
		/// </summary>
		private void ApplyCriteria()
		{
			DateTimeParams dates = mParam.RefDateTimeParams;
			dates.SelectType = (DateTimeParams.DateSelectType)mDateSelect.SelectedItem;
			dates.StartDate = mStartDate.Value;
			dates.EndDate = mEndDate.Value;
			dates.Days = (int)mDays.Value;
			dates.Weeks = (int)mWeeks.Value;
			// Called only after all five date fields have been set from the controls.
			mParam.InitStartEndDates();

			mParam.MethodList = Names(mMethods);
			mParam.UserList = Names(mUsers);
			// Rebuilt from scratch so unchecked types drop out. Each checked name is mapped back
			// to its id.
			mParam.SampleTypeIdList.Clear();
			foreach (string sampleType in mSampleTypes.CheckedItems)
			{
				mParam.SampleTypeIdList.Add(mParam.GetSampleTypeId(sampleType));
			}
			mParam.ControlTypeSelect = (string)mControlType.SelectedItem;

			mParam.GetNoResultsSamples = mNoResults.Checked;
			mParam.CalStandards = mCalStandards.Checked;
			mParam.GetElements = mElements.Checked;
			// A disabled check box keeps its Checked state, so Elements is tested again here.
			mParam.GetRepeats = mElements.Checked && mRepeats.Checked;
			mParam.GetMethodData = mMethodData.Checked;
			mParam.ApplySigFigs = mApplySigFigs.Checked;
			mParam.NumSigFigs = (int)mNumSigFigs.Value;
			mParam.ElemLineDisp = (SampleBrowserParam.ElementDisplayType)mElemLineDisp.SelectedItem;
			mParam.IsRefreshNewSamplesState = mRefreshNew.Checked;
		}

		/// <summary>
		/// The comma separated names of the text box
		/// </summary>
		private static ArrayList Names(TextBox names)
		{
			ArrayList list = new ArrayList();
			// For example, " Cu, ,Fe ," gives Cu and Fe. An empty box gives an empty list.
			foreach (string name in names.Text.Split(','))
			{
				if (name.Trim().Length > 0)
				{
					list.Add(name.Trim());
				}
			}
			return list;
		}

		/// <summary>
		/// Shows the samples and the elements the criteria select
		/// </summary>
		private void OnBrowse(object sender, EventArgs e)
		{
			ApplyCriteria();
			try
			{
				DataSet browserData = mBSTier.GetBrowserData();
				// The grid binds to the table itself, which is why OnOK can read each row's
				// DataBoundItem as a DataRowView.
				mSamplesGrid.DataSource = browserData.Tables["Samples"];
				mElementList.Items.Clear();
				foreach (DataRow row in browserData.Tables["ElementLines"].Rows)
				{
					// Elements already in the deleted list come back unchecked, so earlier
					// exclusions survive a new Browse.
					mElementList.Items.Add(row["Element"], !mParam.DelElementList.Contains(row["Element"]));
				}
				mMessage.Text = browserData.Tables["Samples"].Rows.Count + " samples";
			}
			catch (BSTierException ex)
			{
				// Tier errors are shown in the message label instead of being thrown, and the
				// dialog stays open.
				mMessage.Text = ex.Message;
			}
		}

		/// <summary>
		/// The selected samples, standards first behind their marker, and the unchecked elements go to the query
		/// </summary>
		private void OnOK(object sender, EventArgs e)
		{
			ApplyCriteria();

			ArrayList selected = new ArrayList();
			ArrayList samples = new ArrayList();
			// Only selected rows count. Before any Browse the grid is empty, so the query gets no
			// samples.
			foreach (DataGridViewRow row in mSamplesGrid.Rows)
			{
				if (row.Selected)
				{
					DataRow sample = ((DataRowView)row.DataBoundItem).Row;
					selected.Add(sample);
					samples.Add(sample["SplID"]);
				}
			}
			if (mParam.CalStandards)
			{
				// The helper receives the DataRows themselves, not only their IDs, together with
				// the query.
				mParam.SampleIDs = AddInUtils.BuildStdSampleIDList(selected, "SplID", mParam);
			}
			else
			{
				mParam.SampleIDs = samples;
			}

			// Rebuilt from the list's unchecked items. If no Browse has filled the list, no
			// element is deleted.
			mParam.DelElementList.Clear();
			for (int i = 0; i < mElementList.Items.Count; i++)
			{
				if (!mElementList.GetItemChecked(i))
				{
					mParam.DelElementList.Add(mElementList.Items[i]);
				}
			}
			// Setting the result closes the modal dialog. Cancel needs no handler because its
			// button carries DialogResult.Cancel.
			DialogResult = DialogResult.OK;
		}
		#endregion
	}
}
