/*
 * Builds a book table and a book_from procedure through the DBHelper data class, inserts two rows
 * with SqlParameter values, then prints the rows twice: once from a plain query ordered by id and
 * once from the procedure called with 1 as its only argument.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DBHelper;

data db = new data();
db.ExecuteSQL("DROP TABLE IF EXISTS book; CREATE TABLE book (id INT, title VARCHAR(50));" +
	"DROP PROCEDURE IF EXISTS book_from; CREATE PROCEDURE book_from(IN first INT) BEGIN SELECT id, title FROM book WHERE id >= first; END");
db.ExecuteSql("INSERT INTO book VALUES (@id, @title)", new SqlParameter("@id", 1), new SqlParameter("@title", "红楼梦"));
db.ExecuteSql("INSERT INTO book VALUES (@id, @title)", new SqlParameter("@id", 2), new SqlParameter("@title", "西游记"));
foreach (DataRow row in db.GetTable("SELECT id, title FROM book ORDER BY id").Rows)
	Console.WriteLine("GetTable: " + row["id"] + " " + row["title"]);
foreach (DataRow row in db.GetDS("book_from", new[] { new SqlParameter("@first", 1) }).Tables[0].Rows)
	Console.WriteLine("GetDS(procedure): " + row["id"] + " " + row["title"]);
