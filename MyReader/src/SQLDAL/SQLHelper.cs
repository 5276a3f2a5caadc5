/*
 * Static ADO.NET helpers for SQL Server. CONN_SQL reads a named connection string from the
 * executable's configuration and decrypts its pwd value. The ExecuteNonQuery, ExecuteScalar and
 * ExecuteReader overloads take a connection string, an open connection or a transaction, and all
 * build their command through PrepareCommand. A synchronized table caches parameter arrays by key
 * and hands out clones.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Collections;
using gFunction;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Reflection;
using System.Windows.Forms;
using System.Data.Common;


namespace SQLDAL
{
    public abstract class SQLHelper
    {
        /// <summary>
        /// Hashtable.Synchronized makes single reads and writes thread-safe across callers.
        /// </summary>
        private static Hashtable parmCache = Hashtable.Synchronized(new Hashtable());

        public static string CONN_SQL()
        {
            return CONN_SQL("SQLConnString");
        }

        /// <summary>
        /// The connection-string entry of that name, its pwd decrypted.
        /// </summary>
        public static string CONN_SQL(string entryName)
        {
            string exeFile = System.Reflection.Assembly.GetEntryAssembly().Location;

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ConnectionStringsSection constrSection = config.GetSection("connectionStrings") as ConnectionStringsSection;

            // A missing entry makes the indexer return null and so raises a
            // NullReferenceException.
            string[] sList = constrSection.ConnectionStrings[entryName].ConnectionString.Split(';');
            string rStr = "";

            // A segment is changed only when its untrimmed key is "pwd" in any letter case and its
            // value is non-blank. Every segment gets a ';' appended, so "Server=a;Pwd=x" becomes
            // "Server=a;Pwd=", then the decrypted value, then ";". A string already ending in ';'
            // ends in ";;".
            for (int i = 0; i < sList.Length; i++)
            {
                if (sList[i].Split('=')[0].ToLower().Equals("pwd") && sList[i].Split('=')[1].Trim().Length > 0)
                    sList[i] = sList[i].Split('=')[0] + "=" + EncryptDecrypt.Decrypt(sList[i].Split('=')[1]);
                rStr += sList[i] + ";";
            }
            return rStr;
        }
        public static int ExecuteNonQuery(string connString, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand();
            // The using block closes the connection that PrepareCommand opened.
            using (SqlConnection conn = new SqlConnection(connString))
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, cmdParms);
                int val = cmd.ExecuteNonQuery();
                // Clearing detaches the SqlParameter objects, because a parameter can belong to
                // only one command's collection at a time; callers can then reuse them.
                cmd.Parameters.Clear();
                return val;
            }
        }

        /// <summary>
        /// The connection is opened if needed but left open; the caller owns it.
        /// </summary>
        public static int ExecuteNonQuery(SqlConnection conn, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand();
            PrepareCommand(cmd, conn, null, cmdType, cmdText, cmdParms);
            int val = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            return val;
        }

        public static int ExecuteNonQuery(SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand();
            // Runs on the transaction's own connection and enlists in the transaction.
            PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, cmdParms);
            int val = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            return val;
        }

        public static object ExecuteScalar(SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand();
            PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, cmdParms);
            object val = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            return val;
        }

        public static SqlDataReader ExecuteReader(string connString, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand();
            // Not in a using block, because the returned reader closes the connection through
            // CommandBehavior.CloseConnection. The connection is closed here only when preparing
            // or executing fails, before rethrowing.
            SqlConnection conn = new SqlConnection(connString);

            try
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, cmdParms);
                SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return dr;
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        public static object ExecuteScalar(string connString, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {

            SqlCommand cmd = new SqlCommand();

            using (SqlConnection conn = new SqlConnection(connString))
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, cmdParms);
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return val;
            }
        }

        public static object ExecuteScalar(SqlConnection conn, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand();
            PrepareCommand(cmd, conn, null, cmdType, cmdText, cmdParms);
            object val = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            return val;
        }

        public static void CacheParameters(string cacheKey, params SqlParameter[] cmdParms)
        {
            // Overwrites any array stored under the same key; the array itself is stored, not a
            // copy.
            parmCache[cacheKey] = cmdParms;
        }

        public static SqlParameter[] GetCachedParameters(string cacheKey)
        {
            SqlParameter[] cachedParms = (SqlParameter[])parmCache[cacheKey];
            if (cachedParms == null)
                return null;
            // Clones each parameter so callers can set values and add them to commands without
            // touching the cached ones; an unknown key returns null.
            SqlParameter[] clonedParms = new SqlParameter[cachedParms.Length];
            for (int i = 0, j = cachedParms.Length; i < j; i++)
                clonedParms[i] = (SqlParameter)((ICloneable)cachedParms[i]).Clone();

            return clonedParms;
        }

        private static void PrepareCommand(SqlCommand cmd, SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            // Opens the connection only when it is not already open, so a caller's open connection
            // is reused.
            if (conn.State != ConnectionState.Open)
                conn.Open();

            cmd.Connection = conn;
            cmd.CommandText = cmdText;

            if (trans != null)
                cmd.Transaction = trans;

            cmd.CommandType = cmdType;

            // A null array, as the SQLFactory calls pass, adds no parameters.
            if (cmdParms != null)
            {
                foreach (SqlParameter parameter in cmdParms)
                {
                    cmd.Parameters.Add(parameter);
                }
            }
        }
    }
}
