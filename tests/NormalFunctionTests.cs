/*
 * Tests NormalFunction's database jobs against SQL Server: importing sVersion.ini, probing tables
 * and columns, and reading sSystemPara, sTxcodeModel and sOperator. The constructor empties the
 * five tables the tests write, so each test starts with no version, settings, terminals, models or
 * operators.
 */
extern alias gf;
using System.Diagnostics;
using System.IO;
using Xunit;
using NormalFunction = gf::gFunction.NormalFunction;

namespace Tests
{
    /// <summary>
    /// NormalFunction's database jobs through the SQL Server stand-in.
    /// </summary>
    public class NormalFunctionTests
    {
        /// <summary>
        /// The file GetVersion imports; the test expects it deleted afterwards.
        /// </summary>
        private const string VersionIni = @"c:\sVersion.ini";
        private readonly NormalFunction nf = new NormalFunction();

        public NormalFunctionTests()
        {
            Db.Run("Delete from sVersion", "Delete from sSystemPara", "Delete from sTerminal", "Delete from sTxcodeModel", "Delete from sOperator");
        }

        /// <summary>
        /// Under Mono, File.Exists looks for the literal name c:\sVersion.ini in the working
        /// directory while opening maps it to c:/sVersion.ini: a link from the one to the other
        /// serves both, and deleting removes the link.
        /// </summary>
        private static void WriteVersionIni(string text)
        {
            Directory.CreateDirectory("c:");
            File.WriteAllText("c:/sVersion.ini", text);
            // Waits for ln to finish so the link exists before GetVersion looks for the file.
            Process.Start(new ProcessStartInfo("ln", "-sf c:/sVersion.ini \"c:\\sVersion.ini\"") { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void GetVersion_imports_sVersion_ini_once_and_names_the_edition()
        {
            // An older enabled 7878 row exists; importing 78786 must leave a single enabled row,
            // named by its edition text, and delete the file.
            Db.Run("Insert into sVersion(xVer, xRemark, xEnabled) Values('7878', 'old', 1)");
            WriteVersionIni("[sVersion]\r\nxVersion=78786\r\nxRemark=仓\r\n");
            Assert.Equal("78786-智能仓管理软件 @绿色版", nf.GetVersion());
            Assert.False(File.Exists(VersionIni));
            Assert.Single(Db.Rows("Select * from sVersion Where xEnabled <> 0").Rows);

            // Importing 7878 again adds a row rather than reusing the old one, so the table holds
            // two.
            WriteVersionIni("[sVersion]\r\nxVersion=7878\r\n");
            Assert.Equal("7878-标准门禁管理软件 @绿色版", nf.GetVersion());
            Assert.Equal(2, Db.Rows("Select * from sVersion").Rows.Count);

            Db.SetEdition("5555");
            // A version without an edition name is shown with its remark instead.
            Assert.Equal("5555-remark", nf.GetVersion());
            Db.Run("Delete from sVersion");
            // With no rows GetVersion returns the empty string.
            Assert.Equal("", nf.GetVersion());
        }

        [Fact]
        public void Table_and_column_probes()
        {
            Assert.True(nf.HaveExpandTimeArea());
            Assert.True(nf.HaveDuressCard());
            Assert.True(nf.HaveTxcode());
            Assert.True(nf.HaveGroupDoor());
            // Dropping sGroupDoor flips the probe; finally recreates it so other tests keep
            // finding it.
            Db.Run("Drop table sGroupDoor");
            try
            {
                Assert.False(nf.HaveGroupDoor());
            }
            finally
            {
                Db.Run("Create table sGroupDoor (ID int)");
            }
            // Column names match in any case: id and startdate are found, while Name is not a
            // column.
            Assert.True(nf.haveOneColumn("sSystemParameter", "id"));
            Assert.False(nf.haveOneColumn("sSystemParameter", "Name"));
            Assert.True(nf.haveOneColumn("sHoliday", "startdate"));
        }

        [Fact]
        public void System_settings_come_from_the_first_row_or_default_off()
        {
            Assert.False(nf.enFirstCard());
            Assert.False(nf.enClearWarrant());
            Assert.Equal(0, nf.getDeviceJoinType());
            // The settings, in column order: first-card 1, clear 0, join type 2.
            Db.Run("Insert into sSystemPara Values(1, 0, 2)");
            Assert.True(nf.enFirstCard());
            Assert.False(nf.enClearWarrant());
            Assert.Equal(2, nf.getDeviceJoinType());
        }

        [Fact]
        public void CheckTxcode_follows_the_terminal_model()
        {
            Db.Run("Insert into sTerminal(TerminalNum, ModelCode) Values(10001, '')",
                   "Insert into sTerminal(TerminalNum, ModelCode) Values(10002, 'M1')",
                   "Insert into sTerminal(TerminalNum, ModelCode) Values(10003, 'M2')",
                   "Insert into sTxcodeModel Values('M1', '0x0A,0x1f')");
            // An empty model code and an unknown terminal both allow every code.
            Assert.True(nf.CheckTxcode(10001, 0x55));
            Assert.True(nf.CheckTxcode(10009, 0x55));
            // M1 lists 0x0A and 0x1f as text; 0x1F matches in either case and 0x0B is refused,
            // while M2, with no model row, allows all.
            Assert.True(nf.CheckTxcode(10002, 0x0A));
            Assert.True(nf.CheckTxcode(10002, 0x1F));
            Assert.False(nf.CheckTxcode(10002, 0x0B));
            Assert.True(nf.CheckTxcode(10003, 0x0B));
        }

        [Fact]
        public void isOperable_reads_the_first_role_1_operator()
        {
            Assert.False(nf.isOperable(1));
            // Flags are read by position from 1: with 1,0,1, operations 1 and 3 are allowed and 2
            // is not.
            Db.Run("Insert into sOperator Values('1', '1,0,1')");
            Assert.True(nf.isOperable(1));
            Assert.False(nf.isOperable(2));
            Assert.True(nf.isOperable(3));
        }
    }
}
