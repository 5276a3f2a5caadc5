// Stand-in for an access controller, a device that is not here. It listens on TCP 127.0.0.1 and
// serves each connection in turn: it reads B7 frames (BE BF / BE BD escaped, 16-bit checksum) and
// answers each with a B7 frame to the request's address. 0xF0 answers its version bytes, 0xFF (login)
// answers 05 33 when the 16-byte user and password match its own and 05 35 when not, any other
// command answers 05 33. Frames wrapped for controllers of version x5 and up (0x02, the version's
// low byte, length, CommID, TerminalSnr, B7 frame) are answered wrapped, with the CommID echoed and
// its own TerminalSnr. A serial port reaches it through socat (see the README).
//
// Usage: Controller PORT VERSION USER PASSWORD [TERMINALSNR-HEX]   e.g. Controller 15001 2503 admin 123456
// It prints the command code of each frame it answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ControllerStandIn
{
    public static class Program
    {
        private static byte[] version, terminalSnr;
        private static string user, password;

        public static void Main(string[] args)
        {
            version = Convert.FromHexString(args[1]);
            user = args[2];
            password = args[3];
            terminalSnr = Convert.FromHexString(args.Length > 4 ? args[4] : "00112233445566778899AABBCCDDEEFF");
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("controller stand-in on 127.0.0.1:" + args[0] + ", version " + args[1]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try { Serve(client.GetStream()); }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException) { }
                }
            }
        }

        private static void Serve(NetworkStream stream)
        {
            var pending = new List<byte>();
            byte[] buffer = new byte[2048];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.Take(n));
                byte[] reply;
                while ((reply = NextReply(pending)) != null)
                    stream.Write(reply, 0, reply.Length);
            }
        }

        /// <summary>Takes the first whole frame off pending and returns its answer (empty for a bad frame).</summary>
        private static byte[] NextReply(List<byte> pending)
        {
            while (pending.Count > 0 && pending[0] != 0xB7 && pending[0] != 0x02) pending.RemoveAt(0);
            if (pending.Count < 4) return null;
            if (pending[0] == 0x02)
            {
                int total = ((pending[2] << 8) | pending[3]) + 4;
                if (pending.Count < total) return null;
                byte[] wrapped = pending.Take(total).ToArray();
                pending.RemoveRange(0, total);
                byte[] answer = Answer(wrapped.Skip(28).ToArray());
                if (answer.Length == 0) return answer;
                var outer = new List<byte> { 0x02, version[version.Length - 1], (byte)((answer.Length + 24) >> 8), (byte)(answer.Length + 24) };
                outer.AddRange(wrapped.Skip(4).Take(8));
                outer.AddRange(terminalSnr);
                outer.AddRange(answer);
                return outer.ToArray();
            }
            int end = pending.IndexOf(0xB7, 1);
            if (end < 0) return null;
            byte[] frame = pending.Take(end + 1).ToArray();
            pending.RemoveRange(0, end + 1);
            return Answer(frame);
        }

        private static byte[] Answer(byte[] escaped)
        {
            var f = new List<byte>();
            for (int i = 0; i < escaped.Length; i++)
            {
                if (escaped[i] == 0xBE && i + 1 < escaped.Length - 1 && (escaped[i + 1] == 0xBF || escaped[i + 1] == 0xBD))
                    f.Add(escaped[++i] == 0xBF ? (byte)0xB7 : (byte)0xBE);
                else
                    f.Add(escaped[i]);
            }
            if (f.Count < 9 || f[0] != 0xB7 || f[f.Count - 1] != 0xB7) return new byte[0];
            if (Sum(f, 1, f.Count - 3) != (f[f.Count - 3] << 8) + f[f.Count - 2]) return new byte[0];

            byte command = f[5];
            Console.WriteLine(command.ToString("X2"));
            byte[] data = { 0x05, 0x33 };
            if (command == 0xF0)
                data = version;
            else if (command == 0xFF && (Field(f, 6) != user || Field(f, 22) != password))
                data = new byte[] { 0x05, 0x35 };

            var r = new List<byte> { 0xB7, 0x01, f[2], f[3], (byte)data.Length };
            r.AddRange(data);
            int sum = Sum(r, 1, r.Count);
            r.Add((byte)(sum >> 8));
            r.Add((byte)sum);
            var escapedReply = new List<byte> { 0xB7 };
            foreach (byte b in r.Skip(1))
            {
                if (b == 0xB7) escapedReply.AddRange(new byte[] { 0xBE, 0xBF });
                else if (b == 0xBE) escapedReply.AddRange(new byte[] { 0xBE, 0xBD });
                else escapedReply.Add(b);
            }
            escapedReply.Add(0xB7);
            return escapedReply.ToArray();
        }

        private static int Sum(List<byte> f, int from, int to)
        {
            int sum = 0;
            for (int i = from; i < to; i++) sum += f[i];
            return sum;
        }

        /// <summary>A 16-byte NUL-padded text field of the login data.</summary>
        private static string Field(List<byte> f, int at)
        {
            if (f.Count < at + 16 + 3) return null;
            return Encoding.UTF8.GetString(f.Skip(at).Take(16).ToArray()).TrimEnd('\0');
        }
    }
}
