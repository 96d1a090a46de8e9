using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Configuration;
using System.Text.RegularExpressions;
namespace DBHelper
{
	/// <summary>
	/// Every member reads the connection string "SQLConnString" once, when the type is first used.
	/// If that entry is missing, ToString on the null lookup fails and the class cannot be used at
	/// all.
	/// </summary>
	public class data
	{
		//数据库连接字符串
		static readonly string sqlconns=ConfigurationManager.ConnectionStrings["SQLConnString"].ToString();
		public string constr
		{
			get {return sqlconns;}
		}
		#region 返回数据集"GetDS()"
		/***************************************************************
		 * 名称： public DataSet GetDS()
		 * 功能:  取出一个数据集 
		 * 参数:  string StrSql 要执行的查询sql语句 
		 * 返回:  System.Data.DataSet
		 *  例子： 
                   string sql="Select * from table1"
		           DataSet ds= new data().GetDS (sql);
		 **************************************************************/
		public DataSet GetDS( string StrSql ) 
		{ 
			return SqlHelper.ExecuteDataset( sqlconns,CommandType.Text,StrSql );
		}

		/***************************************************************
		 * 名称： public DataSet GetDS(string Procname,SqlParameter[]para)
		 * 功能:  带参数的存储过程取出一个数据集 
		 * 参数:  存储过程名Procname,参数集 para[]
		 * 返回:  System.Data.DataSet
		 ***
		 语法：string Procname="brgl";
			 SqlParameter param ;
			 SqlParameter[] para=new SqlParameter[2];
			 param = new SqlParameter("@RGDH",SqlDbType.NVarChar , 10);
			 param.Value ="GC416" ; 
			 para[0]=param;	
			 
			 param = new SqlParameter("@GSDM",SqlDbType.NVarChar , 4);
			 param.Value ="G001" ; 
			 para[1]=param ;
			 ***
		DataSet ds=new data ().GetDS (Procname,para );
		 **************************************************************/
		public DataSet GetDS( string Procname,SqlParameter[] para)
		{
			// The array binds to the SqlHelper overload that takes a procedure name and parameter
			// values. Values are matched to the procedure's parameters by position, so pass them
			// in the procedure's declared order. The same applies to the other procedure overloads
			// below.
			return SqlHelper.ExecuteDataset( sqlconns,Procname,para );
		}
		#endregion

		#region 返回数据视图"GetDV()"
		/***************************************************************
		 * 名称： GetDV（)
		 * 功能:  返回一个DataView对象 
		 * 参数:  string StrSql 要执行的查询sql语句 
		 * 返回:  System.Data.DataView
		 *  例子： 
                string sql="Select * from table1"
		        DataView MyView = new data().GetDV (sql);
		 **************************************************************/
		public DataView GetDV( string StrSql ) 
		{ 
			// Only the first result set is used. A statement that returns no result set fails on
			// Tables[0].
			return new DataView(SqlHelper.ExecuteDataset( sqlconns,CommandType.Text,StrSql ).Tables[0]);
		}

		/***************************************************************
		 * 名称： public DataView GetDV(string Procname,SqlParameter[]para)
		 * 功能:  带参数的存储过程取出一个DataView对象  
		 * 参数:  存储过程名Procname,参数集 para[]
		 * 返回:  System.Data.DataView
		 语法：
		 参数集创建如上一个函数
		DataView myView=new data ().GetDV (Procname,para );
		 ***************************************************************/
		public DataView GetDV( string Procname,SqlParameter[] para )
		{
			return new DataView(SqlHelper.ExecuteDataset( sqlconns,Procname,para).Tables[0] );
		}
		#endregion
		
		#region 返回数据读取器"GetDR()"
		/***************************************************************
		 * 名称： public SqlDataReader GetDR( string StrSql )
		 * 功能:  返回一个SqlDataReader 
		 * 参数:  string StrSql 要执行的查询sql语句 
		 * 返回:  System.Data.SqlDataReader
		 *  例子： 
                   string sql="Select * from table1"
		           SqlDataReader sqldata = new data().GetDR (sql);
		 **************************************************************/
		public SqlDataReader GetDR( string StrSql ) 
		{
            // The connection stays open while the reader is in use, so the caller must close the
            // reader to release it.
            return SqlHelper.ExecuteReader(sqlconns, CommandType.Text, StrSql);
		}

		/***************************************************************
		 * 名称： public SqlDataReader GetDR(string Procname,SqlParameter[]para)
		 * 功能:  带参数的存储过程取出一个SqlDataReader对象 
		 * 参数:  存储过程名Procname,参数集 para[]
		 * 返回:  System.Data.SqlDataReader
		 *  语法：
          参数集创建如上一个函数
		  SqlDataReader mydata=new data().GetDR (Procname,para );
		  **************************************************************/
		public SqlDataReader GetDR( string Procname,SqlParameter[] para) 
		{
			return SqlHelper.ExecuteReader( sqlconns,Procname,para );
		}
		#endregion

		
		#region 返回数据行对象"GetRow()"
		/***************************************************************
		 * 名称： public DataRow GetRow(string StrSql)
		 * 功能:  返回一个DataRow对象 
		 * 参数:  string StrSql 要执行的查询sql语句 
		 * 返回:  System.Data.DataRow
		 *  例子： 
                   string sql="Select * from table1"
		           DataRow dr = new data().GetRow (sql);
		 **************************************************************/
		public DataRow GetRow( string StrSql ) 
		{
			// Any failure here is replaced by one generic exception with a fixed message. That
			// covers a SQL error, no result set, or zero rows, and the original error type and
			// details are lost.
			try
			{
				return SqlHelper.ExecuteDataset( sqlconns,CommandType.Text,StrSql ).Tables[0].Rows[0];
			}
			catch
			{
				throw new Exception("没找行!");
			}
		}

		/***************************************************************
		 * 名称： public DataRow GetRow(string Procname,SqlParameter[]para)
		 * 功能:  带参数的存储过程取出第一个DataRow对象
		 * 参数:  存储过程名Procname,参数集 para[]
		 * 返回:  System.Data.DataRow
		 语法：
		  参数集创建如上一个函数
		  DataRow dr=new data ().GetRow (Procname,para );
		 **************************************************************/
		public DataRow GetRow(string Procname,SqlParameter[] para ) 
		{ 
			// Unlike the text overload, a missing row surfaces here as IndexOutOfRangeException.
			return SqlHelper.ExecuteDataset( sqlconns,Procname,para ).Tables[0].Rows[0];
		}
		#endregion

		#region 返回数据表"GetTable()"
		/***************************************************************
		 * 名称： public DataTable GetTable( string StrSql )
		 * 功能:  返回一个DataTbale 
		 * 参数:  string StrSql 要执行的查询sql语句 
		 * 返回:  System.Data.DataTable
		 *  例子： 
                   string sql="Select * from table1"
		           DataTable dt = new data().GetTable (sql);
		 **************************************************************/
		public DataTable GetTable( string StrSql ) 
		{
			return SqlHelper.ExecuteDataset( sqlconns,CommandType.Text,StrSql ).Tables[0];
		}

		/***************************************************************
		 * 名称： public GetTable(string Procname,SqlParameter[]para)
		 * 功能:  带参数的存储过程取出一个DataTable对象 
		 * 参数:  存储过程名Procname,参数集 para[]
		 * 返回:  System.Data.DataTable
		 语法：
		  参数集创建如上一个函数
		  DataTable dt=new data ().GetTable (Procname,para );
		 **************************************************************/
		public DataTable GetTable(string Procname,SqlParameter[]para) 
		{
			return SqlHelper.ExecuteDataset( sqlconns,Procname,para ).Tables[0];
		}
		#endregion

		#region 返回第一行第一列数据对象"GetScal()"
		/***************************************************************
		 * 名称： public object GetScal( string StrSql )
		 * 功能:  取得记录中的第一行第一列的值 
		 * 参数:  string StrSql 要执行的查询sql语句 
		 * 返回:  object
		 *  例子： 
                   string sql="Select count(*) from table1 where id=1"
		           int count = Convert.ToInt32(new data().GetScal (sql));
		 **************************************************************/
		public object GetScal( string StrSql ) 
		{
			// Returns null when the query yields no rows, and DBNull when the first value is SQL
			// NULL. Convert.ToInt32(null) gives 0, but Convert.ToInt32(DBNull.Value) throws.
			return SqlHelper.ExecuteScalar( sqlconns,CommandType.Text,StrSql );
		}

		/***************************************************************
		 * 名称： public object GetScal(string Procname,SqlParameter[]para)
		 * 功能:  带参数的存储过程取出记录中的第一行第一列的值 
		 * 语法：同上一个函数
		 * 参数:  存储过程名Procname,参数集 para[]
		 * 返回:  object
		 **************************************************************/
		public object GetScal(string Procname,SqlParameter[] para) 
		{
			return SqlHelper.ExecuteScalar( sqlconns,Procname,para );
		}
		#endregion
		
		#region  SQL语句执行程序"ExecuteSQL()"
		/***************************************************************
		 * 名称：public int ExecuteSQL( string StrSql )
		 * 功能:运行 sql，返回受影响的行数
		 * 参数:string StrSql 执行的sql语句
		 *例子：
		 int rows=new data().ExecuteSQL ("INSERT INTO .....");
		 ****************************************************************/
        public int ExecuteSQL(string StrSql)
        {
            // The count is -1 for statements other than INSERT, UPDATE and DELETE, or when SET
            // NOCOUNT ON is in effect.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(sqlconns, System.Data.CommandType.Text, StrSql);
        }

		/***************************************************************
		 * 名称：public int ExecuteSQL( string Procname,SqlParameter[] para )
		 * 功能:运行存储过程，返回受影响的行数
		 * 参数:string Procname 要执行的存储过程名
		 * 参数集 para[]
		  例子 ：
		  参数集创建如上一个函数
		  int rows=new data().ExecuteSQL (Procname,para );
		 ****************************************************************/
		public int ExecuteSQL(string Procname,SqlParameter[] para )
		{
			return SqlHelper.ExecuteNonQuery( sqlconns,Procname,para );
		}
        public int ExecuteSql(string SQLString, string content)
        {
            using (SqlConnection connection = new SqlConnection(sqlconns))
            {
                SqlCommand cmd = new SqlCommand(SQLString, connection);
                System.Data.SqlClient.SqlParameter myParameter = new System.Data.SqlClient.SqlParameter("@content", System.Data.SqlDbType.NText);
                myParameter.Value = content;
                cmd.Parameters.Add(myParameter);
                try
                {
                    connection.Open();
                    return cmd.ExecuteNonQuery();
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    // Only the message is kept. The SqlException number and type do not reach the
                    // caller.
                    throw new Exception(e.Message);
                }
                finally
                {
                    cmd.Dispose();
                    connection.Close();
                }
            }
        }
        /// <summary>
        /// A null or empty parameter list is allowed, because PrepareCommand skips a null array.
        /// </summary>
        public int  ExecuteSql(string SQLString, params System.Data.SqlClient.SqlParameter[] cmdParms)
        {
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(sqlconns))
            {
                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, connection, null, SQLString, cmdParms);
                        int rows = cmd.ExecuteNonQuery();
                        // This detaches the caller's parameters so the same objects can be added
                        // to another command. A SqlParameter can belong to only one collection at
                        // a time.
                        cmd.Parameters.Clear();
                        return rows;
                    }
                    catch(System.Data.SqlClient.SqlException e)
                    {
                        throw new Exception(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// This opens the connection only if it is not already open. It always sets
        /// CommandType.Text and attaches a transaction only when one is given.
        /// </summary>
        private void PrepareCommand(System.Data.SqlClient.SqlCommand cmd, System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction trans, string cmdText, System.Data.SqlClient.SqlParameter[] cmdParms)
        {
            if (conn.State != ConnectionState.Open) conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            if (trans != null) cmd.Transaction = trans;
            cmd.CommandType = CommandType.Text;
            if (cmdParms != null)
            {
                foreach (System.Data.SqlClient.SqlParameter parameter in cmdParms)
                    cmd.Parameters.Add(parameter);

            }

        }
		#endregion

		#region 带参数的存储过程执行操作"ExecutePar()"
		/***************************************************************
		 * 名称：public void ExecutePar( string Procname,SqlParameter[] para )
		 * 功能:运行存储过程 
		 * 参数:string Procname 要执行的存储过程名
		 * 参数集 para[]
		  例子 ：
		  参数集创建如上一个函数
          new data().ExecutePar(“Procname”, para);
		 **************************************************************/
		public void ExecutePar(string Procname,SqlParameter[] para )
		{
			SqlConnection dbConn=new SqlConnection (sqlconns );
			dbConn.Open ();
			SqlCommand  dbCom=new SqlCommand ();
			dbCom.Connection =dbConn ;
			dbCom.CommandType =CommandType.StoredProcedure ;
			dbCom.CommandText =Procname;
			try
			{
				// para must not be null, since its Length is read here.
				for(int i=0;i<para.Length ;i++)
				{
					dbCom.Parameters.Add(para[i]);
				}
				dbCom.ExecuteNonQuery();
			}
			finally
			{
				dbConn.Close();
				dbCom.Dispose();
				dbConn.Dispose ();
			}
		}
		#endregion

		#region 填充数据集"FillDataSet()"
		/***************************************************************
		 * 名称：public void FillDataSet(string sql,DataSet ds,string name)
		 * 功能:执行查询sql，将结果填充到数据集中指定名称的表
		 * 参数:string sql 要执行的查询sql语句
		 * DataSet ds 要填充的数据集
		 * string name 表名
		 例子 ：
		  DataSet ds=new DataSet();
		  new data().FillDataSet ("Select * from table1",ds,"table1");
		 ****************************************************************/
		public void FillDataSet(string sql,DataSet ds,string name)
		{
			SqlConnection conn=new SqlConnection(sqlconns);
			// The connection is opened before Fill, so Fill leaves it open and it is closed
			// explicitly below.
			conn.Open();
			SqlCommand cmd = new SqlCommand();
			cmd.Connection =conn ;
			cmd.CommandText =sql ;
			SqlDataAdapter da=new SqlDataAdapter();
			da.SelectCommand = cmd;
			try
			{
				// If ds already has a table with this name, the rows are added to it rather than
				// replacing it.
				da.Fill (ds,name);
			}
			finally
			{
				conn.Close ();
				cmd.Dispose ();
				da.Dispose ();
				conn.Dispose ();
			}
		}
		#endregion

		#region [过滤html标记,将文字存入数据库]
		/// <summary>
		/// 去除html标记，超过18个字符时截取前15个字符并加"......"
		/// </summary>
		/// <param name="strHtml">含html标记的文字</param>
		public string StripHT(string strHtml)
		{
		
			// The non-greedy pattern removes each span from '<' to the nearest '>'. '.' does not
			// match a newline, so a tag split across lines is left in place.
			Regex  regex=new Regex ("<.+?>",RegexOptions.IgnoreCase); 
			string strOutput=regex.Replace(strHtml,""); 
			// Text of 18 characters or fewer is returned whole. For 20 characters, the result is
			// the first 15 plus "......", which is 21 characters.
			if(strOutput.Length>18)
			{
				return strOutput.Substring (0,15)+"......";
			}
			return strOutput;
		}
		#endregion
	}
}
