/*
 * Checks a MySQL connection, fills a DataSet from a query and runs batches of statements, all on
 * the connection string SQLHelper.CONN_SQL builds from the MySQLConnString entry. Each call opens
 * its own connection and closes it before returning, so no state is kept between calls. Both
 * ExecSQL overloads go through RunInTransaction. It runs the statements in order on one
 * transaction and sums their affected-row counts.
 */
using System;
using System.Data;
using MySqlConnector;
using SQLDAL;

namespace MySqlDAL
{
    /// <summary>
    /// SQLFactory's MySQL twin, on the MySQLConnString entry (pwd decrypted as CONN_SQL does).
    /// </summary>
    public class MySqlFactory
    {
        public MySqlFactory()
        {
        }

        private static string CONN_MYSQL()
        {
            return SQLHelper.CONN_SQL("MySQLConnString");
        }

        public bool IsCanConnected()
        {
            MySqlConnection cnn = new MySqlConnection();
            try
            {
                cnn.ConnectionString = CONN_MYSQL();
                cnn.Open();
                return true;
            }
            catch
            {
                // Any failure is reported as false instead of being thrown, from building the
                // connection string through to opening the connection.
                return false;
            }
            finally
            {
                cnn.Close();
            }
        }

        public DataSet GetDataSet(string MyText)
        {
            DataSet ds = new DataSet();
            using (MySqlConnection cnn = new MySqlConnection(CONN_MYSQL()))
            {
                cnn.Open();
                MySqlDataAdapter adapter = new MySqlDataAdapter(new MySqlCommand(MyText, cnn));
                // Fill puts each result set the text returns into its own table of ds, named
                // Table, Table1 and so on.
                adapter.Fill(ds);
                return ds;
            }
        }

        public int ExecSQL(string MyText)
        {
            return RunInTransaction(new string[] { MyText });
        }

        public int ExecSQL(string[] tSQLs)
        {
            return RunInTransaction(tSQLs);
        }

        /// <summary>
        /// Runs the statements in one transaction: all of them, or none when one fails.
        /// </summary>
        private int RunInTransaction(string[] tSQLs)
        {
            using (MySqlConnection conn = new MySqlConnection(CONN_MYSQL()))
            {
                conn.Open();
                using (MySqlTransaction trans = conn.BeginTransaction())
                {
                    int iRowsAffect = 0;
                    try
                    {
                        foreach (string sqltext in tSQLs)
                        {
                            // Null or empty entries are skipped, so { "A", "", "B" } runs two
                            // statements. An empty array commits an empty transaction and returns
                            // 0.
                            if (string.IsNullOrEmpty(sqltext))
                                continue;
                            // Counts add up across statements: 3 rows updated, then 2 deleted,
                            // gives 5.
                            iRowsAffect += new MySqlCommand(sqltext, conn, trans).ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                    catch (Exception)
                    {
                        // Undoes every statement already run in this batch, then rethrows so the
                        // caller sees the original exception.
                        trans.Rollback();
                        throw;
                    }
                    return iRowsAffect;
                }
            }
        }
    }
}
