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
    /// <summary>The stand-in hosts program (stubs/Hosts) run with a data file of the test's own.</summary>
    public sealed class HostsProcess : IDisposable
    {
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "hosts_" + Guid.NewGuid().ToString("N") + ".json");
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public HostsProcess(string data, params string[] ports)
        {
            File.WriteAllText(DataPath, data);
            string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Hosts/bin/Debug/net10.0/Hosts.dll"));
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" --stdin-exit 1 --data \"" + DataPath + "\" " + string.Join(" ", ports)) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.BeginOutputReadLine();
            WaitFor(l => l == "ready", 20000);
        }

        public int Count { get { lock (lines) return lines.Count; } }

        /// <summary>Lines printed from index start on.</summary>
        public List<string> Since(int start) { lock (lines) return lines.Skip(start).ToList(); }

        public string WaitFor(Func<string, bool> match, int ms = 5000, int start = 0)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (lines)
            {
                while (true)
                {
                    string found = lines.Skip(start).FirstOrDefault(match);
                    if (found != null) return found;
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) throw new TimeoutException("no such line; got: " + string.Join(" | ", lines.Skip(start)));
                    Monitor.Wait(lines, left);
                }
            }
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            File.Delete(DataPath);
        }
    }

    /// <summary>Records the text of every message box that opens, and closes it.</summary>
    public static class Dialogs
    {
        private static readonly List<string> texts = new List<string>();

        static Dialogs()
        {
            new Thread(() => {
                while (true)
                {
                    Thread.Sleep(100);
                    try
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        {
                            FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (field == null || !f.Visible) continue;
                            lock (texts) { texts.Add((string)field.GetValue(f)); Monitor.PulseAll(texts); }
                            f.Invoke(new MethodInvoker(f.Close));
                        }
                    }
                    catch (InvalidOperationException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public static int Count { get { lock (texts) return texts.Count; } }

        public static string WaitFor(Func<string, bool> match, int ms = 10000, int start = 0)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (texts)
            {
                while (true)
                {
                    string found = texts.Skip(start).FirstOrDefault(match);
                    if (found != null) return found;
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) throw new TimeoutException("no such dialog; got: " + string.Join(" | ", texts.Skip(start)));
                    Monitor.Wait(texts, left);
                }
            }
        }

        public static List<string> Since(int start) { lock (texts) return texts.Skip(start).ToList(); }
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
                byte[] data = Encoding.UTF8.GetBytes(body ?? "");
                byte[] head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: localhost:" + port +
                    "\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(data, 0, data.Length);
                var headers = new List<string>();
                for (string line; (line = ReadLine(stream)) != "";) headers.Add(line.ToLower());
                Assert.StartsWith("http/1.1 200", headers[0]);
                var ret = new MemoryStream();
                if (headers.Contains("transfer-encoding: chunked"))
                {
                    for (int size; (size = Convert.ToInt32(ReadLine(stream), 16)) != 0; ReadLine(stream))
                        ret.Write(ReadBytes(stream, size), 0, size);
                }
                else
                {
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
