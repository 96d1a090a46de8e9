// Stand-in for SQL Server: speaks the part of TDS that System.Data.SqlClient uses and hands every
// statement and procedure call on to MariaDB through MySqlConnector. It holds no data of its own.
// Run: dotnet run --project stubs/SqlServer -- [port]   (listens on 127.0.0.1, port 1433 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace SqlServer
{
	public static class Server
	{
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x04, 0x00 };

		public static void Main(string[] args)
		{
			Start(args.Length > 0 ? int.Parse(args[0]) : 1433);
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start(int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Task.Run(async () => { while (true) { TcpClient c = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => Serve(c)); } });
		}

		static void Serve(TcpClient client)
		{
			client.NoDelay = true;
			using (client)
			using (NetworkStream net = client.GetStream())
			{
				MySqlConnection db = null;
				try
				{
					while (true)
					{
						byte[] msg = Receive(net, out byte type);
						if (msg == null) return;
						Tokens t = new Tokens();
						// Every pre-login gets the same fixed reply, whatever the client sent in
						// it, whereas SQL Server builds its reply from the client's request and
						// its own settings.
						if (type == 0x12) t.Bytes(0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF,
							16, 0, 0x0F, 0xA3, 0, 0, 2, 0, 0, 0, 0, 0, 0);
						else if (type == 0x10) { db = Login(msg, t); if (db == null) { Send(net, t); return; } }
						else if (type == 0x01) Batch(db, Encoding.Unicode.GetString(msg[Headers(msg)..]), t);
						else if (type == 0x03) Rpc(db, new Reader(msg, Headers(msg)), t);
						else if (type == 0x06) t.Done(0xFD, 0x20, 0, 0);
						else t.Error(50000, "TDS message type " + type + " is not handled", 16).Done(0xFD, 2, 0, 0);
						Send(net, t);
					}
				}
				catch (IOException) { }
				finally { db?.Dispose(); }
			}
		}

		static int Headers(byte[] msg) { return BitConverter.ToInt32(msg, 0); }

		static MySqlConnection Login(byte[] m, Tokens t)
		{
			string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), 2 * BitConverter.ToUInt16(m, at + 2));
			byte[] pw = m.Skip(BitConverter.ToUInt16(m, 44)).Take(2 * BitConverter.ToUInt16(m, 46))
				.Select(b => { b ^= 0xA5; return (byte)(b << 4 | b >> 4); }).ToArray();
			string user = Field(40), database = Field(68);
			// The login is checked by MariaDB on localhost with the client's own user, password
			// and database, not against SQL Server logins; a failure is still reported with SQL
			// Server's login-failed number.
			MySqlConnection db = new MySqlConnection(new MySqlConnectionStringBuilder
			{
				Server = "localhost", UserID = user, Password = Encoding.Unicode.GetString(pw), Database = database, AllowUserVariables = true
			}.ConnectionString);
			try { db.Open(); }
			catch (MySqlException e)
			{
				db.Dispose();
				t.Error(18456, "Login failed for user '" + user + "'. " + e.Message, 14).Done(0xFD, 2, 0, 0);
				return null;
			}
			byte[] name = Encoding.Unicode.GetBytes("SqlServer");
			t.Bytes(0xAD).U16(10 + name.Length).Bytes(1, 0x74, 0, 0, 4, (byte)(name.Length / 2)).Bytes(name).Bytes(16, 0, 0x0F, 0xA3);
			// The packet size is always announced as 4096, whatever size the client asked for, and
			// Send always cuts at 4088 data bytes to match; SQL Server would grant the requested
			// size within its limits.
			t.Env(1, t.BStr(database)).Env(7, new byte[] { 5 }.Concat(Collation).ToArray()).Env(4, t.BStr("4096"));
			t.Done(0xFD, 0, 0, 0);
			return db;
		}

		static void Batch(MySqlConnection db, string sql, Tokens t)
		{
			Run(t, 0xFD, () => new MySqlCommand(sql, db), Dml(sql));
		}

		// Whether a statement's rows affected are sent even when there are none (MariaDB counts 0 for DDL too).
		static bool Dml(string sql) => Regex.IsMatch(sql, @"^\s*(insert|update|delete|replace)\b", RegexOptions.IgnoreCase);

		static void Rpc(MySqlConnection db, Reader r, Tokens t)
		{
			int len = r.U16();
			string name = len == 0xFFFF ? "#" + r.U16() : r.Str(len);
			r.U16();
			List<KeyValuePair<string, object>> ps = new List<KeyValuePair<string, object>>();
			while (r.More) ps.Add(r.Param());
			Run(t, 0xFF, () =>
			{
				if (name == "#10")
				{
					MySqlCommand text = new MySqlCommand((string)ps[0].Value, db);
					foreach (var p in ps.Skip(2)) text.Parameters.AddWithValue(p.Key, p.Value);
					return text;
				}
				if (name.Contains("sp_procedure_params")) { Derive(db, (string)ps.First(p => p.Key == "@procedure_name").Value, t); return null; }
				// Only the part after the last dot, without brackets, names the procedure, so
				// schema and database qualifiers that SQL Server would honour are dropped.
				MySqlCommand proc = new MySqlCommand(name.Split('.').Last().Trim('[', ']'), db) { CommandType = System.Data.CommandType.StoredProcedure };
				foreach (var p in ps) proc.Parameters.AddWithValue(p.Key, p.Value);
				return proc;
			}, name != "#10" || Dml((string)ps[0].Value));
		}

		// Answers SqlCommandBuilder.DeriveParameters from information_schema: the return value first,
		// then the procedure's own parameters in their declared order; no rows when there is no such procedure.
		static void Derive(MySqlConnection db, string proc, Tokens t)
		{
			MySqlCommand cmd = new MySqlCommand("SELECT p.PARAMETER_NAME, p.PARAMETER_MODE, p.DATA_TYPE, p.CHARACTER_MAXIMUM_LENGTH " +
				"FROM information_schema.ROUTINES r LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA " +
				"AND p.SPECIFIC_NAME = r.ROUTINE_NAME WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_NAME = @name ORDER BY p.ORDINAL_POSITION", db);
			cmd.Parameters.AddWithValue("@name", proc.Trim('[', ']'));
			List<object[]> rows = new List<object[]>();
			using (MySqlDataReader r = cmd.ExecuteReader())
				while (r.Read())
				{
					if (rows.Count == 0) rows.Add(new object[] { "@RETURN_VALUE", (short)4, (short)8, 0, DBNull.Value, DBNull.Value, DBNull.Value });
					if (r.IsDBNull(0)) continue;
					string type = r.GetString(2);
					long max = r.IsDBNull(3) ? 0 : r.GetInt64(3);
					rows.Add(new object[] { "@" + r.GetString(0), (short)(r.GetString(1) == "IN" ? 1 : r.GetString(1) == "INOUT" ? 2 : 3),
						(short)(type == "int" || type == "mediumint" ? 8 : type == "bigint" ? 0 : type == "smallint" || type == "tinyint" ? 16 : 12), (int)(max > 4000 ? 0 : max),
						DBNull.Value, DBNull.Value, DBNull.Value });
				}
			t.Table(new[] { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE", "SS_DATETIME_PRECISION" },
				new[] { typeof(string), typeof(short), typeof(short), typeof(int), typeof(short), typeof(short), typeof(int) }, new byte[7], rows, 0xFF);
		}

		// Sends each result set, then the rows affected, then the final done token (0xFD for a batch,
		// 0xFF/0xFE for an RPC); MariaDB's error becomes a TDS error with its number and message.
		static void Run(Tokens t, byte done, Func<MySqlCommand> make, bool dml)
		{
			int status = 0;
			try
			{
				MySqlCommand cmd = make();
				if (cmd != null)
					using (cmd)
					using (MySqlDataReader r = cmd.ExecuteReader())
					{
						do
						{
							if (r.FieldCount == 0) continue;
							var schema = r.GetColumnSchema();
							List<object[]> rows = new List<object[]>();
							while (r.Read()) { object[] row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
							t.Table(schema.Select(c => c.ColumnName).ToArray(), schema.Select(c => c.DataType).ToArray(),
								schema.Select(c => (byte)(c.NumericScale ?? 0)).ToArray(), rows, done);
						} while (r.NextResult());
						if (r.RecordsAffected > 0 || dml && r.RecordsAffected == 0) t.Done(done, 0x11, 0xC5, r.RecordsAffected);
					}
			}
			catch (Exception e)
			{
				// Error numbers are MariaDB's, or 50000 for any other exception, and the severity
				// is always 16, so they differ from what SQL Server would report for the same
				// failure.
				t.Error(e is MySqlException m ? m.Number : 50000, e.Message, 16);
				status = 2;
			}
			if (done == 0xFD) t.Done(0xFD, status, 0, 0);
			else t.Bytes(0x79, 0, 0, 0, 0).Done(0xFE, status, 0, 0);
		}

		static byte[] Receive(NetworkStream net, out byte type)
		{
			MemoryStream m = new MemoryStream();
			byte[] head = new byte[8];
			type = 0;
			do
			{
				if (!Fill(net, head)) return null;
				type = head[0];
				byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
				if (!Fill(net, body)) return null;
				m.Write(body);
			} while ((head[1] & 1) == 0);
			return m.ToArray();
		}

		static bool Fill(NetworkStream net, byte[] buf)
		{
			try { net.ReadExactly(buf); return true; }
			catch (EndOfStreamException) { return false; }
		}

		static void Send(NetworkStream net, Tokens t)
		{
			byte[] data = t.ToArray();
			int at = 0, id = 1;
			do
			{
				int n = Math.Min(4088, data.Length - at);
				net.Write(new byte[] { 4, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
				net.Write(data, at, n);
				at += n;
			} while (at < data.Length);
		}

		class Reader
		{
			readonly byte[] m;
			int at;
			public Reader(byte[] msg, int start) { m = msg; at = start; }
			public bool More => at < m.Length;
			public int U8() => m[at++];
			public int U16() { at += 2; return BitConverter.ToUInt16(m, at - 2); }
			public int I32() { at += 4; return BitConverter.ToInt32(m, at - 4); }
			public byte[] Take(int n) { at += n; return m[(at - n)..at]; }
			public string Str(int chars) => Encoding.Unicode.GetString(Take(2 * chars));

			// One RPC parameter: name, status, TYPE_INFO and value, for the types that DBHelper's calls send.
			public KeyValuePair<string, object> Param()
			{
				string name = Str(U8());
				U8();
				int type = U8();
				object value;
				if (type == 0x26)
				{
					U8();
					int n = U8();
					value = n == 0 ? null : n == 1 ? U8() : n == 2 ? BitConverter.ToInt16(Take(2)) : n == 4 ? I32() : BitConverter.ToInt64(Take(8));
				}
				else if (type == 0xE7 || type == 0xA7)
				{
					Encoding enc = type == 0xE7 ? Encoding.Unicode : Encoding.UTF8;
					bool plp = U16() == 0xFFFF;
					Take(5);
					if (!plp) { int n = U16(); value = n == 0xFFFF ? null : enc.GetString(Take(n)); }
					else if (BitConverter.ToUInt64(Take(8)) == ulong.MaxValue) value = null;
					else
					{
						MemoryStream s = new MemoryStream();
						for (int n; (n = I32()) > 0;) s.Write(Take(n));
						value = enc.GetString(s.ToArray());
					}
				}
				else if (type == 0x63)
				{
					I32();
					Take(5);
					int n = I32();
					value = n < 0 ? null : Encoding.Unicode.GetString(Take(n));
				}
				else throw new NotSupportedException("parameter " + name + ": TDS type 0x" + type.ToString("X2") + " is not handled");
				return new KeyValuePair<string, object>(name, value ?? DBNull.Value);
			}
		}

		class Tokens : MemoryStream
		{
			public Tokens Bytes(params byte[] b) { Write(b); return this; }
			public Tokens U16(int v) => Bytes(BitConverter.GetBytes((ushort)v));
			public byte[] BStr(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
			byte[] UsStr(string s) => BitConverter.GetBytes((ushort)s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray();

			public Tokens Env(int type, byte[] value) => Bytes(0xE3).U16(value.Length + 2).Bytes((byte)type).Bytes(value).Bytes(0);

			public Tokens Done(byte token, int status, int cmd, long rows) =>
				Bytes(token).U16(status).U16(cmd).Bytes(BitConverter.GetBytes(rows));

			public Tokens Error(int number, string message, byte level)
			{
				byte[] body = BitConverter.GetBytes(number).Concat(new byte[] { 1, level }).Concat(UsStr(message))
					.Concat(BStr("SqlServer")).Concat(BStr("")).Concat(BitConverter.GetBytes(0)).ToArray();
				return Bytes(0xAA).U16(body.Length).Bytes(body);
			}

			// One result set: COLMETADATA, a ROW per row, and its done token with the row count.
			public void Table(string[] names, Type[] types, byte[] scales, List<object[]> rows, byte done)
			{
				Bytes(0x81).U16(names.Length);
				for (int i = 0; i < names.Length; i++)
				{
					Bytes(0, 0, 0, 0, 1, 0).Bytes(TypeInfo(types[i], scales[i])).Bytes(BStr(names[i]));
				}
				foreach (object[] row in rows)
				{
					Bytes(0xD1);
					for (int i = 0; i < row.Length; i++) Value(types[i], scales[i], row[i]);
				}
				Done(done, 0x11, 0xC1, rows.Count);
			}

			byte[] TypeInfo(Type type, byte scale)
			{
				if (type == typeof(short)) return new byte[] { 0x26, 2 };
				if (type == typeof(int)) return new byte[] { 0x26, 4 };
				if (type == typeof(long)) return new byte[] { 0x26, 8 };
				if (type == typeof(double)) return new byte[] { 0x6D, 8 };
				if (type == typeof(decimal)) return new byte[] { 0x6A, 17, 38, scale };
				if (type == typeof(DateTime)) return new byte[] { 0x2A, 7 };
				// Every other .NET type, such as bool or byte[], goes out as text through
				// Convert.ToString, where SQL Server would send a bit or binary column.
				return new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray();
			}

			// A text column's value is PLP (all FF for NULL); any other is a length byte (0 for NULL) and its bytes.
			void Value(Type type, byte scale, object v)
			{
				bool isNull = v == null || v is DBNull;
				if (TypeInfo(type, scale)[0] == 0xE7)
				{
					if (isNull) { Bytes(Enumerable.Repeat((byte)0xFF, 8).ToArray()); return; }
					byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
					Bytes(BitConverter.GetBytes((long)s.Length)).Bytes(BitConverter.GetBytes(s.Length)).Bytes(s).Bytes(0, 0, 0, 0);
					return;
				}
				byte[] data = isNull ? new byte[0]
					: type == typeof(short) ? BitConverter.GetBytes((short)v)
					: type == typeof(int) ? BitConverter.GetBytes((int)v)
					: type == typeof(long) ? BitConverter.GetBytes((long)v)
					: type == typeof(double) ? BitConverter.GetBytes((double)v)
					: type == typeof(decimal) ? Decimal((decimal)v, scale)
					: DateTime2((DateTime)v);
				Bytes((byte)data.Length).Bytes(data);
			}

			static byte[] Decimal(decimal d, byte scale)
			{
				byte[] mag = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, scale)).ToByteArray();
				return new[] { (byte)(d < 0 ? 0 : 1) }.Concat(mag).Concat(new byte[16 - mag.Length]).ToArray();
			}

			static byte[] DateTime2(DateTime v) => BitConverter.GetBytes(v.Ticks % TimeSpan.TicksPerDay)[..5]
				.Concat(BitConverter.GetBytes(v.Ticks / TimeSpan.TicksPerDay)[..3]).ToArray();
		}
	}
}
