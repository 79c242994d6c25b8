// Stand-in for an SMTP server: takes each message and prints its envelope and its lines ("smtp| ...") instead of delivering it.
using System.Net.Sockets;
using System.Text;

namespace Hosts;

public static class SmtpStub
{
    public static void Handle(TcpClient client)
    {
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        writer.WriteLine("220 localhost SMTP stand-in");
        string from = null;
        var to = new List<string>();
        for (string line; (line = reader.ReadLine()) != null;)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "EHLO" || verb == "HELO") writer.WriteLine("250 localhost");
            else if (verb == "MAIL") { from = line.Substring(line.IndexOf(':') + 1).Trim(); to.Clear(); writer.WriteLine("250 OK"); }
            else if (verb == "RCPT") { to.Add(line.Substring(line.IndexOf(':') + 1).Trim()); writer.WriteLine("250 OK"); }
            else if (verb == "RSET" || verb == "NOOP") writer.WriteLine("250 OK");
            else if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
            else if (verb == "DATA")
            {
                // Commands are accepted in any order, so DATA with no MAIL or RCPT still gets 354
                // here, where an SMTP server answers 503 for a bad sequence.
                writer.WriteLine("354 end with <CRLF>.<CRLF>");
                Program.Log("smtp mail from " + from + " to " + string.Join(",", to));
                for (string data; (data = reader.ReadLine()) != null && data != ".";)
                    Program.Log("smtp| " + (data.StartsWith("..") ? data.Substring(1) : data));
                Program.Log("smtp end");
                writer.WriteLine("250 OK queued");
            }
            else writer.WriteLine("502 not implemented");
        }
    }
}
