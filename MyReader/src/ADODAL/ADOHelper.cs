/*
 * Runs OLE DB commands for the connection string stored under AccessConnString in the executable's
 * config file. Both execute methods build their command through PrepareCommand, which opens the
 * connection if it is not open, attaches any transaction and adds the parameters. Both clear the
 * parameters once the command has run. ExecuteNonQuery uses the open connection of a transaction
 * the caller owns, while ExecuteReader opens a connection of its own and hands its closing to the
 * returned reader.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Configuration;

namespace ADODAL
{
    /// <summary>
    /// SQLHelper's OLE DB twin, on the AccessConnString entry.
    /// </summary>
    public abstract class ADOHelper
    {
        public static string CONN_ACCESS()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ConnectionStringsSection constrSection = config.GetSection("connectionStrings") as ConnectionStringsSection;
            // When the config has no entry of that name, the indexer gives null and this line
            // throws NullReferenceException.
            return constrSection.ConnectionStrings["AccessConnString"].ConnectionString;
        }

        public static int ExecuteNonQuery(OleDbTransaction trans, CommandType cmdType, string cmdText, params OleDbParameter[] cmdParms)
        {
            OleDbCommand cmd = new OleDbCommand();
            PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, cmdParms);
            int val = cmd.ExecuteNonQuery();
            // Clearing lets the caller reuse its parameter objects, since ADO.NET throws when a
            // parameter still held by this collection is added to another command.
            cmd.Parameters.Clear();
            return val;
        }

        public static OleDbDataReader ExecuteReader(string connString, CommandType cmdType, string cmdText, params OleDbParameter[] cmdParms)
        {
            OleDbCommand cmd = new OleDbCommand();
            OleDbConnection conn = new OleDbConnection(connString);
            try
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, cmdParms);
                // With CloseConnection, closing the reader also closes conn, so the caller must
                // close or dispose the reader.
                OleDbDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return dr;
            }
            catch
            {
                // No reader owns the connection yet, so it is closed here before the exception
                // goes on.
                conn.Close();
                throw;
            }
        }

        private static void PrepareCommand(OleDbCommand cmd, OleDbConnection conn, OleDbTransaction trans, CommandType cmdType, string cmdText, OleDbParameter[] cmdParms)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = cmdType;
            if (cmdParms != null)
            {
                foreach (OleDbParameter parameter in cmdParms)
                    cmd.Parameters.Add(parameter);
            }
        }
    }
}
