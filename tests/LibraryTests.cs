/*
 * Covers the library code that needs no server or device: the HW32 list kept in Setup.ini, company
 * info from that file, the EncryptDecrypt and DES helpers, the wrapped frame evneVo builds and
 * parses, and ToCSV export from a DataTable and a DataGridView. The constructor deletes Setup.ini,
 * so each test starts with no file and GetHW32List seeds its default list.
 */
extern alias gf;
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Xunit;
using NormalFunction = gf::gFunction.NormalFunction;

namespace Tests
{
    /// <summary>
    /// The jobs that need no server or device: Setup.ini settings, the DES helpers, the wrapped
    /// frames and the CSV export.
    /// </summary>
    public class LibraryTests
    {
        public LibraryTests()
        {
            File.Delete(TradeTests.SetupIni);
        }

        [Fact]
        public void HW32_list_is_seeded_then_set_and_matched_exactly()
        {
            // With no file the default list is returned and written under HW32List.
            Assert.Equal("700B,710B,7201", NormalFunction.GetHW32List());
            Assert.Contains("HW32List=700B,710B,7201", File.ReadAllText(TradeTests.SetupIni));
            Assert.True(NormalFunction.inTheHW32List("710B"));
            // Matching is exact and case-sensitive, so 710b is not found.
            Assert.False(NormalFunction.inTheHW32List("710b"));

            NormalFunction.SetHW32List("A001,A002");
            Assert.True(NormalFunction.inTheHW32List("A002"));
            // SetHW32List replaces the whole list, so an old entry no longer matches.
            Assert.False(NormalFunction.inTheHW32List("700B"));
        }

        [Fact]
        public void Company_info_reads_its_section_whatever_the_case_and_keeps_other_lines()
        {
            // The section name is lower case, there are spaces around = and a comment line;
            // GetCompanyInfo joins fields with #, the last two empty here.
            File.WriteAllText(TradeTests.SetupIni, "; setup\r\n[companyinfo]\r\ncompanyid = 42\r\nCompanyName=Door Co\r\n[HW32]\r\nHW32List=700B\r\n");
            Assert.Equal("42#Door Co##", new NormalFunction().GetCompanyInfo());
            NormalFunction.SetHW32List("710B");
            // Rewriting HW32 keeps the comment and the other section's lines as written.
            string text = File.ReadAllText(TradeTests.SetupIni);
            Assert.Contains("; setup", text);
            Assert.Contains("companyid = 42", text);
            Assert.Equal("710B", NormalFunction.GetHW32List());
        }

        [Fact]
        public void EncryptDecrypt_round_trips_and_DES_keys_match_openssl()
        {
            // A fixed ciphertext for a known input, then a round trip through non-ASCII text.
            Assert.Equal("EADBBA91187004F1", gf::gFunction.EncryptDecrypt.Encrypt("door123"));
            Assert.Equal("门禁 door", gf::gFunction.EncryptDecrypt.Decrypt(gf::gFunction.EncryptDecrypt.Encrypt("门禁 door")));
            // Worked out with: openssl enc -des-cbc -K <key> -iv 0 (first 16 hex digits of each step).
            Assert.Equal("E9565913D054", MyReader.DES.GetSecKey0("0102030405060708"));
            Assert.Equal("EE0ADA0503AC", MyReader.DES.GetUserKey("1234", "0102030405060708"));
        }

        [Fact]
        public void Wrapped_frame_counts_CommID_up_and_reads_back()
        {
            // The last byte starts at its maximum, so the increment must carry into the byte
            // before it.
            byte[] commID = { 0, 0, 0, 0, 0, 0, 0, 0xFF };
            byte[] snr = new byte[16]; snr[15] = 9;
            byte[] frame = new gFunction.Trade().Encoder(12345, 0x24, 5, null);
            // 0x2503 is the controller version; the header is 02 03 00 and then the length, 24
            // bytes of wrapping plus the frame.
            byte[] wrapped = new jaldeTro.evneVo().GetSendDataBuff(frame, snr, ref commID, 0x2503);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 0 }, commID);
            Assert.Equal(new byte[] { 0x02, 0x03, 0x00, (byte)(24 + frame.Length) }, new[] { wrapped[0], wrapped[1], wrapped[2], wrapped[3] });

            // Parsing with the same version gives back the incremented CommID, the serial and the
            // original frame.
            var back = new jaldeTro.evneVo().GetRecvDataBuff(wrapped, wrapped.Length, 0x2503);
            Assert.Equal(commID, back.CommID);
            Assert.Equal(snr, back.TerminalSnr);
            Assert.Equal(frame, back.RealDataBuff);
        }

        [Fact]
        public void CSV_export_of_a_table_and_of_a_grid_with_its_visible_columns()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out.csv");
            DataTable dt = new DataTable();
            dt.Columns.Add("Card"); dt.Columns.Add("Name");
            dt.Rows.Add("0001", "Li"); dt.Rows.Add("0002", "Wang, \"Jr\"");
            var csv = new gf::MyTrans2013.ToCSV();
            // The headers replace the column names; a field with a comma or quote is quoted and
            // its quotes doubled.
            Assert.True(csv.WriteCSV(file, false, dt, new[] { "卡号", "姓名" }));
            Assert.Equal(new[] { "卡号,姓名", "0001,Li", "0002,\"Wang, \"\"Jr\"\"\"" }, File.ReadAllLines(file));

            using (DataGridView grid = new DataGridView())
            {
                grid.AllowUserToAddRows = false;
                grid.Columns.Add("a", "A"); grid.Columns.Add("b", "B"); grid.Columns.Add("c", "C");
                grid.Columns[1].Visible = false;
                grid.Rows.Add("1,5", "2", "3");
                // true appends to the file, and hidden column B is left out of both the header and
                // the row.
                Assert.True(csv.WriteCSV(file, true, grid));
            }
            Assert.Equal(new[] { "卡号,姓名", "0001,Li", "0002,\"Wang, \"\"Jr\"\"\"", "A,C", "\"1,5\",3" }, File.ReadAllLines(file));
            // A path under a file cannot be created, so WriteCSV reports false instead of
            // throwing.
            Assert.False(csv.WriteCSV(Path.Combine(file, "no", "such.csv"), false, dt, new[] { "x" }));
        }
    }
}
