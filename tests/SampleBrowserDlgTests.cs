/*
 * Fills in SampleBrowserDlg through RunSetup as a user would. The test then checks that the
 * primary acquisition holds only the rows selected in the grid and the elements left checked.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using BelveVel.Data;
using Sherpa.SherpaBSTier;

namespace BelveVel.Data.Tests
{
	public class SampleBrowserDlgTests : IDisposable
	{
		private TestDb mDb = new TestDb();

		public void Dispose()
		{
			mDb.Dispose();
		}

		[Fact]
		public void TheSessionLoadsTheSamplesAndElementsChosenInTheDialog()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			DialogDriver<SampleBrowserDlg> driver = new DialogDriver<SampleBrowserDlg>(dialog =>
			{
				DialogDriver<SampleBrowserDlg>.Find<DateTimePicker>(dialog, "StartDate").Value = new DateTime(2026, 3, 1);
				DialogDriver<SampleBrowserDlg>.Find<DateTimePicker>(dialog, "EndDate").Value = new DateTime(2026, 3, 3);
				DialogDriver<SampleBrowserDlg>.Find<TextBox>(dialog, "Methods").Text = "Metals";
				DialogDriver<SampleBrowserDlg>.Find<CheckBox>(dialog, "CalStandards").Checked = true;
				DialogDriver<SampleBrowserDlg>.Find<Button>(dialog, "Browse").PerformClick();

				DataGridView grid = DialogDriver<SampleBrowserDlg>.Find<DataGridView>(dialog, "Samples");
				// The four rows are Metals samples 1, 2 and 3 from the window and standard 101;
				// sample 5 has no results.
				Assert.Equal(4, grid.Rows.Count);
				foreach (DataGridViewRow row in grid.Rows)
				{
					// Every row is set, so rows not in the list end up unselected.
					row.Selected = new[] { 1, 3, 101 }.Contains((int)((DataRowView)row.DataBoundItem)["SplID"]);
				}
				CheckedListBox elements = DialogDriver<SampleBrowserDlg>.Find<CheckedListBox>(dialog, "ElementList");
				elements.SetItemChecked(elements.Items.IndexOf("Zn"), false);
				DialogDriver<SampleBrowserDlg>.Find<Button>(dialog, "OK").PerformClick();
			});

			// RunSetup returns only once the dialog has closed, so the driver is made first.
			bool accepted = bsTier.RunSetup();
			driver.Check();
			Assert.True(accepted);

			DataSet data = bsTier.Acquire(AcquisitionType.Primary);
			Assert.Equal(new object[] { 101, true, 1, false, 3, false },
				data.Tables["Samples"].Rows.Cast<DataRow>().SelectMany(r => new[] { r["SplID"], r["StdSample"] }));
			// Zn was unchecked in the dialog, while Cu stays, here for sample 3.
			Assert.DoesNotContain(data.Tables["ElementLines"].Rows.Cast<DataRow>(), r => ((string)r["Element"]).StartsWith("Zn"));
			Assert.Contains(data.Tables["ElementLines"].Rows.Cast<DataRow>(), r => (int)r["SplID"] == 3 && (string)r["Element"] == "Cu");
		}
	}
}
