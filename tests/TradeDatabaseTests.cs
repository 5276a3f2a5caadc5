/*
 * Checks that the commands built from database tables produce the same decoded data field in
 * gFunction's Trade and in MyReader's two Encoder overloads. Each test inserts rows with Db.Run,
 * encodes a command whose snr argument selects the row, decodes the frame and compares the hex. A
 * last test switches the edition and checks the text ParseOperaCode returns for an operation code.
 */
extern alias gf;
using System;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The commands both parts' Trade build from tables: gFunction's through SQLFactory, MyReader's
    /// through ADOFactory (cnnUsed = SQLConnString).
    /// </summary>
    public class TradeDatabaseTests
    {
        public TradeDatabaseTests()
        {
            // xUnit builds a new instance for every test, so all four tables are emptied before
            // each one and rows from one test never reach another.
            Db.Run("Delete from sTimeArea", "Delete from sTimeAreaExpand", "Delete from sHoliday", "Delete from mDoorOftenStatus");
        }

        /// <summary>The decoded data field (command byte first) of each part's frame.</summary>
        private static string[] Data(byte txcode, int snr)
        {
            // The data array is thrown away; gFunction's encoder is paired with decoder 0 and both
            // MyReader overloads with decoder 1.
            byte[] data;
            return new[]
            {
                TradeTests.Decode(new gf::gFunction.Trade().Encoder(12345, txcode, snr, null), 12345, out data, 0),
                TradeTests.Decode(new gFunction.Trade().Encoder(12345, txcode, snr, null, ""), 12345, out data, 1),
                TradeTests.Decode(new gFunction.Trade().Encoder(12345, txcode, snr, null), 12345, out data, 1),
            };
        }

        [Fact]
        public void Time_zone_packs_week_mask_and_periods_up_to_the_first_00_00()
        {
            Db.Run("Insert into sTimeArea(ID, TimeNum, Holiday, Week1, Week2, Week3, Week4, Week5, Week6, Week7, " +
                   "sTime1, eTime1, sTime2, eTime2, sTime3, eTime3, sTime4, eTime4, sTime5, eTime5, sTime6, eTime6, sTime7, eTime7) " +
                   "Values(1, 3, 1, 1, 1, 1, 1, 1, 0, 0, '1900-01-01 08:00', '1900-01-01 12:00', '1900-01-01 13:30', '1900-01-01 17:45', " +
                   "'1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 18:00', '1900-01-01 19:00', '1900-01-01 00:00', '1900-01-01 00:00', " +
                   "'1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00')");
            // The third period is 00:00, so the fourth (18:00–19:00) is dropped. The five unsent
            // periods are zero-filled: 5 × 4 bytes = 40 hex digits. 0x9F fits Week1–Week5 set in
            // the low bits with Holiday in the top bit.
            string expected = "15039F0000" + "08001200" + "13301745" + new string('0', 40);
            Assert.All(Data(0x15, 1), d => Assert.Equal(expected, d));
        }

        [Fact]
        public void Expanded_time_zone_sends_32_periods()
        {
            var sql = new StringBuilder("Insert into sTimeAreaExpand Values(2, 4");
            // The last digit cycles with i % 10, so the 32 periods are not all alike and a
            // repeated or missing one changes the result.
            for (int i = 0; i < 32; i++) sql.Append(", '08:30-17:3" + (i % 10) + "'");
            Db.Run(sql.Append(")").ToString());
            // 95 is the command, followed by 04, the row's second value; each period is then
            // packed as its eight digits without the colons or dash.
            var expected = new StringBuilder("9504");
            for (int i = 0; i < 32; i++) expected.Append("0830173" + (i % 10));
            Assert.All(Data(0x95, 2), d => Assert.Equal(expected.ToString(), d));
        }

        [Fact]
        public void Holiday_and_door_often_open_rows()
        {
            Db.Run("Insert into sHoliday Values(3, '2024-05-01', '2024-10-07')",
                   "Insert into mDoorOftenStatus Values(4, 3, 20991231, 1)");
            // The holiday row becomes month and day of both dates (0501, 1007). The door row
            // becomes its other three values: 03, 20991231 and 01.
            Assert.All(Data(0x19, 3), d => Assert.Equal("1905011007", d));
            Assert.All(Data(0x1F, 4), d => Assert.Equal("1F032099123101", d));

            byte[] data = null;
            // With a data array passed in, the table row is not used: the decoded field is the
            // command followed by those six bytes.
            new gFunction.Trade().Decoder(new gFunction.Trade().Encoder(12345, 0x1F, 4, new byte[] { 1, 2, 3, 4, 5, 6 }), 12345, ref data);
            Assert.Equal("1F010203040506", TradeTests.Hex(data));
        }

        [Fact]
        public void ParseOperaCode_wording_follows_the_edition()
        {
            // The same code 5 gives different text under edition 78786 and 7878. Only MyReader's
            // part is checked for an unknown code, which comes back as its number in text.
            Db.SetEdition("78786");
            Assert.Equal("上锁", new gf::gFunction.Trade().ParseOperaCode(5));
            Assert.Equal("上锁", new gFunction.Trade().ParseOperaCode(5));
            Db.SetEdition("7878");
            Assert.Equal("胁迫码开门", new gf::gFunction.Trade().ParseOperaCode(5));
            Assert.Equal("胁迫码开门", new gFunction.Trade().ParseOperaCode(5));
            Assert.Equal("99", new gFunction.Trade().ParseOperaCode(99));
        }
    }
}
