/*
 * Routes SQL text to one of three back ends, chosen on every call by cnnUsed, which reads the
 * "cnnUsed" entry from the executable's configuration file. The value "SQLConnString" sends work
 * to SQLDAL.SQLFactory and "MySQLConnString" to MySqlDAL.MySqlFactory. Any other value falls
 * through to an OLE DB connection built from ADOHelper.CONN_ACCESS. The class holds no fields, so
 * the configuration is reread on each call and a change to it applies to the next call. On the OLE
 * DB path, writes run inside a transaction that is committed on success and rolled back and
 * rethrown on error.
 */
using System;
using System.Reflection;
using System.Data;
using System.Configuration;
using System.Data.OleDb;

namespace ADODAL
{
    public class ADOFactory
    {
        public ADOFactory()
        {

        }
        /// <summary>
        /// Reports whether the configured back end can be reached. On the OLE DB path, any
        /// exception from setting the connection string or opening the connection gives false
        /// instead of propagating.
        /// </summary>
        public bool IsCanConnected()
        {
            switch (cnnUsed())
            {
                case "SQLConnString":
                    SQLDAL.SQLFactory sql = new SQLDAL.SQLFactory();
                    return sql.IsCanConnected();

                case "MySQLConnString":
                    MySqlDAL.MySqlFactory mySql = new MySqlDAL.MySqlFactory();
                    return mySql.IsCanConnected();
                default:
                    OleDbConnection conn = new OleDbConnection();
                    try
                    {
                        conn.ConnectionString = ADOHelper.CONN_ACCESS();
                        conn.Open();
                        return true;
                    }
                    catch
                    {
                        return false;                        
                    }
                    finally
                    {
                        // This runs on both outcomes, including after the true result has been
                        // chosen, so the probe connection never stays open.
                        conn.Close();
                    }
            }
        }

        /// <summary>
        /// The SQL Server and MySQL cases return from inside the switch, so control reaches the OLE
        /// DB code below only for other cnnUsed values.
        /// </summary>
        public DataSet GetDataSet(string MyText)
        {
            try
            {
                switch (cnnUsed())
                {
                    case "SQLConnString":
                        SQLDAL.SQLFactory sql = new SQLDAL.SQLFactory();
                        return sql.GetDataSet(MyText);
                    case "MySQLConnString":
                        MySqlDAL.MySqlFactory mySql = new MySqlDAL.MySqlFactory();
                        return mySql.GetDataSet(MyText);
                }
            }
            catch (System.Exception)
            {
                throw;
            }

            DataSet ds = new DataSet();
            OleDbConnection conn = new OleDbConnection();
            try
            {
                conn.ConnectionString = ADOHelper.CONN_ACCESS();
                conn.Open();
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = conn;
                cmd.CommandText = MyText;
                cmd.CommandType = CommandType.Text;
                OleDbDataAdapter objDA = new OleDbDataAdapter(cmd);                        
                // Fill adds one table to the DataSet for each result set the command produces. A
                // statement with no result set leaves the DataSet empty.
                objDA.Fill(ds);
                return ds;
            }
            catch(System.Exception ex)
            {
                throw ex;                       
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// The entry's ConnectionString is used as a back-end selector rather than as a real
        /// connection string. If the "cnnUsed" entry is absent, the indexer returns null and
        /// reading ConnectionString throws NullReferenceException.
        /// </summary>
        public string cnnUsed()
        {
            //application path
            string path = Assembly.GetEntryAssembly().Location;

            //open
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            //configuration section
            ConnectionStringsSection csSection = config.GetSection("connectionStrings") as ConnectionStringsSection;

            //connection name
            return csSection.ConnectionStrings["cnnUsed"].ConnectionString;
           
        }

        /// <summary>
        /// Always uses the OLE DB connection string without consulting cnnUsed. The caller gets the
        /// live reader and must close it.
        /// </summary>
        public OleDbDataReader GetRecordset(CommandType cmdType, string cmdText, params OleDbParameter[] cmdParms)
        {
            return ADOHelper.ExecuteReader(ADOHelper.CONN_ACCESS(), cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// For MySQL this delegates to ExecSQL rather than to a method named UpdateRecordset. The
        /// result is whatever count the chosen back end reports.
        /// </summary>
        public int UpdateRecordset(string MyText)
        {
            int i = 0;
            switch (cnnUsed())
            {
                case "SQLConnString":
                    SQLDAL.SQLFactory sql = new SQLDAL.SQLFactory();
                    i= sql.UpdateRecordset(MyText);
                    break;

                case "MySQLConnString":
                    MySqlDAL.MySqlFactory mySql = new MySqlDAL.MySqlFactory();
                    i= mySql.ExecSQL(MyText);
                    break;
                default:
                    using (OleDbConnection conn =  new OleDbConnection(ADOHelper.CONN_ACCESS()))
                    {
                        conn.Open();
                        using (OleDbTransaction trans = conn.BeginTransaction())
                        {
                            try
                            {
                                // The statement runs on the transaction's own connection. Commit
                                // happens only after it returns, so a throwing statement leaves
                                // nothing applied.
                                int val = ADOHelper.ExecuteNonQuery(trans, CommandType.Text, MyText, null);
                                // The count is copied into i only after Commit succeeds. If the
                                // commit throws, the rollback below runs and the method rethrows
                                // without returning.
                                trans.Commit();
                                i = val;
                            }
                            catch (Exception e)
                            {
                                trans.Rollback();                                
                                throw e;
                            }
                        }
                    }
                    break;
            }
            return i;
        }

        /// <summary>
        /// Same flow as UpdateRecordset. The only difference is the outer catch, which rethrows
        /// open failures unchanged.
        /// </summary>
        public int ExecSQL(string MyText)
        {
           
            int i = 0;
            switch (cnnUsed())
            {
                case "SQLConnString":
                    SQLDAL.SQLFactory sql = new SQLDAL.SQLFactory();
                    i = sql.ExecSQL(MyText);
                    break;
                case "MySQLConnString":
                    MySqlDAL.MySqlFactory mySql = new MySqlDAL.MySqlFactory();
                    i = mySql.ExecSQL(MyText);
                    break;
                default:
                    using (OleDbConnection conn = new OleDbConnection(ADOHelper.CONN_ACCESS()))
                    {
                        try
                        {
                            conn.Open();
                            using (OleDbTransaction trans = conn.BeginTransaction())
                            {
                                try
                                {
                                    int val = ADOHelper.ExecuteNonQuery(trans, CommandType.Text, MyText, null);
                                    trans.Commit();
                                    i = val;
                                }
                                catch (Exception e)
                                {
                                    trans.Rollback();
                                    throw e;
                                }
                            }
                        }
                        catch (Exception e)
                        {                           
                            throw e;
                        }
                    }
                    break;

            }
            return i;
        }

         /// <summary>
         /// Runs every statement in one shared transaction, so the batch succeeds or fails as a
         /// whole. It returns the summed affected-row counts. For example, statements affecting 2,
         /// 0 and 5 rows return 7. An empty array commits nothing and returns 0.
         /// </summary>
         public int ExecSQL(string[] tSQLs)
        {
            int i = 0;
            switch (cnnUsed())
            {
                case "SQLConnString":
                    SQLDAL.SQLFactory sql = new SQLDAL.SQLFactory();
                    i = sql.ExecSQL(tSQLs);
                    break;

                case "MySQLConnString":
                    MySqlDAL.MySqlFactory mySql = new MySqlDAL.MySqlFactory();
                    i = mySql.ExecSQL(tSQLs);
                    break;
                default:
                    using (OleDbConnection conn =new OleDbConnection(ADOHelper.CONN_ACCESS()))
                    {
                        conn.Open();
                        using (OleDbTransaction trans = conn.BeginTransaction())
                        {
                            int val = 0;
                            try
                            {
                                foreach (string t in tSQLs)
                                {
                                    // Null or empty entries are skipped rather than sent to the
                                    // provider. An array of only blanks therefore commits an empty
                                    // transaction and returns 0.
                                    if (string.IsNullOrEmpty(t)) { continue; }
                                    val += ADOHelper.ExecuteNonQuery(trans, CommandType.Text, t, null);
                                }
                                trans.Commit();
                            }
                            catch (Exception e)
                            {
                                // One failing statement undoes the earlier ones in the batch too.
                                // The exception then propagates, so no partial count is ever
                                // returned.
                                trans.Rollback();
                                val = 0;
                                throw e;
                            }
                            i = val;
                        }
                    }
                    break;
            }
            return i;
        }
    }
}
