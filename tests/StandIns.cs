using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts the controller stand-in (and socat for a serial port) for one test, and stops it.
    /// </summary>
    public sealed class ControllerStandIn : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public const string TerminalSnr = "00112233445566778899AABBCCDDEEFF";

        private readonly List<Process> processes = new List<Process>();
        private readonly List<string> commands = new List<string>();

        public ControllerStandIn(int port, string version, string user = "admin", string pwd = "123456")
        {
            string dll = Path.Combine(Root, "stubs", "Controller", "bin", "Debug", "net10.0", "Controller.dll");
            Process p = Start("dotnet", dll + " " + port + " " + version + " " + user + " " + pwd);
            // Output arrives on another thread while Seen reads the list, so both sides lock it; a
            // null Data marks the end of the stream and is skipped.
            p.OutputDataReceived += (s, e) => { lock (commands) if (e.Data != null) commands.Add(e.Data); };
            p.BeginOutputReadLine();
            // The result of Until is ignored, so the constructor returns after about five seconds
            // even if the banner never appears.
            Until(() => Seen("controller stand-in"));
        }

        /// <summary>Joins a pseudo-terminal named COMn in the working directory to the stand-in.</summary>
        public void LinkSerialPort(int comNumber, int port)
        {
            // Removing any old link first means the wait below only succeeds once the new socat
            // has created it.
            File.Delete("COM" + comNumber);
            Start("socat", "PTY,link=COM" + comNumber + ",raw,echo=0 TCP:127.0.0.1:" + port);
            Until(() => File.Exists("COM" + comNumber));
        }

        private Process Start(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Environment.CurrentDirectory };
            Process p = Process.Start(info);
            processes.Add(p);
            return p;
        }

        /// <summary>Whether the stand-in printed that line (a command code it answered).</summary>
        public bool Seen(string line)
        {
            lock (commands) return commands.Exists(c => c.StartsWith(line));
        }

        public static bool Until(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then checks once more and
            // returns that last answer.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        public void Dispose()
        {
            foreach (Process p in processes)
            {
                // The exception is swallowed so one process that cannot be killed does not stop
                // the others from being killed.
                try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { }
            }
        }
    }
}
