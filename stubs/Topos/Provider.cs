// Stand-in for the host framework's database providers (Topos.TPDataTier, Topos.TPDBConnection,
// Topos.DatabaseTypes): the connection the host hands a BSTier and the provider that holds it.
using System.Data.OleDb;

using Topos.TPDBConnection;

namespace Topos.TPDBConnection
{
	/// <summary>
	/// The database connection the host's user chose
	/// </summary>
	public class DBConnection
	{
		public DBConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; set; }
	}
}

namespace Topos.DatabaseTypes
{
	/// <summary>
	/// Kinds of database provider
	/// </summary>
	public enum ProviderType
	{
		ADAPTER
	}
}

namespace Topos.TPDataTier
{
	/// <summary>
	/// A BSTier's database provider
	/// </summary>
	public abstract class Provider
	{
		public abstract void SetConnection(DBConnection dbCon);
	}

	/// <summary>
	/// A provider of OleDb (MS Access) connections
	/// </summary>
	public class ProviderAccess : Provider
	{
		public OleDbConnection Connection { get; private set; }

		/// <summary>
		/// True when the connection's details must not show in error messages
		/// </summary>
		public bool IsCriticalEncryption { get; set; }

		public override void SetConnection(DBConnection dbCon)
		{
			Connection = new OleDbConnection();
			Connection.ConnectionString = dbCon.ConnectionString;
		}
	}
}
