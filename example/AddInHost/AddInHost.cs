// The start: a short example host that does the laboratory reporting host's part and no more. It loads the
// add-in's AddInManager, gets the BSTier of a data type, connects it, opens a query (a saved query file, or a new
// one when the file does not exist yet) and runs one command. See the README.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;

using Sherpa.DataTierInterface;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;
using Topos.TPDBConnection;

namespace BelveVel.Data.Example
{
	public class AddInHost
	{
		const string Usage = "usage: AddInHost \"<connection string>\" types | test | setup <query file> | " +
			"browse <query file> | session <query file> | refresh <query file> <seconds> | monitor-setup <query file> | " +
			"monitor <query file> <seconds> <interval> <sample count> [rt]";

		[STAThread]
		public static int Main(string[] args)
		{
			try
			{
				Run(args);
				return 0;
			}
			catch (BSTierException e)
			{
				Console.Error.WriteLine(Describe(e));
				return 1;
			}
			catch (IndexOutOfRangeException)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
		}

		/// <summary>
		/// The message of the error and of each error under it
		/// </summary>
		static string Describe(Exception e)
		{
			string text = e.Message;
			for (e = e.InnerException; e != null; e = e.InnerException)
			{
				text += ": " + e.Message;
			}
			return text;
		}

		static void Run(string[] args)
		{
			AddInManager manager = new AddInManager();
			string command = args[1];
			if (command == "types")
			{
				foreach (string dataType in manager.GetDataTypeList())
				{
					Console.WriteLine(dataType);
				}
				return;
			}

			BSTier bsTier = manager.GetBSTier(new BSTierInfo(command.StartsWith("monitor") ? "Monitor" : "SAV Database"));
			bsTier.Connect(new DBConnection(args[0]));
			if (command == "test")
			{
				Console.WriteLine("Providers: " + string.Join(", ", bsTier.GetProviderList()));
				bsTier.TestConnection();
				Console.WriteLine("Connection OK");
				return;
			}

			string queryFile = args[2];
			if (File.Exists(queryFile))
			{
				using (Stream stream = File.OpenRead(queryFile))
				{
					bsTier.OpenQuery(stream);
				}
			}
			else
			{
				bsTier.OpenQuery(null);
			}

			switch (command)
			{
				case "setup":
					if (Save(bsTier.RunSetup(), bsTier, queryFile))
					{
						Print(Load(bsTier));
					}
					break;
				case "browse":
					Print(bsTier.GetBrowserData());
					break;
				case "session":
					Print(Load(bsTier));
					break;
				case "refresh":
					Print(Load(bsTier));
					Thread.Sleep(int.Parse(args[3]) * 1000);
					if (File.Exists(queryFile))
					{
						bsTier.RefreshSetupParams(queryFile);
					}
					DataSet refreshed = bsTier.Refresh();
					if (refreshed == null)
					{
						Console.WriteLine("Nothing new");
					}
					else
					{
						Print(refreshed);
					}
					break;
				case "monitor-setup":
					Save(((IMonitor)bsTier.GetDepSessionObject()).SetupMonitorQuery(), bsTier, queryFile);
					break;
				case "monitor":
					Monitor(bsTier, args);
					break;
				default:
					Console.Error.WriteLine(Usage);
					break;
			}
		}

		static bool Save(bool accepted, BSTier bsTier, string queryFile)
		{
			if (accepted)
			{
				using (Stream stream = File.Create(queryFile))
				{
					bsTier.BaseISetupParams.Save(stream);
				}
			}
			Console.WriteLine(accepted ? "Query saved to " + queryFile : "Cancelled");
			return accepted;
		}

		/// <summary>
		/// Acquires the session data of the query's samples; a query with none chosen takes the samples it browses
		/// </summary>
		static DataSet Load(BSTier bsTier)
		{
			BrowserParam query = (BrowserParam)bsTier.BaseISetupParams;
			if (query.SampleIDs.Count == 0)
			{
				foreach (DataRow row in bsTier.GetBrowserData().Tables["Samples"].Rows)
				{
					query.SampleIDs.Add(row["SplID"]);
				}
			}
			return bsTier.Acquire(AcquisitionType.Primary);
		}

		static void Monitor(BSTier bsTier, string[] args)
		{
			IMonitor monitor = (IMonitor)bsTier.GetDepSessionObject();
			monitor.SetMessageDelegate(e => Console.WriteLine("Message: " + (e.Exception == null ? e.Message : Describe(e.Exception))));
			monitor.SetPendingCntDelegate(e => Console.WriteLine("Samples pending: " + e.Count));
			monitor.SetNewDataDelegate(e =>
			{
				if (e.DataRequest)
				{
					monitor.GetMonitorDataUI();
				}
				Console.WriteLine("New data (" + e.AcqType + ")");
				Print(bsTier.DataSet);
			});
			monitor.SetupMonitor(args.Length > 6 && args[6] == "rt", int.Parse(args[4]), int.Parse(args[5]));
			if (monitor.StartMonitoring())
			{
				Console.WriteLine("Monitoring for " + args[3] + " seconds");
				Thread.Sleep(int.Parse(args[3]) * 1000);
				monitor.StopMonitoring();
				monitor.GetMonitorDataPending();
			}
			monitor.MonitorDispose();
		}

		/// <summary>
		/// Each table of the data set with its columns and rows, then its relations
		/// </summary>
		static void Print(DataSet data)
		{
			foreach (DataTable table in data.Tables)
			{
				Console.WriteLine("== " + table.TableName + " (" + table.Rows.Count + " rows)");
				Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
				foreach (DataRow row in table.Rows)
				{
					Console.WriteLine(string.Join("\t", row.ItemArray));
				}
			}
			foreach (DataRelation relation in data.Relations)
			{
				Console.WriteLine("Relation " + relation.RelationName + ": " + relation.ParentTable.TableName + " -> " +
					relation.ChildTable.TableName);
			}
		}
	}
}
