/*
 * Exercises the libraries from the command line. It prints the string from gFunction's GetVersion,
 * reached through the extern alias gf, and the serial ports. Then it connects to the controller
 * given by IP, port and terminal, sends two commands through Send and disconnects. Last, it asks
 * the RD800 reader for a card serial. A failure clears ok but the later steps still run. The exit
 * code is 0 when all steps succeed, 1 when any fails, and 2 for a wrong argument count.
 */
extern alias gf;
using System;
using MyTrans2013;

namespace Example
{
    /// <summary>
    /// A caller of the two libraries: prints the edition and the serial ports, sets a controller's
    /// clock and time zone 1, and reads the card serial on the RD800 reader.
    /// Usage: Example.exe CONTROLLER-IP PORT TERMINAL
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe CONTROLLER-IP PORT TERMINAL");
                return 2;
            }
            string ip = args[0];
            // int.Parse throws on a non-numeric port or terminal, so such input ends in an
            // exception rather than the usage message.
            int port = int.Parse(args[1]);
            int terminal = int.Parse(args[2]);
            bool ok = true;

            Console.WriteLine("Edition: " + new gf::gFunction.NormalFunction().GetVersion());
            string[] ports = gf::gFunction.EnumSerialPort.ListSerialPorts();
            Console.WriteLine("Serial ports: " + (ports == null ? "none" : string.Join(", ", ports)));

            var link = new ToSocket();
            if (link.csjConnectSocket(ip, port, terminal))
            {
                Console.WriteLine("Controller " + ip + ":" + port + ": connected, version " + link.xInnerVersion);
                // The non-short-circuit &= still sends the second command after the first fails,
                // and keeps ok false from then on.
                ok &= Send(link, terminal, 0x1C, 0, "Set clock (0x1C)");
                ok &= Send(link, terminal, 0x15, 1, "Set time zone 1 (0x15)");
                link.csjDisConnectSocket();
            }
            else
            {
                Console.WriteLine("Controller " + ip + ":" + port + ": FAILED to connect or log in");
                ok = false;
            }

            var reader = new MyReader.csRD800(100, 115200);
            int snr = 0;
            // The && skips dc_card when IcDevCpu is not positive. A return of 0 counts as success,
            // and snr then holds the serial, printed as eight hex digits.
            if (reader.IcDevCpu > 0 && reader.dc_card(0, ref snr) == 0)
                Console.WriteLine("Card serial: " + snr.ToString("X8"));
            else
            {
                Console.WriteLine("Card reader: FAILED, no reader or no card");
                ok = false;
            }
            // Reached whether or not a card was read, so the reader is reset on both paths.
            reader.ReSet_RD800M();
            return ok ? 0 : 1;
        }

        private static bool Send(ToSocket link, int terminal, byte txcode, int snr, string what)
        {
            var trade = new gFunction.Trade();
            byte[] frame = trade.Encoder(terminal, txcode, snr, null, link.xInnerVersion);
            byte[] reply = link.csjSendTrans(terminal, frame, 3);
            byte[] data = null;
            // A missing reply gets a text starting with Err:, so it fails the same test as a
            // decoded error.
            string answer = reply == null ? "Err:no answer" : trade.Decoder(reply, terminal, ref data);
            Console.WriteLine(what + ": sent " + BitConverter.ToString(frame) + ", answer " + answer);
            return !answer.StartsWith("Err:");
        }
    }
}
