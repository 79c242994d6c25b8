// Stand-ins for the hosts that can't be reached here (see README), all on 127.0.0.1:
// - an HTTP server, reached directly or as the http_proxy of DcTalk (CONNECT for https is answered with TLS
//   under a self-signed certificate made at start). It answers by path, from the data file read at each request:
//   comment-service (versions, comment lists), ext.nicovideo.jp and gdata.youtube.com (titles),
//   the licence check server (/license/check, always refuses) and the shift service (/ajax/api/fcti).
// - 棒読みちゃん: prints each text it would speak and each clear.
// - the tunnelling server of IxririoLib's RPC (TunnStub).
// - an SMTP server that prints each message (SmtpStub).
// Each event is printed as one line on standard output; "ready" once everything listens.
// Usage: Hosts [--data FILE] [--http PORT] [--bouyomi PORT] [--tunn PORT] [--smtp PORT] [--stdin-exit 1]
// (--stdin-exit 1: ends when standard input closes, so that a caller's end ends it too.)
using System.Net;
using System.Net.Sockets;

namespace Hosts;

public static class Program
{
    public static string DataPath = Path.Combine(AppContext.BaseDirectory, "hosts-data.json");

    public static void Main(string[] args)
    {
        var opt = new Dictionary<string, string> {
            ["--http"] = "18080", ["--bouyomi"] = "50001", ["--tunn"] = "18081", ["--smtp"] = "18025",
        };
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--data") DataPath = Path.GetFullPath(args[i + 1]);
            else opt[args[i]] = args[i + 1];
        }
        Serve(int.Parse(opt["--http"]), HttpStub.Handle);
        Serve(int.Parse(opt["--bouyomi"]), BouyomiStub.Handle);
        Serve(int.Parse(opt["--tunn"]), TunnStub.Handle);
        Serve(int.Parse(opt["--smtp"]), SmtpStub.Handle);
        if (opt.ContainsKey("--stdin-exit"))
        {
            new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
        }
        Log("ready");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Log(string line)
    {
        lock (Console.Out)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }

    // Accepts connections on 127.0.0.1:port and hands each to handler on its own thread.
    private static void Serve(int port, Action<TcpClient> handler)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try { using (client) handler(client); }
                    catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }
}
