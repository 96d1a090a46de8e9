using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using DBHelper;
using Xunit;

public class DataTests
{
	// The SQL Server stand-in that App.config's SQLConnString points at.
	[ModuleInitializer]
	internal static void StartServer() => SqlServer.Server.Start(14330);

	/// <summary>
	/// The type is set first and the value afterwards, so the SqlDbType is fixed explicitly rather
	/// than inferred from the value.
	/// </summary>
	static SqlParameter Par(string name, SqlDbType type, object value) => new SqlParameter(name, type) { Value = value };

	[Fact]
	public void ReadsConnectionStringFromConfig()
	{
		Assert.Equal(ConfigurationManager.ConnectionStrings["SQLConnString"].ConnectionString, new data().constr);
	}

	[Fact]
	public void QueriesSqlTextInEachShape()
	{
		data db = new data();
		db.ExecuteSQL("DROP TABLE IF EXISTS item; CREATE TABLE item (id INT, name VARCHAR(50), amount DECIMAL(10,2), rate DOUBLE, at DATETIME);" +
			"INSERT INTO item VALUES (1, '中文', 12.50, 0.25, '2024-05-06 07:08:09'), (2, NULL, 3.25, 1.5, NULL)");
		const string sql = "SELECT id, name, amount, rate, at FROM item ORDER BY id";
		DataTable table = db.GetTable(sql);
		Assert.Equal(2, table.Rows.Count);
		Assert.Equal(new object[] { 1, "中文", 12.50m, 0.25, new DateTime(2024, 5, 6, 7, 8, 9) }, table.Rows[0].ItemArray);
		Assert.Equal(DBNull.Value, table.Rows[1]["name"]);
		Assert.Equal(2, db.GetDS(sql).Tables[0].Rows.Count);
		Assert.Equal(2, db.GetDV(sql).Count);
		Assert.Equal("中文", db.GetRow(sql)["name"]);
		// COUNT(*) arrives as long, hence 2L; the SUM on the next line is 12.50 + 3.25 = 15.75m.
		Assert.Equal(2L, db.GetScal("SELECT COUNT(*) FROM item"));
		Assert.Equal(15.75m, db.GetScal("SELECT SUM(amount) FROM item"));
		// Each reader holds a pooled connection until it is closed; more than the pool's 100 would time out.
		for (int i = 0; i < 101; i++)
			using (SqlDataReader reader = db.GetDR(sql))
			{
				Assert.True(reader.Read());
				Assert.Equal(1, reader.GetInt32(0));
			}
	}

	[Fact]
	public void QueriesProcedureWithValuesByPositionInEachShape()
	{
		data db = new data();
		db.ExecuteSQL("DROP PROCEDURE IF EXISTS next_of; CREATE PROCEDURE next_of(IN num INT, IN word VARCHAR(20)) BEGIN SELECT num + 1 AS n, CONCAT(word, '!') AS w; END");
		// These names match neither num nor word, so the values can reach the procedure only by
		// position: 41 becomes num and the call returns 42 and the word with ! appended.
		SqlParameter[] para() => new[] { Par("@first", SqlDbType.Int, 41), Par("@second", SqlDbType.NVarChar, "你好") };
		Assert.Equal(new object[] { 42L, "你好!" }, db.GetTable("next_of", para()).Rows[0].ItemArray);
		Assert.Equal(42L, db.GetDS("next_of", para()).Tables[0].Rows[0]["n"]);
		Assert.Equal("你好!", db.GetDV("next_of", para())[0]["w"]);
		Assert.Equal(42L, db.GetRow("next_of", para())["n"]);
		Assert.Equal(42L, db.GetScal("next_of", para()));
		using (SqlDataReader reader = db.GetDR("next_of", para()))
		{
			Assert.True(reader.Read());
			Assert.Equal("你好!", reader["w"]);
		}
	}

	[Fact]
	public void ExecutesSqlTextAndCountsRows()
	{
		data db = new data();
		db.ExecuteSQL("DROP TABLE IF EXISTS counted; CREATE TABLE counted (id INT); INSERT INTO counted VALUES (1), (2), (3)");
		// Ids 2 and 3 match, so 2 rows change; the DELETE below matches none and must report 0
		// rather than fail.
		Assert.Equal(2, db.ExecuteSQL("UPDATE counted SET id = id * 10 WHERE id > 1"));
		Assert.Equal(0, db.ExecuteSQL("DELETE FROM counted WHERE id = 99"));
	}

	[Fact]
	public void ExecutesProcedureWithValuesByPosition()
	{
		data db = new data();
		db.ExecuteSQL("DROP TABLE IF EXISTS pair; CREATE TABLE pair (id INT, name VARCHAR(20)); DROP PROCEDURE IF EXISTS pair_add;" +
			"CREATE PROCEDURE pair_add(IN num INT, IN word VARCHAR(20)) BEGIN INSERT INTO pair VALUES (num, word), (num + 1, word); END");
		// pair_add inserts ids 7 and 8 with the same word, so two rows are counted and id 8 holds
		// the word.
		Assert.Equal(2, db.ExecuteSQL("pair_add", new[] { Par("@a", SqlDbType.Int, 7), Par("@b", SqlDbType.NVarChar, "七") }));
		Assert.Equal("七", db.GetScal("SELECT name FROM pair WHERE id = 8"));
	}

	[Fact]
	public void ExecutesProcedureWithNamedParameters()
	{
		data db = new data();
		db.ExecuteSQL("DROP TABLE IF EXISTS named; CREATE TABLE named (id INT, name VARCHAR(20)); DROP PROCEDURE IF EXISTS named_add;" +
			"CREATE PROCEDURE named_add(IN num INT, IN word VARCHAR(20)) BEGIN INSERT INTO named VALUES (num, word); END");
		// The parameters are given in the opposite order to the procedure's own, so this passes
		// only if ExecutePar binds them by name.
		db.ExecutePar("named_add", new[] { Par("@word", SqlDbType.NVarChar, "六"), Par("@num", SqlDbType.Int, 6) });
		Assert.Equal("六", db.GetScal("SELECT name FROM named WHERE id = 6"));
		// A failed call gives its connection back; more than the pool's 100 held would time out.
		for (int i = 0; i < 101; i++)
			Assert.Throws<SqlException>(() => db.ExecutePar("named_add", new[] { Par("@num", SqlDbType.NVarChar, "six") }));
	}

	[Fact]
	public void ExecutesSqlWithLongContent()
	{
		data db = new data();
		db.ExecuteSQL("DROP TABLE IF EXISTS note; CREATE TABLE note (body LONGTEXT)");
		// Three characters repeated 3000 times make 9000 characters, 18000 bytes in UTF-16, far
		// more than one 4096-byte TDS packet holds.
		string content = string.Concat(Enumerable.Repeat("长文本", 3000));
		Assert.Equal(1, db.ExecuteSql("INSERT INTO note VALUES (@content)", content));
		Assert.Equal(content, db.GetScal("SELECT body FROM note"));
	}

	[Fact]
	public void ExecutesSqlWithAnyParametersOrNone()
	{
		data db = new data();
		db.ExecuteSQL("DROP TABLE IF EXISTS person; CREATE TABLE person (id INT, name VARCHAR(20))");
		Assert.Equal(1, db.ExecuteSql("INSERT INTO person VALUES (@id, @name)", Par("@id", SqlDbType.Int, 8), Par("@name", SqlDbType.NVarChar, "八")));
		Assert.Equal(1, db.ExecuteSql("UPDATE person SET id = 9"));
		Assert.Equal(0, db.ExecuteSql("DELETE FROM person WHERE id = @id", Par("@id", SqlDbType.Int, 99)));
		Assert.Equal("八", db.GetScal("SELECT name FROM person WHERE id = 9"));
	}

	[Fact]
	public void FillsNamedTableAndAddsRowsOnSecondFill()
	{
		data db = new data();
		db.ExecuteSQL("DROP TABLE IF EXISTS num_list; CREATE TABLE num_list (id INT); INSERT INTO num_list VALUES (1), (2)");
		DataSet ds = new DataSet();
		db.FillDataSet("SELECT id FROM num_list", ds, "nums");
		db.FillDataSet("SELECT id FROM num_list WHERE id = 2", ds, "nums");
		// The second fill appends to the existing nums table instead of replacing it, giving 1, 2
		// and then 2.
		Assert.Equal(new object[] { 1, 2, 2 }, ds.Tables["nums"].Rows.Cast<DataRow>().Select(r => r["id"]));
		for (int i = 0; i < 101; i++)
			Assert.Throws<SqlException>(() => db.FillDataSet("SELECT id FROM no_such_table", ds, "nums"));
	}

	[Fact]
	public void ReportsMissingRowsNullsAndSqlErrors()
	{
		data db = new data();
		// An empty result makes GetRow throw a plain Exception with the fixed message shown, while
		// GetScal gives null for no row and DBNull.Value for a NULL value.
		Assert.Equal("没找行!", Assert.Throws<Exception>(() => db.GetRow("SELECT 1 FROM DUAL WHERE 1 = 0")).Message);
		Assert.Null(db.GetScal("SELECT 1 FROM DUAL WHERE 1 = 0"));
		Assert.Equal(DBNull.Value, db.GetScal("SELECT NULL"));
		// A server error in ExecuteSql reaches the caller as a plain Exception carrying MariaDB's
		// message, not as a SqlException.
		Exception e = Assert.Throws<Exception>(() => db.ExecuteSql("INSERT INTO no_such_table VALUES (@content)", "x"));
		Assert.Contains("no_such_table' doesn't exist", e.Message);
	}
}
