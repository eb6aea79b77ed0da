using System;
using System.Windows.Forms;

using Sherpa.BSTierInterface;

namespace BelveVel.Data
{
	/// <summary>
	/// The query setup and sample browser dialog of the SAV Database data type
	/// </summary>
	public class SampleBrowserDlg : Form, IBSTierSetup
	{
		private BSTCirosDB mBSTier;
		private SampleBrowserParam mParam;

		public SampleBrowserDlg(BSTCirosDB bsTier, ISetupParams setupParams)
		{
			mBSTier = bsTier;
			mParam = (SampleBrowserParam)setupParams;
		}
	}
}
