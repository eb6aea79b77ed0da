// Stand-in for the host framework's MS Access data tier (Topos.TPDataTier): the base of the add-in's table
// readers and the connection test. Their commands run on the Access engine stand-in (Access/AccessEngine.cs).
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Mono.Data.Sqlite;

namespace Topos.TPDataTier
{
	/// <summary>
	/// Reads the results of an OleDb command on an MS Access database into a table
	/// </summary>
	public class MSAccessOLE
	{
		public MSAccessOLE(OleDbConnection connection)
		{
			Connection = connection;
		}

		public OleDbConnection Connection { get; private set; }

		/// <summary>
		/// The table of the data set the rows are read into
		/// </summary>
		public string TableName { get; set; }

		public string PrimaryKey { get; set; }

		public bool RestrictConnectionErrorMsg { get; set; }

		/// <summary>
		/// Adds the rows of the command to the table named TableName, and their columns when it lacks them;
		/// returns the number of rows read
		/// </summary>
		public int LoadDataSet(DataSet dataSet, OleDbCommand command)
		{
			return Access(() => AccessEngine.Fill(command, adapter => adapter.Fill(dataSet, TableName)));
		}

		/// <summary>
		/// Adds the rows of the command to the table; returns the number of rows read
		/// </summary>
		public int LoadDataTable(DataTable table, OleDbCommand command)
		{
			return Access(() => AccessEngine.Fill(command, adapter => adapter.Fill(table)));
		}

		/// <summary>
		/// Runs a database access, its errors as DataTierException
		/// </summary>
		protected int Access(Func<int> access)
		{
			try
			{
				return access();
			}
			catch (SqliteException e)
			{
				throw new DataTierException(e.Message, e);
			}
			catch (FileNotFoundException e)
			{
				throw new DataTierException(e.Message, e);
			}
		}
	}

	/// <summary>
	/// General purpose database calls
	/// </summary>
	public interface IGenPurpose
	{
		void TestConnection();
		bool RestrictConnectionErrorMsg { get; set; }
	}

	public class GenPurposeAccess : MSAccessOLE, IGenPurpose
	{
		public GenPurposeAccess(OleDbConnection connection) : base(connection)
		{
		}

		/// <summary>
		/// Opens and closes the database
		/// </summary>
		public void TestConnection()
		{
			Access(() =>
			{
				AccessEngine.Open(Connection).Close();
				return 0;
			});
		}
	}
}
