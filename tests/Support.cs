/*
 * Shared plumbing for the tests. Lines is a locked, append-only log that other threads write and
 * tests block on. HostsProcess starts one child dotnet process serving HTTP, SMTP and two more
 * ports, and feeds its stdout and stderr into that log. Dialogs polls for open message boxes,
 * records their text and closes them. Http speaks raw HTTP/1.1 over TCP to a local listener.
 * Parallel test runs are turned off because tests share the child process, its log and
 * process-wide settings such as the default web proxy and the mail singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Ixririo.Lib.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Lines recorded from another thread, waited for by the tests.</summary>
    public class Lines
    {
        /// <summary>
        /// The list is also the monitor that Add pulses and WaitFor waits on.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        /// <summary>
        /// PulseAll wakes every waiter, and each one then checks its own predicate again.
        /// </summary>
        public void Add(string line) { lock (lines) { lines.Add(line); Monitor.PulseAll(lines); } }

        /// <summary>
        /// Tests take Count as the start index for a later Since or WaitFor.
        /// </summary>
        public int Count { get { lock (lines) return lines.Count; } }

        /// <summary>Lines recorded from index start on.</summary>
        public List<string> Since(int start) { lock (lines) return lines.Skip(start).ToList(); }

        /// <summary>
        /// Under the lock it scans from start for a match; if there is none it waits on the
        /// monitor, which releases the lock until an Add pulses it or the time left runs out, then
        /// rescans. For example, with ms 5000 and 4800 ms gone, it waits at most 200 ms, and on
        /// timeout it throws with every line since start joined by " | ".
        /// </summary>
        public string WaitFor(Func<string, bool> match, int ms = 5000, int start = 0)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (lines)
            {
                while (true)
                {
                    string found = lines.Skip(start).FirstOrDefault(match);
                    if (found != null) return found;
                    // The cast truncates, so less than one millisecond left counts as zero and
                    // ends the wait.
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) throw new TimeoutException("not found; got: " + string.Join(" | ", lines.Skip(start)));
                    Monitor.Wait(lines, left);
                }
            }
        }
    }

    /// <summary>The stand-in hosts program (stubs/Hosts), one for the whole run, with the tests' data file; it ends with the run.</summary>
    public sealed class HostsProcess : Lines
    {
        /// <summary>
        /// These ports are passed to the child on its command line, and the tests use the same
        /// constants to reach it.
        /// </summary>
        public const int HttpPort = 28080, BouyomiPort = 28001, TunnPort = 28081, SmtpPort = 28025;
        private static HostsProcess shared;
        /// <summary>
        /// Locking on the type makes sure the child starts only once, even if two threads ask at
        /// the same time.
        /// </summary>
        public static HostsProcess Shared { get { lock (typeof(HostsProcess)) return shared ?? (shared = new HostsProcess()); } }
        public readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hosts-test-data.json");
        private readonly Process process;  // held: its standard input stays open while the run lasts

        private HostsProcess()
        {
            string[] ports = { "--http", "" + HttpPort, "--bouyomi", "" + BouyomiPort, "--tunn", "" + TunnPort, "--smtp", "" + SmtpPort };
            // The child's build output is found four directories above the test output directory.
            string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Hosts/bin/Debug/net10.0/Hosts.dll"));
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" --stdin-exit 1 --data \"" + DataPath + "\" " + string.Join(" ", ports)) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            process = Process.Start(info);
            // Handlers are attached before the asynchronous reads start; a null Data marks the end
            // of the stream and is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Add(e.Data); };
            // The prefix stops stderr text from matching tests that look for exact lines.
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Add("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The constructor blocks for up to 20 s until the child prints "ready", so callers of
            // Shared never reach a server that is not listening yet.
            WaitFor(l => l == "ready", 20000);
        }

        /// <summary>Sends this process's web requests through the stand-ins' HTTP server, as http_proxy does for DcTalk.</summary>
        public static HostsProcess UseAsProxy()
        {
            // This is process-wide, so every request that uses the default proxy goes to the hosts
            // HTTP server whatever its host name; it returns Shared, which starts the process on
            // the first call.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + HttpPort);
            return Shared;
        }
    }

    /// <summary>Records the text of every message box that opens, and closes it.</summary>
    public static class Dialogs
    {
        public static readonly Lines Texts = new Lines();

        static Dialogs()
        {
            // The static constructor starts this loop the first time Dialogs is touched. Every 100
            // ms it copies OpenForms with ToList, so closing a form does not change the collection
            // being looped over. The background flag lets the test run end while the loop is still
            // running.
            new Thread(() => {
                while (true)
                {
                    Thread.Sleep(100);
                    try
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        {
                            // Only forms whose type has a private instance field named msgbox_text
                            // are treated as message boxes.
                            FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (field == null || !f.Visible) continue;
                            Texts.Add((string)field.GetValue(f));
                            // Close goes through Invoke because the form belongs to its own UI
                            // thread, not this polling thread.
                            f.Invoke(new MethodInvoker(f.Close));
                        }
                    }
                    catch (InvalidOperationException) { }
                }
            }) { IsBackground = true }.Start();
        }
    }

    public static class Http
    {
        /// <summary>
        /// Sends a request straight to a local listener and gives the first reply's body, as a tolerant client
        /// (a browser, curl) reads it: Mono's HttpListener may write a second empty reply when a response is closed twice.
        /// </summary>
        public static byte[] Send(int port, string method, string path, string body)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                // Content-Length counts the UTF-8 bytes of the body, not its characters; a null
                // body is sent as empty.
                byte[] data = Encoding.UTF8.GetBytes(body ?? "");
                byte[] head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: localhost:" + port +
                    "\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(data, 0, data.Length);
                var headers = new List<string>();
                // Header lines are lowercased and read until the empty line; the first one is the
                // status line.
                for (string line; (line = ReadLine(stream)) != "";) headers.Add(line.ToLower());
                Assert.StartsWith("http/1.1 200", headers[0]);
                var ret = new MemoryStream();
                if (headers.Contains("transfer-encoding: chunked"))
                {
                    // Each chunk starts with a hex size line, so "1a" means 26 bytes; the ReadLine
                    // in the loop step consumes the CRLF after the chunk data. A zero size ends
                    // the first reply, and anything after it is never read.
                    for (int size; (size = Convert.ToInt32(ReadLine(stream), 16)) != 0; ReadLine(stream))
                        ret.Write(ReadBytes(stream, size), 0, size);
                }
                else
                {
                    // "content-length:" is 15 characters long, so Substring(15) leaves the number;
                    // First throws if the header is missing.
                    string len = headers.First(h => h.StartsWith("content-length:")).Substring(15).Trim();
                    ret.Write(ReadBytes(stream, int.Parse(len)), 0, int.Parse(len));
                }
                return ret.ToArray();
            }
        }

        private static byte[] ReadBytes(Stream stream, int size)
        {
            byte[] buf = new byte[size];
            SocketUtil.ReadBytes(stream, buf, 0, size);
            return buf;
        }

        /// <summary>
        /// Reads byte by byte up to LF, drops CR and casts each byte to a char; an empty result
        /// marks the blank line after the headers, and end of stream throws.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != '\n';)
            {
                if (b == -1) throw new IOException("closed");
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
