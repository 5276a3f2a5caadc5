/*
 * Helpers the tests share: Run and Rows go through SQLFactory, so they reach whichever database
 * its connection entries name, while Entry and SetEntry read and rewrite connection strings in the
 * test program's own config file. SetEntry saves to disk and hands back the old value, which
 * callers restore in finally or Dispose.
 */
extern alias gf;
using System.Configuration;
using System.Data;
using gf::SQLDAL;

namespace Tests
{
    /// <summary>
    /// Test set-up on the database the stand-ins serve, and switches of the config entries.
    /// </summary>
    public static class Db
    {
        public static void Run(params string[] sqls)
        {
            foreach (string sql in sqls) new SQLFactory().ExecSQL(sql);
        }

        public static void SetEdition(string xVer)
        {
            // Leaves exactly one enabled sVersion row, the edition GetVersion should then report.
            Run("Delete from sVersion", "Insert into sVersion(xVer, xRemark, xEnabled) Values('" + xVer + "', 'remark', 1)");
        }

        public static DataTable Rows(string sql)
        {
            // Returns only the first table of the result.
            return new SQLFactory().GetDataSet(sql).Tables[0];
        }

        public static string Entry(string name)
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings[name].ConnectionString;
        }

        /// <summary>Saves a connection-string entry; returns its old value.</summary>
        public static string SetEntry(string name, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string old = config.ConnectionStrings.ConnectionStrings[name].ConnectionString;
            config.ConnectionStrings.ConnectionStrings[name].ConnectionString = value;
            // Saved to the config file on disk, so the change lasts until the caller writes the
            // old value back.
            config.Save();
            return old;
        }
    }
}
