/*
 * Drives the add-in the way a host does. AddInManager hands out a BSTier by data type name, and
 * TestDb connects it to a fresh set of files. The tests then check connection testing and the
 * Samples and ElementLines tables that GetBrowserData builds from the query's criteria.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Xunit;

using BelveVel.Data;
using Sherpa.SherpaBSTier;
using Topos.DatabaseTypes;
using Topos.ToposExceptions;
using Topos.TPDBConnection;

namespace BelveVel.Data.Tests
{
	/// <summary>
	/// The add-in as the host loads it, connects it and browses with it
	/// </summary>
	public class AddInTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own temporary folder of
		/// files, which Dispose deletes again.
		/// </summary>
		private TestDb mDb = new TestDb();

		public void Dispose()
		{
			mDb.Dispose();
		}

		[Fact]
		public void ManagerGivesTheBSTierOfEachDataType()
		{
			AddInManager manager = new AddInManager();

			// The order of the list is checked too, and a name that is not a data type gives null
			// rather than an exception.
			Assert.Equal(new ArrayList { "SAV Database", "Monitor" }, manager.GetDataTypeList());
			Assert.IsType<BSTCirosDB>(manager.GetBSTier(new BSTierInfo("SAV Database")));
			Assert.IsType<BSTMonitor>(manager.GetBSTier(new BSTierInfo("Monitor")));
			Assert.Null(manager.GetBSTier(new BSTierInfo("Other")));
		}

		[Fact]
		public void TestConnectionPassesOnTheDatabaseAndFailsOnAMissingFile()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			bsTier.TestConnection();
			Assert.Equal(new[] { ProviderType.ADAPTER }, bsTier.GetProviderList());

			// The Nothing folder is never created, yet Connect accepts the path. The failure only
			// shows once TestConnection runs, and its message gives the path with forward slashes.
			BSTier missing = new AddInManager().GetBSTier(new BSTierInfo("SAV Database"));
			missing.Connect(new DBConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mDb.Dir + "\\Nothing\\SavDB_Results.mdb"));
			BSTierException e = Assert.Throws<BSTierException>(() => missing.TestConnection());
			Assert.Contains(mDb.Dir + "/Nothing/SavDB_Results.mdb", e.Message);
		}

		/// <summary>
		/// Reads SplID from each row in table order, so assertions on the result check the order as
		/// well.
		/// </summary>
		private static int[] Ids(DataTable samples)
		{
			return samples.Rows.Cast<DataRow>().Select(r => (int)r["SplID"]).ToArray();
		}

		/// <summary>
		/// Changes the tier's own query object in place and returns it. The window of 1 to 3 March
		/// 2026 holds samples 1 to 5 but not sample 6, which was stored a month earlier.
		/// </summary>
		private SampleBrowserParam Query(BSTier bsTier)
		{
			SampleBrowserParam query = (SampleBrowserParam)bsTier.BaseISetupParams;
			query.StartDate = new DateTime(2026, 3, 1);
			query.EndDate = new DateTime(2026, 3, 3);
			return query;
		}

		/// <summary>
		/// An empty string splits to no items, so that list adds no criterion. With no criteria at
		/// all, samples 1 to 4 come back, and sample 5 only when samples without results are asked
		/// for.
		/// </summary>
		[Theory]
		[InlineData("", "", "", "All", false, new[] { 1, 2, 3, 4 })]
		[InlineData("Trace", "", "", "All", false, new[] { 4 })]
		[InlineData("", "bob", "", "All", false, new[] { 3, 4 })]
		[InlineData("", "", "control,binary", "All", false, new[] { 2, 3, 4 })]
		[InlineData("", "", "control", "Normal Controls", false, new[] { 3 })]
		[InlineData("", "", "control", "Special Controls", false, new[] { 2 })]
		[InlineData("", "", "control", "CCV", false, new[] { 2 })]
		[InlineData("Metals", "ann", "", "All", true, new[] { 1, 2, 5 })]
		public void BrowseSelectsSamplesByTheCriteria(string methods, string users, string types, string control,
			bool noResults, int[] expected)
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			SampleBrowserParam query = Query(bsTier);
			query.MethodList.AddRange(methods.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
			query.UserList.AddRange(users.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
			foreach (string type in types.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				query.SampleTypeIdList.Add(query.GetSampleTypeId(type));
			}
			query.ControlTypeSelect = control;
			query.GetNoResultsSamples = noResults;

			Assert.Equal(expected, Ids(bsTier.GetBrowserData().Tables["Samples"]));
		}

		[Fact]
		public void BrowseResolvesDefinitionsListsElementsAndAddsStandards()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			SampleBrowserParam query = Query(bsTier);
			// CalStandards adds standard 101 from the standards file after the samples. Its
			// Customer_Name of Lab, like the other names, comes from the Customer Name rows;
			// samples 2 and 3 have none, hence DBNull.
			query.CalStandards = true;
			query.SampleTypeIdList.AddRange(new[] { 0, 1, 4, 8 });

			DataSet data = bsTier.GetBrowserData();

			DataTable samples = data.Tables["Samples"];
			Assert.Equal(new[] { 1, 2, 3, 4, 101 }, Ids(samples));
			Assert.Equal(new object[] { "Acme", DBNull.Value, DBNull.Value, "Beta", "Lab" },
				samples.Rows.Cast<DataRow>().Select(r => r["Customer_Name"]).ToArray());
			Assert.Equal(new object[] { false, false, false, false, true },
				samples.Rows.Cast<DataRow>().Select(r => r["StdSample"]).ToArray());
			Assert.Equal("unknown", samples.Rows[0]["SampleType"]);
			Assert.Equal(new[] { "Cu", "Pb", "Zn" },
				data.Tables["ElementLines"].Rows.Cast<DataRow>().Select(r => (string)r["Element"]).OrderBy(e => e));
		}
	}
}
