using System;
using System.Linq;
using System.Windows.Forms;

namespace BelveVel.Data.Tests
{
	/// <summary>
	/// Drives the next dialog of type T that shows, as its user would: the steps run on the dialog's thread, then
	/// the dialog is closed if the steps left it open. Check() raises what went wrong in the steps.
	/// </summary>
	public class DialogDriver<T> where T : Form
	{
		private Exception mFailure;

		public DialogDriver(Action<T> steps)
		{
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += (sender, e) =>
			{
				// Only a visible form counts. The timer ticks on the UI thread while the dialog's
				// modal loop runs, so the steps run there.
				T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
				if (dialog != null)
				{
					// Stopped before the steps, so a tick during them cannot drive the same dialog
					// again.
					timer.Dispose();
					try
					{
						steps(dialog);
					}
					catch (Exception ex)
					{
						mFailure = ex;
					}
					// Closing a dialog the steps left open keeps the modal call from waiting
					// forever after a failed step.
					if (dialog.Visible)
					{
						dialog.Close();
					}
				}
			};
			timer.Start();
		}

		public void Check()
		{
			if (mFailure != null)
			{
				throw new Exception("The dialog steps failed", mFailure);
			}
		}

		public static TControl Find<TControl>(Control dialog, string name) where TControl : Control
		{
			return (TControl)dialog.Controls.Find(name, true).Single();
		}
	}
}
