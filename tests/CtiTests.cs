/*
 * Drives Cti end to end for each kind of phone line and records every reported call as "line
 * number" text. Each test builds its own Cti, subscribes with Listen before opening lines, and
 * chooses the kind through SetBp or an Open type. It then feeds input from the matching source:
 * Shift_JIS frames over TCP, lines into a named pipe, a modem script or a pty pair. Each test
 * waits on the recorded lines and ends with Terminate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixririo.Lib.Cti;
using Xunit;

namespace Tests
{
    public class CtiTests
    {
        /// <summary>
        /// Subscribing before SetBp and Open means no call is lost. Each call becomes one entry
        /// such as "1 0312345678", with the line name and the number joined by a space.
        /// </summary>
        private static Lines Listen(Cti cti)
        {
            var calls = new Lines();
            cti.called += (port, number) => calls.Add(port + " " + number);
            return calls;
        }

        /// <summary>
        /// All frames go out in one write on one connection, so the reader must split them itself;
        /// disposing the client then closes the connection.
        /// </summary>
        private static void SendFrames(int port, params string[] bodies)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                // Each body is framed as byte 2, then its Shift_JIS bytes, then byte 3, so a
                // 24-character body such as "01D7xxxx0312345678/x101/" becomes 26 bytes.
                var bytes = bodies.SelectMany(b => new byte[] { 2 }.Concat(Encoding.GetEncoding("Shift_JIS").GetBytes(b)).Concat(new byte[] { 3 })).ToArray();
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// The test expects the first frame to reach line "1" and the second to reach "d205". The
        /// third matches neither open line and gives nothing, and no frame gives a call once both
        /// lines are closed.
        /// </summary>
        [Fact]
        public void NakayoCallsOfOpenLines()
        {
            var cti = new Cti();
            Lines calls = Listen(cti);
            cti.SetBp(103, 28401);
            Assert.False(cti.IsConnecting());
            Assert.True(cti.Open("1", Cti.TYPE_BP));
            Assert.True(cti.Open("d205", Cti.TYPE_BP));
            Assert.True(cti.IsConnecting() && cti.IsConnecting("1") && !cti.IsConnecting("2"));

            SendFrames(28401, "01D7xxxx0312345678/x101/", "02C7xxxx0451234567/x205/", "03C7xxxx0900000000/x999/");
            calls.WaitFor(l => l == "d205 0451234567");
            Assert.Equal("1 0312345678", calls.Since(0)[0]);
            Thread.Sleep(300);
            Assert.Equal(2, calls.Count);

            cti.Close("1");
            cti.Close("d205");
            Assert.False(cti.IsConnecting());
            SendFrames(28401, "01D7xxxx0312345678/x101/");
            Thread.Sleep(500);
            Assert.Equal(2, calls.Count);
            cti.Terminate();
        }

        /// <summary>
        /// Every frame starts with "07" for the open line "7", and the expected names are listed in
        /// frame order. The five "$" frames give the first five names, "07ZZ..." and the cut-short
        /// "07D7xxx" give none, and "07F2xxxx//", which carries no number, gives "非通知".
        /// </summary>
        [Fact]
        public void NakayoFrameRules()
        {
            var cti = new Cti();
            Lines calls = Listen(cti);
            cti.SetBp(103, 28402);
            cti.Open("7", Cti.TYPE_BP);
            SendFrames(28402,
                "07CFxxxx$P/x1/", "07D0xxxx$C/x1/", "07D1xxxx$O/x1/", "07D4xxxx$S/x1/", "07FBxxxx$Z/x1/",
                "07ZZxxxx0311112222/x1/",           // another kind: no call
                "07D7xxx",                          // too short: no call
                "07F2xxxx//", "07FCxxxx0322223333/x/");
            calls.WaitFor(l => l == "7 0322223333");
            Assert.Equal(new[] { "7 非通知", "7 公衆電話", "7 表示圏外", "7 表示圏外", "7 不明", "7 非通知", "7 0322223333" }, calls.Since(0));
            cti.Terminate();
        }

        /// <summary>
        /// Opening a named pipe for writing blocks until some reader has it open, so Feed waits for
        /// Cti's reader. One "line number" line, ending in "\n", is written per call.
        /// </summary>
        private static void Feed(string fifo, string line)
        {
            using (var stream = new FileStream(fifo, FileMode.Open, FileAccess.Write))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// A unique path for each test is published through MTMWAPI_FIFO before the Cti is built;
        /// the test expects Open to create that file.
        /// </summary>
        private static string NewFifo()
        {
            string fifo = Path.Combine(Path.GetTempPath(), "mtmwapi_" + Guid.NewGuid().ToString("N") + ".fifo");
            Environment.SetEnvironmentVariable("MTMWAPI_FIFO", fifo);
            return fifo;
        }

        /// <summary>
        /// Line "4" is never opened and "3 " carries no number, so only "3 0312345678" and "3 非通知"
        /// are expected. After Close, calls are dropped until the same line is opened again.
        /// </summary>
        [Fact]
        public void SaxaCallsThroughDriver()
        {
            string fifo = NewFifo();
            var cti = new Cti();
            Lines calls = Listen(cti);
            cti.SetBp(101, 0);
            Assert.True(cti.Open("3", Cti.TYPE_BP));
            Assert.True(File.Exists(fifo));
            Feed(fifo, "4 0399998888");
            Feed(fifo, "3 0312345678");
            Feed(fifo, "3 ");
            calls.WaitFor(l => l == "3 非通知", 10000);
            Assert.Equal(new[] { "3 0312345678", "3 非通知" }, calls.Since(0));

            cti.Close("3");
            Feed(fifo, "3 0311112222");
            Thread.Sleep(1000);
            Assert.Equal(2, calls.Count);
            Assert.True(cti.Open("3", Cti.TYPE_BP));
            Feed(fifo, "3 0322223333");
            calls.WaitFor(l => l == "3 0322223333", 15000);
            Assert.Equal(3, calls.Count);
            cti.Terminate();
        }

        [Fact]
        public void Saxa64CallsThroughProxy()
        {
            string fifo = NewFifo();
            string cwd = Environment.CurrentDirectory;
            var cti = new Cti();
            Lines calls = Listen(cti);
            try
            {
                // SetBp runs with the current directory set to the test's base folder, and the
                // finally block restores it even if SetBp throws.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                cti.SetBp(102, 19250);  // starts BpSaxa64Proxy.exe, whose ini has port 19250
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            try
            {
                Assert.True(cti.Open("5", Cti.TYPE_BP));
                Feed(fifo, "5 0455556666");
                calls.WaitFor(l => l == "5 0455556666", 10000);
                cti.Close("5");
                Feed(fifo, "5 0311112222");
                Thread.Sleep(1000);
                Assert.Equal(1, calls.Count);
                cti.Terminate();
            }
            finally
            {
                // Kills each process whose /proc command line names BpSaxa64Proxy.exe, even after
                // a failed assertion. Errors from entries that are not processes, or from
                // processes that end meanwhile, are skipped.
                foreach (string dir in Directory.GetDirectories("/proc").Where(d => File.Exists(d + "/cmdline")))
                {
                    try
                    {
                        if (File.ReadAllText(dir + "/cmdline").Contains("BpSaxa64Proxy.exe"))
                            Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                    }
                    catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException || e is UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Runs modem.sh under bash with the device path and copies each line the script writes to
        /// standard error into lines. It then polls up to 50 times at 100 ms, about five seconds,
        /// for the path to appear, and returns even if it never does.
        /// </summary>
        private static Process StartModem(string path, Lines lines)
        {
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/modem/modem.sh"));
            var modem = Process.Start(new ProcessStartInfo("bash", script + " " + path) { UseShellExecute = false, RedirectStandardError = true });
            modem.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            modem.BeginErrorReadLine();
            for (int i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(100);
            return modem;
        }

        /// <summary>
        /// Dial(true) is expected to write ATDT and Dial(false) ATDP, PickUp ATH1 and HangUp ATH0.
        /// The second modem, dev + "b", is only opened as a USB line, so that a dialer on it is
        /// refused.
        /// </summary>
        [Fact]
        public void DialerWritesAtCommands()
        {
            string dev = Path.Combine(Path.GetTempPath(), "ttyModem_" + Guid.NewGuid().ToString("N"));
            var heard = new Lines();
            Process modem = StartModem(dev, heard), other = StartModem(dev + "b", new Lines());
            var cti = new Cti();
            try
            {
                IDialerConn dialer = cti.GetDialerConn(dev);
                // The same port gives back the same connection until DisposeAllDialerConn; after
                // that a new one is made.
                Assert.Same(dialer, cti.GetDialerConn(dev));
                Assert.Equal(dev, dialer.GetPortName());
                DateTime t = DateTime.Now;
                dialer.Dial("0312345678", true);
                Assert.True(DateTime.Now < t.AddSeconds(5), "Dial waited past the modem's OK");
                heard.WaitFor(l => l == "modem ATDT0312345678;");
                dialer.Dial("0312345678", false);
                // Each start index skips the commands already heard, so an earlier line cannot
                // satisfy the wait.
                heard.WaitFor(l => l == "modem ATDP0312345678;", start: 1);
                dialer.PickUp();
                heard.WaitFor(l => l == "modem ATH1", start: 2);
                dialer.HangUp();
                heard.WaitFor(l => l == "modem ATH0", start: 3);
                cti.DisposeAllDialerConn();
                Assert.NotSame(dialer, cti.GetDialerConn(dev));

                Assert.False(cti.Open("/dev/no-such-port", Cti.TYPE_USB));
                Assert.True(cti.Open(dev + "b", Cti.TYPE_USB));
                // A port held by an open USB line cannot also serve a dialer: GetDialerConn throws
                // with "comポートが利用中です。：" followed by the port name.
                var e = Assert.Throws<Exception>(() => cti.GetDialerConn(dev + "b"));
                Assert.Equal("comポートが利用中です。：" + dev + "b", e.Message);
            }
            finally
            {
                cti.Terminate();
                cti.DisposeAllDialerConn();
                modem.Kill();
                other.Kill();
            }
        }

        [Fact]
        public void KeitaiJoinsLineSplitAcrossReads()
        {
            string dev = Path.Combine(Path.GetTempPath(), "ttyKeitai_" + Guid.NewGuid().ToString("N"));
            // socat links two raw ptys, dev and dev + "b", so bytes written to one are read at the
            // other; the loop waits about five seconds for the second link to appear.
            var pair = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + dev + " pty,raw,echo=0,link=" + dev + "b") { UseShellExecute = false });
            for (int i = 0; i < 50 && !File.Exists(dev + "b"); i++) Thread.Sleep(100);
            var cti = new Cti();
            Lines calls = Listen(cti);
            try
            {
                Assert.True(cti.Open(dev, Cti.TYPE_KEITAI));
                var readers = (System.Collections.IDictionary)typeof(Cti).GetField("port2Reader", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cti);
                var reader = (Ixririo.Lib.Cti.CtiPortReaderBase)readers[dev];
                using (var far = new FileStream(dev + "b", FileMode.Open, FileAccess.Write))
                {
                    // The "+CLIP:" line is cut inside the number and sent in two writes. One call,
                    // "08012345678", is expected, so the reader must keep the first part until the
                    // line ends.
                    foreach (string part in new[] { "+CLIP: \"0801", "2345678\",129,\"\",,\"\",0\r\n" })
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(part);
                        far.Write(bytes, 0, bytes.Length);
                        far.Flush();
                        Thread.Sleep(300);
                        reader.DataReceived();  // as SerialPort's DataReceived event would, which Mono never raises
                    }
                }
                Assert.Equal(new[] { dev + " 08012345678" }, calls.Since(0));
            }
            finally
            {
                cti.Terminate();
                pair.Kill();
            }
        }

        [Fact]
        public void SpecialNumbersAreNotValid()
        {
            Assert.True(Cti.IsValidNumber("0312345678"));
            foreach (string n in new[] { "", Cti.NUMBER_NONOTICE, Cti.NUMBER_PUBLIC, Cti.NUMBER_OUTOFRANGE, Cti.NUMBER_UNKNOWN, Cti.NUMBER_NOPHONE })
                Assert.False(Cti.IsValidNumber(n));
        }
    }
}
