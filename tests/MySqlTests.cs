/*
 * Runs ADOFactory against MariaDB by pointing the cnnUsed entry at MySQLConnString for the life of
 * each test instance and restoring it in Dispose. Each instance empties sHoliday first, so counts
 * and IDs start from nothing. The last test checks that Trade reads its holidays from the database
 * ADOFactory is set to.
 */
extern alias gf;
using System;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ADOFactory with cnnUsed = MySQLConnString, on the MariaDB the test command starts.
    /// </summary>
    public class MySqlTests : IDisposable
    {
        private readonly ADODAL.ADOFactory ado = new ADODAL.ADOFactory();
        private readonly string oldUsed;

        public MySqlTests()
        {
            // Set before any query so this instance's calls go to MariaDB.
            oldUsed = Db.SetEntry("cnnUsed", "MySQLConnString");
            ado.ExecSQL(new[] { "Delete from sHoliday" });
        }

        public void Dispose()
        {
            Db.SetEntry("cnnUsed", oldUsed);
        }

        [Fact]
        public void Connects_only_where_the_server_is()
        {
            Assert.True(ado.IsCanConnected());
            // Port 1 has no server; pwd is given encrypted, like the other entries.
            string old = Db.SetEntry("MySQLConnString", "server=127.0.0.1;port=1;database=door;uid=door;pwd=" + gf::gFunction.EncryptDecrypt.Encrypt("door123"));
            try
            {
                Assert.False(ado.IsCanConnected());
            }
            finally
            {
                Db.SetEntry("MySQLConnString", old);
            }
        }

        [Fact]
        public void Statements_run_in_one_transaction_and_rows_come_back()
        {
            Assert.Equal(1, ado.ExecSQL("Insert into sHoliday(ID) Values(1)"));
            // The null entry is skipped, and the count is the sum of rows: 1 insert plus 2 updated
            // rows gives 3.
            Assert.Equal(3, ado.ExecSQL(new[] { "Insert into sHoliday(ID) Values(2)", null, "Update sHoliday Set EndDate = '2024-01-02'" }));
            // The failing statement takes the insert of ID 3 down with it, so only two rows
            // remain.
            Assert.ThrowsAny<Exception>(() => ado.ExecSQL(new[] { "Insert into sHoliday(ID) Values(3)", "Insert into nowhere Values(1)" }));
            Assert.Equal(2, ado.UpdateRecordset("Update sHoliday Set StartDate = '2024-01-01'"));
            Assert.ThrowsAny<Exception>(() => ado.ExecSQL("Insert into nowhere Values(1)"));

            var rows = ado.GetDataSet("Select * from sHoliday Order by ID").Tables[0].Rows;
            Assert.Equal(2, rows.Count);
            Assert.Equal(new DateTime(2024, 1, 2), rows[1]["EndDate"]);
            Assert.ThrowsAny<Exception>(() => ado.GetDataSet("Select * from nowhere"));
        }

        [Fact]
        public void Trade_builds_the_holiday_frame_from_MariaDB()
        {
            // Row 3 runs from May 1 to Oct 7, and the decoded data must carry those dates as 05 01
            // and 10 07.
            ado.ExecSQL("Insert into sHoliday Values(3, '2024-05-01', '2024-10-07')");
            byte[] data = null;
            new gFunction.Trade().Decoder(new gFunction.Trade().Encoder(12345, 0x19, 3, null, ""), 12345, ref data);
            Assert.Equal("1905011007", TradeTests.Hex(data));
        }
    }
}
