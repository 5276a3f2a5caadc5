/*
 * Tests SQLFactory, SQLHelper and ADOFactory's SQL Server path, each test starting with sHoliday
 * empty. The methods fail in two ways: ExecSQL, UpdateRecordset and GetDataSet throw SqlException,
 * while ExecuteSql, ExecuteSqlTran and the HW methods return text starting with Err:. Tests that
 * change a connection entry or the static isConter switch restore them in finally, because both
 * outlast the test.
 */
extern alias gf;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Xunit;
using gf::SQLDAL;

namespace Tests
{
    /// <summary>
    /// SQLFactory, SQLHelper and ADOFactory's SQL Server branch, through the SQL Server stand-in.
    /// </summary>
    public class SqlServerTests
    {
        private readonly SQLFactory dal = new SQLFactory();

        public SqlServerTests()
        {
            Db.Run("Delete from sHoliday");
        }

        private static int Count()
        {
            return Db.Rows("Select * from sHoliday").Rows.Count;
        }

        [Fact]
        public void Connects_only_where_the_server_is()
        {
            Assert.True(dal.IsCanConnected());
            Assert.True(new ADODAL.ADOFactory().IsCanConnected());
            // Port 1 has no server, so both factories fail to connect and a transaction returns
            // Err: text instead of throwing.
            string old = Db.SetEntry("SQLConnString", "server=127.0.0.1,1;database=door;uid=sa;pwd=" + gf::gFunction.EncryptDecrypt.Encrypt("x"));
            try
            {
                Assert.False(dal.IsCanConnected());
                Assert.False(new ADODAL.ADOFactory().IsCanConnected());
                Assert.StartsWith("Err:", dal.ExecuteSqlTran("Delete from sHoliday"));
            }
            finally
            {
                Db.SetEntry("SQLConnString", old);
            }
        }

        [Fact]
        public void An_unreachable_second_server_comes_back_as_Err_text()
        {
            // Only the HW entry is broken, and both HW methods must report it as text.
            string old = Db.SetEntry("SQLConnStringHW", "server=127.0.0.1,1;database=door;uid=sa;pwd=");
            try
            {
                Assert.StartsWith("Err:", dal.ExecuteSQLTranHW(new Hashtable { { 1, "Delete from sHoliday" } }));
                Assert.StartsWith("Err:", dal.ExecuteSqlTranHW("Delete from sHoliday"));
            }
            finally
            {
                Db.SetEntry("SQLConnStringHW", old);
            }
        }

        [Fact]
        public void ExecSQL_sums_a_batch_and_rolls_it_all_back_on_a_failure()
        {
            Assert.Equal(1, dal.ExecSQL("Insert into sHoliday(ID) Values(1)"));
            // The empty statement is skipped; 3 is 1 insert plus 2 updated rows.
            Assert.Equal(3, dal.ExecSQL(new[] { "Insert into sHoliday(ID) Values(2)", "", "Update sHoliday Set EndDate = '2024-01-02'" }));
            // The insert of ID 3 is rolled back with the failing statement, leaving two rows.
            Assert.Throws<SqlException>(() => dal.ExecSQL(new[] { "Insert into sHoliday(ID) Values(3)", "Insert into nowhere Values(1)" }));
            Assert.Equal(2, Count());
            Assert.Equal(2, dal.UpdateRecordset("Update sHoliday Set StartDate = '2024-01-01'"));
            Assert.Throws<SqlException>(() => dal.ExecSQL("Update nowhere Set x = 1"));

            DataTable dt = dal.GetDataSet("Select * from sHoliday Order by ID").Tables[0];
            // GetDataSet names its table ds.
            Assert.Equal("ds", dt.TableName);
            Assert.Equal(new DateTime(2024, 1, 2), dt.Rows[1]["EndDate"]);
            Assert.Throws<SqlException>(() => dal.GetDataSet("Select * from nowhere"));
        }

        [Fact]
        public void Parameters_go_with_the_statement()
        {
            Db.Run("Insert into sHoliday(ID, StartDate) Values(7, '2024-05-01')", "Insert into sHoliday(ID) Values(8)");
            // @ID is bound to 7, so exactly one row comes back, with its date.
            using (SqlDataReader dr = dal.GetRecordset(CommandType.Text, "Select ID, StartDate from sHoliday Where ID = @ID", new SqlParameter("@ID", 7)))
            {
                Assert.True(dr.Read());
                Assert.Equal(7, dr.GetInt32(0));
                Assert.Equal(new DateTime(2024, 5, 1), dr.GetDateTime(1));
                Assert.False(dr.Read());
            }
            // The second argument binds to @content, so the quotes inside need no escaping.
            Assert.Equal(1, dal.ExecuteSql("Insert into sOperator(OperaRole, OperaOperation) Values('9', @content)", "长文本 'quoted'"));
            Assert.Equal("长文本 'quoted'", dal.GetSingle("Select OperaOperation from sOperator Where OperaRole = '9'"));
            Db.Run("Delete from sOperator");
        }

        [Fact]
        public void String_results_report_rows_or_an_Err_text()
        {
            // Row counts come back as strings.
            Assert.Equal("1", dal.ExecuteSql("Insert into sHoliday(ID) Values(1)"));
            Assert.Equal("1", dal.ExecuteSqlTran("Insert into sHoliday(ID) Values(2)"));
            Assert.Equal("2", dal.ExecuteSqlTranHW("Update sHoliday Set EndDate = '2024-01-01'"));
            Assert.StartsWith("Err:执行SQL出现错误", dal.ExecuteSql("Insert into nowhere Values(1)"));
            Assert.StartsWith("Err:执行SQL出现错误", dal.ExecuteSqlTran("Insert into nowhere Values(1)"));
            // Scalars are expected boxed as long here, 2L and not 2.
            Assert.Equal(2L, dal.GetSingle("Select count(*) from sHoliday"));
            Assert.Equal(2L, dal.GetSingleHW("Select max(ID) from sHoliday Where ID < 100"));
            // No matching row gives null from both scalar methods.
            Assert.Null(dal.GetSingle("Select ID from sHoliday Where ID = 99"));
            Assert.Null(dal.GetSingleHW("Select EndDate from sHoliday Where ID = 99"));
            using (SqlDataReader dr = dal.ExecuteReader("Select ID from sHoliday Order by ID"))
            {
                Assert.True(dr.Read());
                Assert.Equal(1, dr[0]);
            }
            // ExecuteReader fails with a plain Exception, not a SqlException.
            Assert.Throws<Exception>(() => dal.ExecuteReader("Select * from nowhere"));
        }

        [Fact]
        public void TranHW_runs_codes_1_3_4_and_rolls_back_on_a_null_scalar()
        {
            // Codes 1 and 4 run as statements; code 3 returns its scalar as text, here the count
            // 2.
            Assert.Equal("1", dal.ExecuteSQLTranHW(new Hashtable { { 1, "Insert into sHoliday(ID) Values(1)" }, { 4, "Insert into sHoliday(ID) Values(2)" } }));
            Assert.Equal("2", dal.ExecuteSQLTranHW(new Hashtable { { 3, "Select count(*) from sHoliday" } }));
            // A code-3 query with no row fails the whole batch: the insert of 5 is rolled back and
            // the count stays at 2.
            string err = dal.ExecuteSQLTranHW(new Hashtable { { 1, "Insert into sHoliday(ID) Values(5)" }, { 3, "Select ID from sHoliday Where ID = 99" } });
            Assert.StartsWith("Err:执行SQL出现错误", err);
            Assert.Equal(2, Count());
            // An empty Hashtable is refused with its own error text.
            Assert.Equal("Err:传人的Hastable为空或长度为0", dal.ExecuteSQLTranHW(new Hashtable()));
        }

        [Fact]
        public void While_isConter_is_false_nothing_connects()
        {
            string old = Db.SetEntry("SQLConnString", "server=127.0.0.1,1;database=door;uid=sa;pwd=");
            // isConter is static, so false reaches every SQLFactory until reset: calls return the
            // connection-failure text or a null DataSet.
            SQLFactory.isConter = false;
            try
            {
                Assert.StartsWith("Err:连接数据服务器失败", dal.ExecuteSqlTran("Delete from sHoliday"));
                Assert.StartsWith("Err:连接数据服务器失败", dal.ExecuteSQLTranHW(new Hashtable { { 1, "Delete from sHoliday" } }));
                Assert.Null(dal.GetDataSet("Select * from sHoliday"));
            }
            finally
            {
                SQLFactory.isConter = true;
                Db.SetEntry("SQLConnString", old);
            }
        }

        [Fact]
        public void CONN_SQL_decrypts_only_the_pwd_and_the_cache_hands_out_clones()
        {
            // Only pwd is decrypted, and the HW entry has the same contents, so both strings
            // match.
            Assert.Equal("server=127.0.0.1,14330;database=door;uid=sa;pwd=door123;", SQLHelper.CONN_SQL());
            Assert.Equal(SQLHelper.CONN_SQL(), SQLHelper.CONN_SQL("SQLConnStringHW"));

            var p = new SqlParameter("@ID", 5);
            SQLHelper.CacheParameters("holiday", p);
            SqlParameter[] got = SQLHelper.GetCachedParameters("holiday");
            // The cache hands back a different object with the same name and value, and an unknown
            // key gives null.
            Assert.NotSame(p, got[0]);
            Assert.Equal("@ID", got[0].ParameterName);
            Assert.Equal(5, got[0].Value);
            Assert.Null(SQLHelper.GetCachedParameters("none"));
        }

        [Fact]
        public void ADOFactory_sends_each_call_to_SQL_Server()
        {
            var ado = new ADODAL.ADOFactory();
            // cnnUsed names the entry in use, here SQLConnString.
            Assert.Equal("SQLConnString", ado.cnnUsed());
            Assert.Equal(1, ado.ExecSQL("Insert into sHoliday(ID) Values(1)"));
            // The batch count sums rows: 1 insert plus 1 updated row.
            Assert.Equal(2, ado.ExecSQL(new[] { "Insert into sHoliday(ID) Values(2)", "Update sHoliday Set EndDate = '2024-01-01' Where ID = 1" }));
            Assert.Equal(2, ado.UpdateRecordset("Update sHoliday Set StartDate = '2024-01-01'"));
            Assert.Equal(2, ado.GetDataSet("Select * from sHoliday").Tables[0].Rows.Count);
            // On this path errors throw SqlException.
            Assert.Throws<SqlException>(() => ado.GetDataSet("Select * from nowhere"));
        }
    }
}
