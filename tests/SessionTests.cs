/*
 * Acquires session data for given samples and checks how each result becomes columns: conversion
 * to method units, detection and range flags, control checks, repeats, sample definitions and
 * methods. Acquire makes a fresh tier, lets the test edit its query, and returns the primary
 * acquisition.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

using BelveVel.Data;
using Sherpa.SherpaBSTier;

namespace BelveVel.Data.Tests
{
	/// <summary>
	/// The session data the host acquires for the chosen samples
	/// </summary>
	public class SessionTests : IDisposable
	{
		private TestDb mDb = new TestDb();

		public void Dispose()
		{
			mDb.Dispose();
		}

		/// <summary>
		/// Uses Single, so a second row for the same sample and element fails the test.
		/// </summary>
		private static DataRow Row(DataSet data, string table, int splID, string element)
		{
			return data.Tables[table].Rows.Cast<DataRow>().Single(r => (int)r["SplID"] == splID && (string)r["Element"] == element);
		}

		private DataSet Acquire(Action<SampleBrowserParam> setup)
		{
			BSTier bsTier = mDb.Connect("SAV Database");
			setup((SampleBrowserParam)bsTier.BaseISetupParams);
			return bsTier.Acquire(AcquisitionType.Primary);
		}

		[Fact]
		public void ElementRowsAreConvertedFlaggedAndChecked()
		{
			DataSet data = Acquire(q => q.SampleIDs = TestDb.List(1, 2, 3, 4));

			DataRow cu = Row(data, "ElementLines", 1, "Cu");
			// 2543210 base units, at ppm = 1E6, give 2.54321; the common and reported values show
			// it as 2.543.
			Assert.Equal(2.54321, (double)cu["MeanConc"], 10);
			Assert.Equal("ppm", cu["Unit"]);
			Assert.Equal(2.543, cu["CommonMeanConc"]);
			Assert.Equal("ppm", cu["CommonUnit"]);
			Assert.Equal("2.543", cu["MeanConcRpt"]);
			Assert.Equal(0.1, cu["DetectionLimit"]);
			// The detection limit of 0.1, doubled by the sample's dilution of 2.
			Assert.Equal(0.2, cu["DetLimCorrected"]);
			Assert.Equal(100.0, cu["ConcMax"]);
			Assert.Equal(0.05, cu["StdDev"]);
			// The standard deviation in percent of the mean: 0.05 / 2.54321 × 100 ≈ 1.966.
			Assert.Equal(1.966, cu["RSD"]);
			Assert.Equal(new object[] { 12000.0, 11000.0, 0.9 },
				new[] { cu["IntensityMean"], cu["IntensityMeanBGCorrected"], cu["IntensityMeanRelative"] });

			DataRow zn = Row(data, "ElementLines", 1, "Zn");
			Assert.Equal("ppb", zn["Unit"]);
			// 50 base units are 0.05 ppb, below the 1 ppb detection limit.
			Assert.Equal("<", zn["Flag"]);
			Assert.Equal("< 2.000", zn["MeanConcRpt"]);		// the detection limit times the dilution
			DataRow pb = Row(data, "ElementLines", 4, "Pb");
			// 500 ppb of Pb is above its 200 ppb maximum, and the report shows that maximum.
			Assert.Equal(">", pb["Flag"]);
			Assert.Equal("> 200.0", pb["MeanConcRpt"]);

			// CCV 1: absolute limits; QC Check: limits in percent of the concentration
			DataRow ccvCu = Row(data, "ElementLines", 2, "Cu");
			// 2.1 ppm is above the absolute upper limit of 2.05, so the check fails and the report
			// carries F. Zn, at 30 ppb, lies within 25 to 35 and passes.
			Assert.Equal(new object[] { "Fail", "F 2.100", 1.9, 2.05, 2.0, true },
				new[] { ccvCu["CheckResult"], ccvCu["MeanConcRpt"], ccvCu["LimitMin"], ccvCu["LimitMax"], ccvCu["ExpectedConc"], ccvCu["IsChecked"] });
			Assert.Equal("Pass", Row(data, "ElementLines", 2, "Zn")["CheckResult"]);
			DataRow qcCu = Row(data, "ElementLines", 3, "Cu");
			// Limits of 90 and 110 percent of the expected 2.0 give 1.8 and 2.2, which hold 2.1.
			// Zn, at 40 ppb, is outside 27 to 33 and fails.
			Assert.Equal(new object[] { "Pass", 1.8, 2.2, 1 },
				new[] { qcCu["CheckResult"], qcCu["LimitMin"], qcCu["LimitMax"], qcCu["ControlClass"] });
			Assert.Equal("Fail", Row(data, "ElementLines", 3, "Zn")["CheckResult"]);

			DataRow[] repeats = cu.GetChildRows("ElementRepeat");
			// Repeat measures 0 and 1 give RepNumber 1 and 2.
			Assert.Equal(new object[] { 1, 2 }, repeats.Select(r => r["RepNumber"]));
			Assert.Equal(new object[] { 2.4, 2.6 }, repeats.Select(r => r["Conc"]));

			DataRow sample = data.Tables["Samples"].Rows[0];
			// The Customer Name definition becomes the Customer_Name column, and the dilution
			// stays the string 2.
			Assert.Equal(new object[] { "Acme", "2", "unknown" }, new[] { sample["Customer_Name"], sample["<-TotalDilution->"], sample["SampleType"] });
			Assert.Equal(new[] { "Metals", "Trace" }, data.Tables["Method"].Rows.Cast<DataRow>().Select(r => (string)r["MethodName"]));
			Assert.False(data.Tables["Method"].Columns.Contains("SerializedMethod"));
			// Samples row 3 is sample 4, which the SamplesMethod relation links to its Trace
			// method.
			Assert.Equal("Trace", data.Tables["Samples"].Rows[3].GetChildRows("SamplesMethod").Single()["MethodName"]);
		}

		[Fact]
		public void SamplesNoLongerStoredGiveAnEmptySession()
		{
			// Sample 99 is not stored, so the tables come back empty rather than raising an error.
			DataSet data = Acquire(q => q.SampleIDs = TestDb.List(99));
			Assert.Equal(0, data.Tables["Samples"].Rows.Count);
			Assert.Equal(0, data.Tables["Method"].Rows.Count);
		}

		[Fact]
		public void ElementLinesModeGivesLinesAndLeavesOutDeletedElements()
		{
			DataSet data = Acquire(q =>
			{
				q.SampleIDs = TestDb.List(1);
				q.ElemLineDisp = SampleBrowserParam.ElementDisplayType.ElementLines;
				q.DelElementList.Add("Zn");
			});

			// Zn is deleted, so the single row is the Cu line, named from the method text and
			// filled from the L324-Cu results.
			DataRow cu = data.Tables["ElementLines"].Rows.Cast<DataRow>().Single();
			Assert.Equal("Cu 324.754", cu["Element"]);
			Assert.Equal(2.54321, (double)cu["MeanConc"], 10);
			Assert.Equal(12000.0, cu["IntensityMean"]);
			DataRow[] repeats = cu.GetChildRows("ElementRepeat");
			Assert.Equal(new object[] { "Cu 324.754", "Cu 324.754" }, repeats.Select(r => r["Element"]));
			// The repeat intensities come from identify types 0, 2 and 8 of each repeat measure.
			Assert.Equal(new object[] { 11900.0, 12100.0 }, repeats.Select(r => r["Intensity"]));
			Assert.Equal(new object[] { 10900.0, 11100.0 }, repeats.Select(r => r["IntensityBGCorrected"]));
			Assert.Equal(new object[] { 0.89, 0.91 }, repeats.Select(r => r["IntensityRelative"]));
			Assert.Equal(2, data.Tables["Repeats"].Rows.Count);
		}

		[Fact]
		public void AControlStandardInCountsWithoutALowerLimitIsChecked()
		{
			TestDb.Execute(Path.Combine(mDb.Dir, "SavDB_Methods.mdb"), @"
INSERT INTO MethodTbl VALUES ('Counts', 'ann', '', '2026-01-01 00:00:00', '2026-01-01 00:00:00',
 'KMethod KString 6 Counts KMethElement KString 2 Cu KString 3 cps KMethLine KString 10 Cu 324.754 KString 7 L324-Cu KMethEnd');
INSERT INTO MethCtrlStdConcentrationsTbl VALUES ('Counts', 'CCV 2', 'Cu', 'cps', 5000, NULL, 6000, 5);
INSERT INTO MethCtrlStdTbl VALUES ('Counts', 'CCV 2', 0);");
			TestDb.Execute(mDb.ResultsFile, @"
INSERT INTO KSampleResultTbl VALUES (7, 'CCV 2', '2026-03-01 12:00:00', 'Counts', 1, 'ann', 4);
INSERT INTO KMeasureResultTbl VALUES (70, 7, -1, 0, 0);
INSERT INTO KResultValueTbl VALUES (700, 70, 'Cu', 5000, 65, 2), (701, 70, 'Cu', 100, 257, 2),
 (702, 70, 'L324-Cu', 5000, 64, 1), (703, 70, 'L324-Cu', 5000, 65, 1), (704, 70, 'L324-Cu', 4900, 66, 1),
 (705, 70, 'L324-Cu', 1.0, 72, 1), (706, 70, 'L324-Cu', 50, 257, 1);");

			// no unit conversion for cps: the detection limit of the line and the limits stay as they are
			DataRow cu = Row(Acquire(q => q.SampleIDs = TestDb.List(7)), "ElementLines", 7, "Cu");
			// Only an upper limit of 6000 is set, and 5000 passes it. ConcMin is the line's
			// detection limit of 50, not the element's 100.
			Assert.Equal(new object[] { "Pass", 50.0, "cps" }, new[] { cu["CheckResult"], cu["ConcMin"], cu["Unit"] });
		}

		[Fact]
		public void MethodsAndStandardsAreFoundUnderAFolderNamedWithResults()
		{
			// The first folder is deleted before the new one is made. The new folder's name begins
			// with LabResults, so the word Results appears outside the Results subfolder too.
			mDb.Dispose();
			mDb = new TestDb("LabResults");
			DataSet data = Acquire(q =>
			{
				q.CalStandards = true;
				q.SampleIDs = TestDb.List(q.MarkerStdSampleIDs, 101, q.MarkerSampleIDs, 1);
			});

			// The standard comes first, then sample 1, and the Method table holds only Metals.
			Assert.Equal(new object[] { 101, 1 }, data.Tables["Samples"].Rows.Cast<DataRow>().Select(r => r["SplID"]));
			Assert.Equal("Metals", data.Tables["Method"].Rows.Cast<DataRow>().Single()["MethodName"]);
		}

		[Fact]
		public void CalibrationStandardsAreLoadedThroughTheMarkers()
		{
			DataSet data = Acquire(q =>
			{
				q.CalStandards = true;
				q.SampleIDs = TestDb.List(q.MarkerStdSampleIDs, 101, q.MarkerSampleIDs, 1);
			});

			Assert.Equal(new object[] { 101, true, 1, false },
				data.Tables["Samples"].Rows.Cast<DataRow>().SelectMany(r => new[] { r["SplID"], r["StdSample"] }));
			DataRow std = data.Tables["ElementLines"].Rows.Cast<DataRow>().Single(r => (bool)r["StdSample"]);
			// The standard has only line results, so its row is the Cu line, carrying the
			// intensities from the standards file.
			Assert.Equal(new object[] { 101, "Cu 324.754", 50000.0, 49000.0, 1.0 },
				new[] { std["SplID"], std["Element"], std["IntensityMean"], std["IntensityMeanBGCorrected"], std["IntensityMeanRelative"] });
			DataRow stdRepeat = std.GetChildRows("ElementRepeat").Single();
			Assert.Equal(new object[] { 50100.0, 49100.0, 1.01 },
				new[] { stdRepeat["Intensity"], stdRepeat["IntensityBGCorrected"], stdRepeat["IntensityRelative"] });
			Assert.Equal(2.54321, (double)Row(data, "ElementLines", 1, "Cu")["MeanConc"], 10);
		}
	}
}
