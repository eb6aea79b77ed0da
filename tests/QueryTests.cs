/*
 * Checks that queries survive being saved and read back through OpenQuery, including an older
 * saved layout built by Version5Query. Also checks that Refresh, after a primary acquisition,
 * returns the samples chosen by the query's date window or by its new-samples mode.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

using BelveVel.Data;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;
using Topos.Utils;

namespace BelveVel.Data.Tests
{
	/// <summary>
	/// Queries saved and read back, and the refresh of a session's data
	/// </summary>
	public class QueryTests : IDisposable
	{
		private TestDb mDb = new TestDb();

		public void Dispose()
		{
			mDb.Dispose();
		}

		private static int[] Ids(DataSet data)
		{
			return data.Tables["Samples"].Rows.Cast<DataRow>().Select(r => (int)r["SplID"]).ToArray();
		}

		/// <summary>
		/// SampleBrowserParam has its own Save, and other queries are written with BinaryFormatter.
		/// The stream is rewound so that OpenQuery reads from its start.
		/// </summary>
		private static MemoryStream Saved(object query)
		{
			MemoryStream stream = new MemoryStream();
			if (query is SampleBrowserParam)
			{
				((SampleBrowserParam)query).Save(stream);
			}
			else
			{
				new BinaryFormatter().Serialize(stream, query);
			}
			stream.Position = 0;
			return stream;
		}

		[Fact]
		public void RefreshTakesTheSamplesOfTheDateWindow()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			SampleBrowserParam query = (SampleBrowserParam)bsTier.BaseISetupParams;
			query.SampleIDs = TestDb.List(1);
			// A relative window of one day, saved to a file that RefreshSetupParams reads back
			// after the primary acquisition.
			query.RefDateTimeParams.SelectType = DateTimeParams.DateSelectType.Days;
			query.RefDateTimeParams.Days = 1;
			string file = Path.Combine(mDb.Dir, "query");
			File.WriteAllBytes(file, Saved(query).ToArray());
			bsTier.Acquire(AcquisitionType.Primary);

			mDb.AddSamples("ann", DateTime.Now.AddMinutes(-5), 7);

			Assert.True(bsTier.RefreshSetupParams(file));
			// Sample 7, stored five minutes ago, is the only one inside the one-day window.
			Assert.Equal(new[] { 7 }, Ids(bsTier.Refresh()));
		}

		[Fact]
		public void RefreshTakesTheNewSamplesOfTheQuery()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			SampleBrowserParam query = (SampleBrowserParam)bsTier.BaseISetupParams;
			query.SampleIDs = TestDb.List(1);
			query.UserList.Add("ann");
			query.SampleTypeIdList.AddRange(new[] { 0, 4 });
			// In this mode Refresh gives only the samples stored since its last data, and null
			// when there are none.
			query.IsRefreshNewSamplesState = true;
			bsTier.Acquire(AcquisitionType.Primary);
			// Nothing is newer than the primary acquisition yet.
			Assert.Null(bsTier.Refresh());

			mDb.AddSamples("ann", DateTime.Now, 7);
			mDb.AddSamples("bob", DateTime.Now, 8);

			// Bob's sample 8 is kept out by the user list, and a second Refresh has nothing new.
			Assert.Equal(new[] { 7 }, Ids(bsTier.Refresh()));
			Assert.Null(bsTier.Refresh());
		}

		[Fact]
		public void RefreshOfACalibrationStandardsQueryKeepsTheStandards()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			SampleBrowserParam query = (SampleBrowserParam)bsTier.BaseISetupParams;
			query.CalStandards = true;
			// The marker entries split the list: the standard ids follow MarkerStdSampleIDs and
			// the sample ids follow MarkerSampleIDs.
			query.SampleIDs = TestDb.List(query.MarkerStdSampleIDs, 101, query.MarkerSampleIDs, 1);
			query.StartDate = new DateTime(2026, 3, 1);
			query.EndDate = new DateTime(2026, 3, 2);
			bsTier.Acquire(AcquisitionType.Primary);

			mDb.AddSamples("ann", new DateTime(2026, 3, 1, 12, 0, 0), 7);
			DataSet data = bsTier.Refresh();
			// The window ends at midnight on 2 March, so samples 3 and 4 stay out. Sample 7,
			// stored at noon on 1 March, joins 1 and 2 after the standard.
			Assert.Equal(new object[] { 101, true, 1, false, 2, false, 7, false },
				data.Tables["Samples"].Rows.Cast<DataRow>().SelectMany(r => new[] { r["SplID"], r["StdSample"] }));

			query.IsRefreshNewSamplesState = true;
			Assert.Null(bsTier.Refresh());
			mDb.AddSamples("ann", DateTime.Now, 8);
			Assert.Equal(new[] { 8 }, Ids(bsTier.Refresh()));
		}

		[Fact]
		public void QueriesAreSavedAndReadBack()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			SampleBrowserParam query = (SampleBrowserParam)bsTier.BaseISetupParams;
			query.MethodList.Add("Metals");
			query.UserList.Add("ann");
			query.SampleTypeIdList.Add(4);
			query.ControlTypeSelect = "CCV";
			query.CalStandards = true;
			query.GetNoResultsSamples = true;
			query.NumSigFigs = 3;
			query.ElemLineDisp = SampleBrowserParam.ElementDisplayType.Both;
			query.SampleIDs = TestDb.List(1, 2);
			query.IsRefreshNewSamplesState = true;
			query.StartDate = new DateTime(2026, 3, 1);
			query.RefDateTimeParams.SelectType = DateTimeParams.DateSelectType.Weeks;
			query.RefDateTimeParams.Weeks = 2;
			query.DelElementList.Add("Zn");

			// OpenQuery replaces BaseISetupParams with the object it read, which is why read is
			// fetched again.
			bsTier.OpenQuery(Saved(query));

			SampleBrowserParam read = (SampleBrowserParam)bsTier.BaseISetupParams;
			Assert.NotSame(query, read);
			// ElemLineDisp Both comes back as GetLines true and GetLinesOnly false.
			Assert.Equal(new object[] { "Metals", "ann", 4, "CCV", true, true, 3, true, false, 1, 2, true },
				new object[] { read.MethodList[0], read.UserList[0], read.SampleTypeIdList[0], read.ControlTypeSelect,
					read.CalStandards, read.GetNoResultsSamples, read.NumSigFigs, read.GetLines, read.GetLinesOnly,
					read.SampleIDs[0], read.SampleIDs[1], read.IsRefreshNewSamplesState });
			Assert.Equal(new DateTime(2026, 3, 1), read.StartDate);
			Assert.Equal(DateTimeParams.DateSelectType.Weeks, read.RefDateTimeParams.SelectType);
			Assert.Equal(2, read.RefDateTimeParams.Weeks);
			// The deleted elements are not kept in the saved query.
			Assert.Empty(read.DelElementList);

			BSTier monitor = mDb.Connect("Monitor");
			MonitorBrowserParam monitorQuery = (MonitorBrowserParam)monitor.BaseISetupParams;
			monitorQuery.FilterList.Add("SampleName", "LIKE 'Water%'");
			monitor.OpenQuery(Saved(monitorQuery));
			Assert.Equal("([SampleName] LIKE 'Water%')", ((MonitorBrowserParam)monitor.BaseISetupParams).FilterList.BuildDataViewFilters());

			// Bytes that are not a saved query give a BSTierException.
			Assert.Throws<BSTierException>(() => bsTier.OpenQuery(new MemoryStream(new byte[] { 1, 2, 3 })));
		}

		/// <summary>
		/// A query as version 5 of SampleBrowserParam saved it: its date selection by name, days and weeks
		/// </summary>
		[Serializable]
		private class Version5Query : ISerializable
		{
			/// <summary>
			/// SetType makes BinaryFormatter record these values as a SampleBrowserParam. Reading
			/// them back therefore runs SampleBrowserParam's own deserialization on the version 5
			/// entries, with the date selection given by the name Days.
			/// </summary>
			public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
			{
				info.SetType(typeof(SampleBrowserParam));
				info.AddValue("StartDate", new DateTime(2026, 3, 1));
				info.AddValue("EndDate", new DateTime(2026, 3, 3));
				info.AddValue("SampleIDs", new ArrayList());
				info.AddValue("IsRefreshNewSamplesState", false);
				info.AddValue("SampleBrowserVersion", 5);
				info.AddValue("GetElements", true);
				info.AddValue("GetRepeats", true);
				info.AddValue("GetMethodData", true);
				info.AddValue("MethodNames", TestDb.List("Trace"));
				info.AddValue("UserNames", new ArrayList());
				info.AddValue("SampleTypeIds", new ArrayList());
				info.AddValue("DateSelectType", "Days");
				info.AddValue("DaysSelected", 3);
				info.AddValue("WeeksSelected", 0);
				info.AddValue("GetNoResultsSamples", false);
				info.AddValue("ApplySigFigs", true);
				info.AddValue("NumSigFigs", 4);
				info.AddValue("ElemLineDisplay", 0);
				info.AddValue("GetUnknowns", true);
				info.AddValue("GetCalStandards", false);
				info.AddValue("GetQCs", false);
				info.AddValue("ControlTypeSelect", "All");
			}
		}

		[Fact]
		public void AQueryOfAnEarlierVersionIsRead()
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			bsTier.OpenQuery(Saved(new Version5Query()));

			SampleBrowserParam read = (SampleBrowserParam)bsTier.BaseISetupParams;
			Assert.Equal(DateTimeParams.DateSelectType.Days, read.RefDateTimeParams.SelectType);
			Assert.Equal(3, read.RefDateTimeParams.Days);
			// The read query selects Trace from 1 to 3 March, a window that holds only sample 4.
			Assert.Equal(new[] { 4 }, Ids(bsTier.GetBrowserData()));
		}
	}
}
