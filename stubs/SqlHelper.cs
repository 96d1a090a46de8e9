// Stands in for SqlHelper from Microsoft's Data Access Application Block, which no registry serves:
// only the overloads that src/data.cs calls.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Microsoft.ApplicationBlocks.Data
{
	public sealed class SqlHelper
	{
		static SqlCommand Text(string connectionString, CommandType commandType, string commandText)
		{
			SqlCommand cmd = new SqlCommand(commandText, new SqlConnection(connectionString));
			cmd.CommandType = commandType;
			return cmd;
		}

		// The procedure's own parameters come from the server; the values are given to them by position.
		static SqlCommand Proc(string connectionString, string spName, object[] parameterValues)
		{
			SqlCommand cmd = Text(connectionString, CommandType.StoredProcedure, spName);
			if (parameterValues == null || parameterValues.Length == 0) return cmd;
			cmd.Connection.Open();
			// Parameters are derived from the server on every call, whereas SqlHelper keeps them
			// in SqlHelperParameterCache after the first.
			try { SqlCommandBuilder.DeriveParameters(cmd); }
			finally { cmd.Connection.Close(); }
			int i = 0;
			foreach (SqlParameter p in cmd.Parameters.Cast<SqlParameter>().ToArray())
			{
				if (p.Direction == ParameterDirection.ReturnValue) { cmd.Parameters.Remove(p); continue; }
				// SqlHelper throws ArgumentException when the number of values differs from the
				// number of parameters; this stub stops at the last value and leaves any extra
				// values unused.
				if (i >= parameterValues.Length) break;
				object v = parameterValues[i++];
				if (v is IDataParameter dp) v = dp.Value;
				p.Value = v ?? DBNull.Value;
			}
			return cmd;
		}

		static T Run<T>(SqlCommand cmd, Func<SqlCommand, T> work)
		{
			using (cmd.Connection)
			using (cmd)
			{
				cmd.Connection.Open();
				return work(cmd);
			}
		}

		static DataSet Fill(SqlCommand cmd)
		{
			DataSet ds = new DataSet();
			new SqlDataAdapter(cmd).Fill(ds);
			return ds;
		}

		static SqlDataReader Reader(SqlCommand cmd)
		{
			cmd.Connection.Open();
			try { return cmd.ExecuteReader(CommandBehavior.CloseConnection); }
			catch { cmd.Connection.Close(); throw; }
		}

		public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText)
		{ return Run(Text(connectionString, commandType, commandText), Fill); }

		public static DataSet ExecuteDataset(string connectionString, string spName, params object[] parameterValues)
		{ return Run(Proc(connectionString, spName, parameterValues), Fill); }

		public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText)
		{ return Reader(Text(connectionString, commandType, commandText)); }

		public static SqlDataReader ExecuteReader(string connectionString, string spName, params object[] parameterValues)
		{ return Reader(Proc(connectionString, spName, parameterValues)); }

		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText)
		{ return Run(Text(connectionString, commandType, commandText), c => c.ExecuteScalar()); }

		public static object ExecuteScalar(string connectionString, string spName, params object[] parameterValues)
		{ return Run(Proc(connectionString, spName, parameterValues), c => c.ExecuteScalar()); }

		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText)
		{ return Run(Text(connectionString, commandType, commandText), c => c.ExecuteNonQuery()); }

		public static int ExecuteNonQuery(string connectionString, string spName, params object[] parameterValues)
		{ return Run(Proc(connectionString, spName, parameterValues), c => c.ExecuteNonQuery()); }
	}
}
