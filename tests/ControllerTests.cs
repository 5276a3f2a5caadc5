/*
 * Exercises the controller links, gFunction's ToSocket and ToCom and the main ToSocket, against
 * ControllerStandIn, which listens on a loopback port with a given inner version and optional user
 * name and password. Every test builds a command for terminal 10001 with Trade.Encoder and checks
 * the reply through Trade.Decoder, expecting 0533. For the main ToSocket the tests check when it
 * logs in (the controller sees FF) and logs out (it sees 00), and how it reads and writes the
 * sTerminal row. The constructor empties sTerminal so no stored login or version carries over, and
 * each test uses its own port.
 */
extern alias gf;
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;
using MyTrans2013;

namespace Tests
{
    /// <summary>
    /// Both parts' ToSocket and gFunction's ToCom against the controller stand-in.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Terminal every command is addressed to and every reply is decoded against.
        /// </summary>
        private const int Terminal = 10001;

        public ControllerTests()
        {
            Db.Run("Delete from sTerminal");
        }

        /// <summary>
        /// Returns Decoder's answer text for a reply; the decoded data bytes are thrown away.
        /// </summary>
        private static string Answer(byte[] reply)
        {
            byte[] data = null;
            return new gFunction.Trade().Decoder(reply, Terminal, ref data);
        }

        private static byte[] Command()
        {
            // Builds a new frame on each call, so two calls give frames of equal content and
            // length.
            return new gFunction.Trade().Encoder(Terminal, 0x24, 5, null, "");
        }

        [Fact]
        public void gFunction_ToSocket_exchanges_frames()
        {
            using (new ControllerStandIn(15001, "0102"))
            {
                var s = new gf::MyTrans2013.ToSocket();
                Assert.True(s.csjConnectSocket("127.0.0.1", 15001));
                // The three-argument send returns the reply bytes, while the one-argument send
                // returns the count of bytes written.
                Assert.Equal("0533", Answer(s.csjSendTrans(Terminal, Command(), 2)));
                Assert.Equal(Command().Length, s.csjSendTrans(Command()));
                s.csjDisConnectSocket();
            }
            // Once the controller is disposed, the port refuses the connection.
            Assert.False(new gf::MyTrans2013.ToSocket().csjConnectSocket("127.0.0.1", 15001));
        }

        [Fact]
        public void Connects_without_login_to_an_older_controller()
        {
            using (var c = new ControllerStandIn(15002, "0102"))
            {
                var s = new ToSocket();
                // With empty user and password on a 0102 controller, connect reads the version but
                // never sends FF, and disconnect never sends 00.
                Assert.True(s.csjConnectSocket("127.0.0.1", 15002, Terminal, "", ""));
                Assert.Equal("0102", s.xInnerVersion);
                Assert.False(c.Seen("FF"));
                byte[] reply = null;
                s.csjSendTrans(Command(), ref reply);
                Assert.Equal("0533", Answer(reply));
                s.csjDisConnectSocket();
                Assert.False(c.Seen("00"));

                // The two-argument connect asks terminal 0 for its version.
                var first = new ToSocket();
                Assert.True(first.csjConnectSocket("127.0.0.1", 15002));
                Assert.Equal("0102", first.xInnerVersion);
                first.csjDisConnectSocket();
            }
            // After disposal the five-argument connect also reports failure.
            Assert.False(new ToSocket().csjConnectSocket("127.0.0.1", 15002, Terminal, "", ""));
        }

        [Fact]
        public void Logs_in_to_a_controller_that_wants_it_and_wraps_its_frames()
        {
            using (var c = new ControllerStandIn(15003, "2503", "door", "s3cret"))
            {
                var s = new ToSocket();
                // On 2503 with matching credentials frames are wrapped: after connecting and one
                // exchange, _CommID ends at 2 and _TerminalSnr holds the controller's serial.
                Assert.True(s.csjConnectSocket("127.0.0.1", 15003, Terminal, "door", "s3cret"));
                Assert.Equal("2503", s.xInnerVersion);
                Assert.Equal("0533", Answer(s.csjSendTrans(Terminal, Command(), 1)));
                Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 2 }, s._CommID);
                Assert.Equal(ControllerStandIn.TerminalSnr, TradeTests.Hex(s._TerminalSnr));
                s.csjDisConnectSocket();
                // Logout can arrive after disconnect returns, so Until polls for it.
                Assert.True(ControllerStandIn.Until(() => c.Seen("00")));

                var other = new ToSocket();
                // A wrong password makes connect fail; disconnecting afterwards must not throw.
                Assert.False(other.csjConnectSocket("127.0.0.1", 15003, Terminal, "door", "wrong"));
                other.csjDisConnectSocket();
            }
        }

        [Fact]
        public void Disconnect_logs_out_of_a_controller_whose_version_has_a_letter()
        {
            using (var c = new ControllerStandIn(15008, "2A03"))
            {
                var s = new ToSocket();
                // With version 2A03, connect succeeds with admin credentials although the
                // controller was given none, and login and logout are still sent.
                Assert.True(s.csjConnectSocket("127.0.0.1", 15008, Terminal, "admin", "123456"));
                Assert.True(ControllerStandIn.Until(() => c.Seen("FF")));
                s.csjDisConnectSocket();
                Assert.True(ControllerStandIn.Until(() => c.Seen("00")));
            }
        }

        [Fact]
        public void Login_comes_from_sTerminal_and_the_version_goes_back_to_it()
        {
            var encrypt = new Func<string, string>(gf::gFunction.EncryptDecrypt.Encrypt);
            // The user name is stored with a trailing space and the password as two encrypted
            // halves joined; the three-argument connect must still log in as door with s3cret.
            Db.Run("Insert into sTerminal(TerminalNum, UserName, UserPwd) Values(" + Terminal + ", 'door ', '" + encrypt("s3c") + encrypt("ret") + "')");
            using (new ControllerStandIn(15004, "2503", "door", "s3cret"))
            {
                var s = new ToSocket();
                Assert.True(s.csjConnectSocket("127.0.0.1", 15004, Terminal));
                Assert.Equal("s3cret", s._UserPwd);
                s.csjDisConnectSocket();
            }
            // After disconnect the controller's version is written back to the sTerminal row.
            Assert.Equal("2503", Db.Rows("Select InnerVersion from sTerminal").Rows[0][0]);

            using (new ControllerStandIn(15005, "0102"))
            {
                // With _TerminalNum set, the two-argument connect and getInnerVersion store 0102
                // over the earlier 2503.
                var s = new ToSocket { _TerminalNum = Terminal };
                Assert.True(s.csjConnectSocket("127.0.0.1", 15005));
                Assert.Equal("0102", s.getInnerVersion(Terminal));
                s.csjDisConnectSocket();
            }
            Assert.Equal("0102", Db.Rows("Select InnerVersion from sTerminal").Rows[0][0]);
        }

        [Fact]
        public void A_silent_controller_keeps_the_version_stored_in_sTerminal()
        {
            Db.Run("Insert into sTerminal(TerminalNum, InnerVersion) Values(" + Terminal + ", '0103')");
            // This listener accepts but never answers; recTimeOut of 200 keeps the version query
            // short, and xInnerVersion falls back to the stored 0103.
            var silent = new TcpListener(IPAddress.Loopback, 15006);
            silent.Start();
            try
            {
                var s = new ToSocket { recTimeOut = 200 };
                Assert.True(s.csjConnectSocket("127.0.0.1", 15006, Terminal, "", ""));
                Assert.Equal("0103", s.xInnerVersion);
                s.csjDisConnectSocket();
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void ToCom_exchanges_frames_over_a_serial_port()
        {
            using (var c = new ControllerStandIn(15007, "0102"))
            {
                // Links serial port 7 to the controller's TCP port so ToCom reaches it.
                c.LinkSerialPort(7, 15007);
                var com = new gf::MyTrans2013.ToCom();
                // The port keeps its reader when a read times out with nothing to read, and after a reply.
                Assert.True(com.ComOpen(7, 9600, 200));
                // Half a second idle against a 200 ms read timeout.
                System.Threading.Thread.Sleep(500);
                Assert.Equal("0533", Answer(com.SendMsgNoClose(Command(), 3)));
                System.Threading.Thread.Sleep(500);
                Assert.Equal("0533", Answer(com.SendMsgNoClose(Command(), 3)));
                // Opening the port again must succeed, and SendMsg then gives the same answer.
                Assert.True(com.ComOpen(7, 9600, 3000));
                Assert.Equal("0533", Answer(com.SendMsg(Command(), 3)));
                com.ComClose();
                // Port 99 has no device behind it, so opening fails.
                Assert.False(com.ComOpen(99, 9600, 3000));
            }
        }
    }
}
