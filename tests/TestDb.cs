using System;
using System.Collections;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

using BelveVel.Data;
using Sherpa.SherpaBSTier;
using Topos.TPDBConnection;

namespace BelveVel.Data.Tests
{
	/// <summary>
	/// The three SAV files of a test, made from the stubs/ schema and the rows below, in a folder of their own:
	/// &lt;dir&gt;/Results/SavDB_Results.mdb, &lt;dir&gt;/SavDB_StandardResults.mdb, &lt;dir&gt;/SavDB_Methods.mdb
	/// </summary>
	public class TestDb : IDisposable
	{
		/// <summary>
		/// Method text as stored: each KString n is followed by a string of n characters.
		/// </summary>
		public const string MetalsMethod = "KMethod KString 6 Metals " +
			"KMethElement KString 2 Cu KString 3 ppm KMethLine KString 10 Cu 324.754 KString 7 L324-Cu " +
			"KMethElement KString 2 Zn KString 3 ppb KMethLine KString 10 Zn 213.857 KString 7 L213-Zn KMethEnd";
		public const string TraceMethod = "KMethod KString 5 Trace " +
			"KMethElement KString 2 Pb KString 3 ppb KMethLine KString 10 Pb 220.353 KString 7 L220-Pb KMethEnd";

		// Samples 1-4 on 1 and 2 March 2026, 5 without results, 6 a month older. Mean measures s*10 (MeasureID -1),
		// repeats s*10+1 and s*10+2. Identify types: 65 concentration, 257 detection limit, 513 maximum, 129 SD,
		// 64 intensity, 66 background corrected, 72 relative; repeats 0, 2, 8. Concentrations in base units
		// (ppm = 1E6).
		const string Results = @"
INSERT INTO KSampleResultTbl VALUES
 (1, 'Water A', '2026-03-01 10:00:00', 'Metals', 1, 'ann', 0),
 (2, 'CCV 1', '2026-03-01 11:00:00', 'Metals', 1, 'ann', 4),
 (3, 'QC Check', '2026-03-02 09:00:00', 'Metals', 1, 'bob', 4),
 (4, 'Water B', '2026-03-02 10:00:00', 'Trace', 1, 'bob', 8),
 (5, 'Empty', '2026-03-02 12:00:00', 'Metals', 1, 'ann', 0),
 (6, 'Old', '2026-02-01 10:00:00', 'Metals', 1, 'ann', 0);
INSERT INTO KMeasureResultTbl VALUES
 (10, 1, -1, 0, 0), (11, 1, 0, 0, 0), (12, 1, 1, 0, 0),
 (20, 2, -1, 0, 0), (21, 2, 0, 0, 0),
 (30, 3, -1, 0, 0), (31, 3, 0, 0, 0),
 (40, 4, -1, 0, 0), (41, 4, 0, 0, 0),
 (60, 6, -1, 0, 0), (61, 6, 0, 0, 0);
INSERT INTO KResultValueTbl VALUES
 (100, 10, 'Cu', 2543210, 65, 2), (101, 10, 'Zn', 50, 65, 2),
 (102, 10, 'Cu', 100000, 257, 2), (103, 10, 'Cu', 100000000, 513, 2), (104, 10, 'Cu', 50000, 129, 2),
 (105, 10, 'Zn', 1000, 257, 2),
 (106, 10, 'L324-Cu', 12000, 64, 1), (107, 10, 'L324-Cu', 2543210, 65, 1), (108, 10, 'L324-Cu', 11000, 66, 1),
 (109, 10, 'L324-Cu', 0.9, 72, 1),
 (110, 10, 'L213-Zn', 300, 64, 1), (111, 10, 'L213-Zn', 50, 65, 1), (112, 10, 'L213-Zn', 250, 66, 1),
 (113, 10, 'L213-Zn', 0.02, 72, 1),
 (120, 11, 'Cu', 2400000, 65, 2), (121, 11, 'Zn', 40, 65, 2),
 (122, 11, 'L324-Cu', 2400000, 65, 1), (123, 11, 'L324-Cu', 11900, 0, 1), (124, 11, 'L324-Cu', 10900, 2, 1),
 (125, 11, 'L324-Cu', 0.89, 8, 1),
 (130, 12, 'Cu', 2600000, 65, 2), (131, 12, 'Zn', 60, 65, 2),
 (132, 12, 'L324-Cu', 2600000, 65, 1), (133, 12, 'L324-Cu', 12100, 0, 1), (134, 12, 'L324-Cu', 11100, 2, 1),
 (135, 12, 'L324-Cu', 0.91, 8, 1),
 (200, 20, 'Cu', 2100000, 65, 2), (201, 20, 'Zn', 30000, 65, 2),
 (202, 20, 'Cu', 100000, 257, 2), (203, 20, 'Zn', 1000, 257, 2),
 (210, 21, 'Cu', 2100000, 65, 2),
 (300, 30, 'Cu', 2100000, 65, 2), (301, 30, 'Zn', 40000, 65, 2),
 (302, 30, 'Cu', 100000, 257, 2), (303, 30, 'Zn', 1000, 257, 2),
 (310, 31, 'Cu', 2100000, 65, 2),
 (400, 40, 'Pb', 500000, 65, 2), (401, 40, 'Pb', 1000, 257, 2), (402, 40, 'Pb', 200000, 513, 2),
 (410, 41, 'Pb', 500000, 65, 2),
 (600, 60, 'Cu', 1000000, 65, 2), (610, 61, 'Cu', 1000000, 65, 2);
INSERT INTO KSampleIdDefTbl VALUES
 (1, 'Customer Name', 'Acme'), (1, '<-TotalDilution->', '2'), (4, 'Customer Name', 'Beta');
";

		// One calibration standard, its line intensities only
		const string Standards = @"
INSERT INTO KSampleResultTbl VALUES (101, 'Std 1', '2026-03-01 08:00:00', 'Metals', 1, 'ann', 1);
INSERT INTO KMeasureResultTbl VALUES (1010, 101, -1, 0, 0), (1011, 101, 0, 0, 0);
INSERT INTO KResultValueTbl VALUES
 (1100, 1010, 'L324-Cu', 50000, 64, 1), (1101, 1010, 'L324-Cu', 49000, 66, 1), (1102, 1010, 'L324-Cu', 1.0, 72, 1),
 (1110, 1011, 'L324-Cu', 50100, 0, 1), (1111, 1011, 'L324-Cu', 49100, 2, 1), (1112, 1011, 'L324-Cu', 1.01, 8, 1);
INSERT INTO KSampleIdDefTbl VALUES (101, 'Customer Name', 'Lab');
";

		// Control limits: CCV 1 absolute, QC Check in percent of the concentration (class 1)
		const string Methods = @"
INSERT INTO MethodTbl VALUES ('Metals', 'ann', '', '2026-01-01 00:00:00', '2026-01-01 00:00:00', @metals),
 ('Trace', 'bob', '', '2026-01-01 00:00:00', '2026-01-01 00:00:00', @trace);
INSERT INTO MethCtrlStdConcentrationsTbl VALUES
 ('Metals', 'CCV 1', 'Cu', 'ppm', 2000000, 1900000, 2050000, 5), ('Metals', 'CCV 1', 'Zn', 'ppb', 30000, 25000, 35000, 5),
 ('Metals', 'QC Check', 'Cu', 'ppm', 2000000, 90, 110, 5), ('Metals', 'QC Check', 'Zn', 'ppb', 30000, 90, 110, 5);
INSERT INTO MethCtrlStdTbl VALUES ('Metals', 'CCV 1', 0), ('Metals', 'QC Check', 1);
";

		public readonly string Dir;

		public TestDb() : this("BelveVelTest")
		{
		}

		/// <summary>
		/// The files in a new temporary folder whose name starts with the prefix
		/// </summary>
		public TestDb(string prefix)
		{
			// A new Guid for each instance, so tests never share files.
			Dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
			// Creating Results also creates Dir. The other two files sit in Dir beside it.
			Directory.CreateDirectory(Path.Combine(Dir, "Results"));
			Make(ResultsFile, "SavDB_Results.sql", Results);
			// The standards file uses the results schema.
			Make(Path.Combine(Dir, "SavDB_StandardResults.mdb"), "SavDB_Results.sql", Standards);
			Make(Path.Combine(Dir, "SavDB_Methods.mdb"), "SavDB_Methods.sql", Methods);
		}

		public string ResultsFile { get { return Path.Combine(Dir, "Results", "SavDB_Results.mdb"); } }

		public string ConnectionString
		{
			// Must name the same file as ResultsFile.
			get { return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Dir + "\\Results\\SavDB_Results.mdb"; }
		}

		private void Make(string file, string schema, string rows)
		{
			// Creates an empty file. The schema and rows then run as one batch.
			SqliteConnection.CreateFile(file);
			Execute(file, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schema)) + rows);
		}

		/// <summary>
		/// Runs SQL on one of the files
		/// </summary>
		public static void Execute(string file, string sql)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
			{
				connection.Open();
				SqliteCommand command = new SqliteCommand(sql, connection);
				// Every statement gets both parameters, though only the Methods rows use them.
				command.Parameters.AddWithValue("@metals", MetalsMethod);
				command.Parameters.AddWithValue("@trace", TraceMethod);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Adds samples ("Sample &lt;id&gt;") with one copper result to the results file, in one transaction
		/// </summary>
		public void AddSamples(string user, DateTime stored, params int[] ids)
		{
			// One transaction, so a polling monitor sees all the added samples or none of them.
			StringBuilder sql = new StringBuilder("BEGIN;");
			foreach (int id in ids)
			{
				// Ids are built by appending digits: sample 7 gets measures 70 and 71 and values
				// 700 and 710. The rule ties ids to the seeded rows, so only ids such as 7 to 9
				// stay clear of them. 3000000 reads as 3.0 ppm.
				sql.AppendFormat(@"
INSERT INTO KSampleResultTbl VALUES ({0}, 'Sample {0}', '{1:yyyy-MM-dd HH:mm:ss}', 'Metals', 1, '{2}', 0);
INSERT INTO KMeasureResultTbl VALUES ({0}0, {0}, -1, 0, 0), ({0}1, {0}, 0, 0, 0);
INSERT INTO KResultValueTbl VALUES ({0}00, {0}0, 'Cu', 3000000, 65, 2), ({0}10, {0}1, 'Cu', 3000000, 65, 2);",
					id, stored, user);
			}
			Execute(ResultsFile, sql + "COMMIT;");
		}

		/// <summary>
		/// A BSTier of the data type as the host gets it: connected, with a new query
		/// </summary>
		public BSTier Connect(string dataType)
		{
			BSTier bsTier = new AddInManager().GetBSTier(new BSTierInfo(dataType));
			bsTier.Connect(new DBConnection(ConnectionString));
			// A null stream gives the new default query.
			bsTier.OpenQuery(null);
			return bsTier;
		}

		public void Dispose()
		{
			// Pooled connections keep the files open. Clearing them lets the folder be deleted.
			SqliteConnection.ClearAllPools();
			Directory.Delete(Dir, true);
		}

		public static ArrayList List(params object[] items)
		{
			return new ArrayList(items);
		}
	}
}
