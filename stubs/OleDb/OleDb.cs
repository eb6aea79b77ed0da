// Stand-in for System.Data.OleDb, which Mono does not implement ("OleDb is not implemented"): only the members
// the add-in calls. It holds the connection string, the command text and its parameters; the commands run on
// the Access engine stand-in (Access/AccessEngine.cs). Compiled beside its callers, it takes the place of the
// types of the same names in System.Data (warning CS0436, silenced in the project file).
using System.Collections.Generic;

namespace System.Data.OleDb
{
	public enum OleDbType
	{
		Date = 7
	}

	public class OleDbConnection
	{
		public string ConnectionString { get; set; }
	}

	public class OleDbParameter
	{
		public object Value { get; set; }
	}

	/// <summary>
	/// The parameters of a command, in the order they were added: Access binds them by position, not by name
	/// </summary>
	public class OleDbParameterCollection : List<OleDbParameter>
	{
		public OleDbParameter Add(string parameterName, OleDbType oleDbType, int size)
		{
			return AddWithValue(parameterName, null);
		}

		public OleDbParameter AddWithValue(string parameterName, object value)
		{
			OleDbParameter parameter = new OleDbParameter();
			parameter.Value = value;
			Add(parameter);
			return parameter;
		}
	}

	public class OleDbCommand
	{
		public OleDbCommand(string cmdText, OleDbConnection connection)
		{
			CommandText = cmdText;
			Connection = connection;
			Parameters = new OleDbParameterCollection();
		}

		public string CommandText { get; set; }
		public OleDbConnection Connection { get; set; }
		public OleDbParameterCollection Parameters { get; private set; }
	}
}
