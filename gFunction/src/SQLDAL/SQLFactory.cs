/*
 * Runs SQL text against SQL Server through two connection strings from SQLHelper.CONN_SQL: the
 * default entry and, for methods ending in HW, the SQLConnStringHW entry. Each call opens its own
 * connection in a using block or hands it to a reader, so no transaction outlives one method call.
 * Write methods report results as strings: the affected-row count on success, or a message
 * starting with "Err:" on failure. Query methods return objects and rethrow SqlException as a
 * plain Exception. The static isConter flag is read before the string-returning writes and
 * GetDataSet; nothing in this class changes it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace SQLDAL
{
    /// <summary>
    /// 数据访问组件
    /// </summary>
    public partial class SQLFactory
    {
        #region SqlHelper

        #region 公用方法

        /// <summary>
        /// Shared by every instance and writable by any code. When false, ExecuteSQLTranHW,
        /// ExecuteSql(string), ExecuteSqlTran, ExecuteSqlTranHW and GetDataSet return without
        /// touching the database. ExecuteReader, GetSingle, GetSingleHW and ExecuteSql(string,
        /// string) do not read it.
        /// </summary>
        public static  bool isConter = true;/* 默认true:数据库连接正常、false：数据库连接不上。*/

        /// <summary>
        /// The SQLConnString entry, read when used.
        /// </summary>
        private static string connectionString { get { return SQLHelper.CONN_SQL(); } }

        /// <summary>
        /// The SQLConnStringHW entry of the *HW methods, read when used.
        /// </summary>
        private static string connectionString1 { get { return SQLHelper.CONN_SQL("SQLConnStringHW"); } }

        public static string GetStringFromDB(string sqlStr)
        {
            return string.Empty;
        }
        /// <summary>
        /// 执行数据库事务(在同一Connection下)
        /// </summary>
        /// <param name="sqlInfo">SQL语句,每句作为键 返回记录数作为值 以键值对方式存储集合</param>
        /// <returns></returns>
        public string ExecuteSQLTranHW(Hashtable sqlInfo)
        {
            if (!isConter) { return "Err:连接数据服务器失败，请检查服务器设置。"; }

            // Null or empty input is reported as an error string rather than as a count of 0.
            if (sqlInfo == null || sqlInfo.Count == 0) return "Err:传人的Hastable为空或长度为0";

            using (SqlConnection conn = new SqlConnection(connectionString1))
            {
                SqlTransaction trans = null;
                // count is overwritten by each executed entry. Hashtable enumeration does not
                // follow insertion order, so the returned value belongs to whichever statement the
                // enumeration reached last.
                int count = 0;
                try
                {
                    conn.Open();
                    trans = conn.BeginTransaction();
                    #region '--主导出程序--
                    // Each entry's key selects how its value, the SQL text, is run: keys 1 and 4
                    // through ExecuteNonQuery, key 3 through ExecuteScalar. Any other integer key
                    // is skipped, and a key that int.Parse rejects throws, which rolls back
                    // everything already run.
                    foreach (DictionaryEntry cmd in sqlInfo)
                    {
                        int result = int.Parse(cmd.Key.ToString());

                        if (result == 1)
                        {
                            count = SQLHelper.ExecuteNonQuery(trans, CommandType.Text, cmd.Value.ToString());
                        }
                        if (result == 3)
                        {
                            object o = SQLHelper.ExecuteScalar(trans, CommandType.Text, cmd.Value.ToString());
                            // A null scalar makes o.ToString() throw, and a non-integer result
                            // makes int.Parse throw; both land in the catch and roll the
                            // transaction back.
                            count = int.Parse(o.ToString());
                        }
                        if (result == 4)
                        {
                            count = SQLHelper.ExecuteNonQuery(trans, CommandType.Text, cmd.Value.ToString());
                        }
                    }
                    #endregion
                    // Commit comes only after every entry has run, so a failure in any one leaves
                    // none of them applied.
                    trans.Commit();
                    conn.Close();


                    return count.ToString();
                }
                catch (Exception e)
                {
                    // trans is still null when Open or BeginTransaction threw, so there is nothing
                    // to roll back. Every exception type is caught here, while the other
                    // string-returning methods catch only SqlException.
                    if (trans != null) trans.Rollback();
                    conn.Close();
                    return "Err:执行SQL出现错误，信息：" + e.Message;
                }
            }
        }
        #endregion 公用方法

        #region 方法
        /// <summary>
        /// 用执行的数据库连接字符串执行增、删、改,和存储过程命令，返回执行结果返回受影响函数
        /// </summary>
        /// <param name="SQLString"></param>
        /// <returns></returns>
        public string ExecuteSql(string SQLString)
        {
            if (!isConter) { return "Err:连接数据服务器失败，请检查服务器设置。"; }
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(SQLString, connection))
                {
                    try
                    {
                        connection.Open();
                        // Runs without a transaction. The returned string is the affected-row
                        // count, for example "3"; ExecuteNonQuery gives -1 for statements that
                        // report no count, such as a SELECT.
                        int rows = cmd.ExecuteNonQuery();

                        return rows.ToString();
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        // Only SqlException becomes an "Err:" string; any other exception reaches
                        // the caller.
                        return "Err:执行SQL出现错误，信息：" + e.Message;
                    }
                }
            }
        }

        /// <summary>
        /// 执行增删改
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <returns></returns>
        public string ExecuteSqlTran(string sqlStr)
        {
            if (!isConter) { return "Err:连接数据服务器失败，请检查服务器设置。"; }
            string result = "";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    SqlTransaction trans = conn.BeginTransaction();
                    // The statement runs under trans and is committed only if
                    // SQLHelper.ExecuteNonQuery returns without throwing.
                    int rows = SQLHelper.ExecuteNonQuery(trans, CommandType.Text, sqlStr);

                    trans.Commit();
                    result= rows.ToString();
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    // On SqlException the result becomes the "Err:" message and Commit is skipped;
                    // other exception types leave this method.
                    result= "Err:执行SQL出现错误，信息：" + e.Message;
                }
                finally
                {
                    conn.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// 执行增删改
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <returns></returns>
        public string ExecuteSqlTranHW(string sqlStr)
        {
            if (!isConter) { return "Err:连接数据服务器失败，请检查服务器设置。"; }
            string result = "";
            using (SqlConnection conn = new SqlConnection(connectionString1))
            {
                try
                {
                    conn.Open();
                    SqlTransaction trans = conn.BeginTransaction();
                    // Same steps as ExecuteSqlTran, but on the SQLConnStringHW connection through
                    // connectionString1.
                    int rows = SQLHelper.ExecuteNonQuery(trans, CommandType.Text, sqlStr);

                    trans.Commit();
                    result = rows.ToString();
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    result = "Err:执行SQL出现错误，信息：" + e.Message;
                }
                finally
                {
                    conn.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// 执行查询语句，返回SqlDataReader
        /// </summary>
        /// <param name="strSQL">查询语句</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader ExecuteReader(string strSQL)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand(strSQL, connection);
            try
            {
                connection.Open();
                // CommandBehavior.CloseConnection ties the connection to the reader. The caller
                // must close or dispose the returned reader, because nothing else here closes the
                // connection on success.
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                // Rethrowing as a new Exception keeps only the message text; the SqlException is
                // not attached as an inner exception.
                connection.Close();
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// 执行一条计算查询结果语句，返回查询结果（object）。
        /// </summary>
        /// <param name="SQLString">计算查询结果语句</param>
        /// <returns>查询结果（object）</returns> 
        public object GetSingle(string SQLString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(SQLString, connection))
                {
                    try
                    {
                        connection.Open();
                        object obj = cmd.ExecuteScalar();
                        // A missing row (null) and an SQL NULL (DBNull.Value) both come back as
                        // null, so callers cannot tell them apart.
                        if ((Object.Equals(obj, null)) || (Object.Equals(obj, DBNull.Value)))
                        {
                            return null;
                        }
                        else
                        {
                            return obj;
                        }
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        throw new Exception(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 执行一条计算查询结果语句异地，返回查询结果（object）。
        /// </summary>
        /// <param name="SQLString">计算查询结果语句</param>
        /// <returns>查询结果（object）</returns> 
        public object GetSingleHW(string SQLString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString1))
            {
                using (SqlCommand cmd = new SqlCommand(SQLString, connection))
                {
                    try
                    {
                        connection.Open();
                        // Same steps as GetSingle, but on the SQLConnStringHW connection.
                        object obj = cmd.ExecuteScalar();
                        if ((Object.Equals(obj, null)) || (Object.Equals(obj, DBNull.Value)))
                        {
                            return null;
                        }
                        else
                        {
                            return obj;
                        }
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        throw new Exception(e.Message);
                    }
                }
            }
        }
        /// <summary>
        /// 执行查询语句，返回DataSet
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(string SQLString)
        {
            // Returns null instead of an empty DataSet when isConter is false. Exceptions from
            // Open or Fill are not caught here.
            if (!isConter) { return null; }
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                DataSet ds = new DataSet();
                    connection.Open();
                    SqlDataAdapter command = new SqlDataAdapter(SQLString, connection);
                    // Fill adds a single table named "ds"; Trade.Encoder reads it as Tables[0].
                    command.Fill(ds, "ds");
                return ds;
            }
        }
        #endregion
        #region 事务处理

        /// <summary>
        /// 执行带一个存储过程参数的的SQL语句。
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        /// <param name="content">参数内容,比如一个字段是格式复杂的文章，有特殊符号，可以通过这个方式添加</param>
        /// <returns>影响的记录数</returns>
        public int ExecuteSql(string SQLString, string content)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(SQLString, connection);
                // SQLString must name @content for the value to be used. Passed as a parameter,
                // quotes and other special characters in content are not read as SQL.
                System.Data.SqlClient.SqlParameter myParameter = new System.Data.SqlClient.SqlParameter("@content", SqlDbType.NText);
                myParameter.Value = content;
                cmd.Parameters.Add(myParameter);
                try
                {
                    connection.Open();
                    int rows = cmd.ExecuteNonQuery();
                    // Unlike ExecuteSql(string), the count comes back as an int, and SqlException
                    // is thrown rather than returned.
                    return rows;
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
        }

        #endregion

        #endregion
    }
}
