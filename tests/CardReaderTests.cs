/*
 * Drives the card-reader wrappers csRD800, Reader and EnumSerialPort and checks their return
 * values: opening a port and reading the card serial, writing and reading blocks under a sector
 * key, changing a sector key, and listing serial ports. Each csRD800 test makes its own reader on
 * port 100, the port these tests expect to open, while CardSerial is the serial every successful
 * read must report. Tests that set environment variables clear them in finally, so later tests see
 * the default behaviour.
 */
extern alias gf;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using MyReader;

namespace Tests
{
    /// <summary>
    /// csRD800, Reader and EnumSerialPort through the native stand-ins beside the test program.
    /// </summary>
    public class CardReaderTests
    {
        /// <summary>
        /// Serial every successful card read must report; the key-change test also formats it as
        /// eight hex digits for the user-key derivation.
        /// </summary>
        private const int CardSerial = 305419896;
        /// <summary>
        /// Sector key used for reads and writes before any change; after dc_changeb3 it must stop
        /// working on that sector.
        /// </summary>
        private const string NewKey = "FFFFFFFFFFFF";

        [Fact]
        public void RD800_opens_on_its_port_and_reads_the_card_serial()
        {
            // A negative IcDevCpu means the open failed: port 5 is expected to fail and port 100
            // to succeed.
            Assert.True(new csRD800(5, 115200).IcDevCpu < 0);
            var rd = new csRD800(100, 115200);
            Assert.True(rd.IcDevCpu > 0);
            int snr = 0;
            Assert.Equal(0, rd.dc_card(0, ref snr));
            Assert.Equal(CardSerial, snr);
            Assert.Equal(0, rd.dc_reset());
            byte rlen = 0, type = 0;
            byte[] buf = new byte[128];
            // The type-AB query and the CPU command link are both expected to fail here, reported
            // as nonzero.
            Assert.NotEqual(0, rd.dc_cardAB(ref rlen, ref buf, ref type));
            Assert.NotEqual(0, rd.dc_pro_commandlink(2, new byte[] { 0, 0x84 }, ref rlen, ref buf, 7, 56));

            // ReSet_RD800M leaves IcDevCpu at -1, and dc_reStart must reopen the port and bring it
            // back positive.
            rd.ReSet_RD800M();
            Assert.Equal(-1, rd.IcDevCpu);
            rd.dc_reStart();
            Assert.True(rd.IcDevCpu > 0);
        }

        [Fact]
        public void Blocks_read_back_under_the_right_key_only()
        {
            var rd = new csRD800(100, 115200);
            byte[] data = Encoding.ASCII.GetBytes("0123456789ABCDEF");
            // Reads and writes answer with text: the data or a success message, or an Err: prefix
            // with the reason.
            Assert.Equal("写扇区信息成功！", rd.dc_Write_Data(2, NewKey, 1, data));
            byte[] back = new byte[16];
            Assert.Equal("0123456789ABCDEF", rd.dc_Read_Data(2, NewKey, 1, ref back));
            // A wrong key fails at verification, while a malformed key such as XYZ fails earlier,
            // when the key is loaded.
            Assert.Equal("Err:扇区密码验证错误！", rd.dc_Read_Data(2, "A0A1A2A3A4A5", 1, ref back));
            Assert.Equal("Err:扇区密码下载错误！", rd.dc_Write_Data(2, "XYZ", 1, data));
        }

        [Fact]
        public void Changed_key_replaces_the_old_one()
        {
            var rd = new csRD800(100, 115200);
            // The user key comes from a PIN and sixteen hex digits, the card serial as eight
            // digits then eight zeros; it is then split into six bytes for keyA.
            string userKey = DES.GetUserKey("1234", CardSerial.ToString("X8") + "00000000");
            byte[] keyA = Enumerable.Range(0, 6).Select(i => Convert.ToByte(userKey.Substring(i * 2, 2), 16)).ToArray();
            // The string 0 means success; afterwards the old key fails on sector 3 and the derived
            // key reads it.
            Assert.Equal("0", rd.dc_changeb3(3, NewKey, keyA, 0, 0, 0, 1, 0x69, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }));
            byte[] back = new byte[16];
            Assert.Equal("Err:扇区密码验证错误！", rd.dc_Read_Data(3, NewKey, 0, ref back));
            Assert.False(rd.dc_Read_Data(3, userKey, 0, ref back).StartsWith("Err:"));
            // Changing again with the old key now fails, and the error text carries the sector
            // number.
            Assert.Equal("Err:扇区3密码验证错误！", rd.dc_changeb3(3, NewKey, keyA, 0, 0, 0, 1, 0x69, keyA));
        }

        [Fact]
        public void Reader_answers_on_its_port()
        {
            Assert.True(gf::gFunction.Reader.TestReader(1, 9600));
            Assert.False(gf::gFunction.Reader.TestReader(2, 9600));
            int snr = 0;
            Assert.True(gf::gFunction.Reader.GetSnr(1, 9600, ref snr));
            Assert.Equal(CardSerial, snr);
            Assert.False(gf::gFunction.Reader.GetSnr(3, 9600, ref snr));
            // MWRF32_NOCARD makes GetSnr report no card even on the working port.
            Environment.SetEnvironmentVariable("MWRF32_NOCARD", "1");
            try
            {
                Assert.False(gf::gFunction.Reader.GetSnr(1, 9600, ref snr));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MWRF32_NOCARD", null);
            }
        }

        [Fact]
        public void Serial_ports_are_the_machines_ttyS_devices()
        {
            // Every /dev/ttyS<n> is expected as COM<n+1>, sorted by number, so ttyS0 becomes COM1.
            string[] expected = Directory.GetFiles("/dev", "ttyS*").Select(f => int.Parse(Path.GetFileName(f).Substring(4)))
                .OrderBy(n => n).Select(n => "COM" + (n + 1)).ToArray();
            string[] ports = gf::gFunction.EnumSerialPort.ListSerialPorts();
            // A machine with no ttyS devices yields COM1 alone.
            Assert.Equal(expected.Length == 0 ? new[] { "COM1" } : expected, ports);

            // Only the printer port LPT1: is there: the list falls back to COM1.
            Environment.SetEnvironmentVariable("WINSPOOL_DEV", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "no-tty")).FullName);
            try
            {
                Assert.Equal(new[] { "COM1" }, gf::gFunction.EnumSerialPort.ListSerialPorts());
            }
            finally
            {
                // Cleared so later tests enumerate the real devices again.
                Environment.SetEnvironmentVariable("WINSPOOL_DEV", null);
            }
        }
    }
}
