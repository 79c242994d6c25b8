// HTTP/1.1 stand-in server: plain requests (direct, or proxy style with an absolute URL) and CONNECT
// (TLS ended here with a self-signed certificate). One request a connection; answers by path.
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Hosts;

public class HttpRequest
{
    public string Method, Host, Path;
    public Dictionary<string, string> Query = new(), Form = new(), Headers = new(StringComparer.OrdinalIgnoreCase);
}

public record HttpReply(int Status, string ContentType, byte[] Body, bool Gzip = false)
{
    public static HttpReply Text(string text, string type = "text/plain; charset=utf-8", bool gzip = false) =>
        new(200, type, Encoding.UTF8.GetBytes(text), gzip);
}

public static class HttpStub
{
    private static readonly Lazy<X509Certificate2> Certificate = new(CreateCertificate);
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Handle(TcpClient client)
    {
        Stream stream = client.GetStream();
        HttpRequest req = ReadRequest(stream);
        if (req == null) return;
        if (req.Method == "CONNECT")
        {
            WriteAscii(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
            var ssl = new SslStream(stream);
            ssl.AuthenticateAsServer(Certificate.Value, false, false);
            stream = ssl;
            string host = req.Host;
            req = ReadRequest(stream);
            if (req == null) return;
            if (string.IsNullOrEmpty(req.Host)) req.Host = host;
        }
        HttpReply reply;
        try { reply = Route(req); }
        catch (Exception e) { reply = new HttpReply(500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); }
        Program.Log($"http {req.Method} {req.Host}{req.Path} -> {reply.Status}");
        WriteReply(stream, reply);
    }

    private static HttpReply Route(HttpRequest req)
    {
        JsonNode data = JsonNode.Parse(File.ReadAllText(Program.DataPath));
        string path = req.Path;
        if (path == "/download/version/dctalk")
            return HttpReply.Text(data["versions"]["main"] + "," + data["versions"]["script"]);
        if (path == "/filter/comment_get")
            return HttpReply.Text(CommentList(data, req.Query.GetValueOrDefault("movieId")), "application/json", gzip: true);
        if (path.StartsWith("/api/getthumbinfo/"))
            return HttpReply.Text(TitleXml(data, path.Substring("/api/getthumbinfo/".Length), "nico",
                "<nicovideo_thumb_response status=\"ok\"><thumb><title>{0}</title></thumb></nicovideo_thumb_response>",
                "<nicovideo_thumb_response status=\"fail\"><error><code>NOT_FOUND</code></error></nicovideo_thumb_response>"), "text/xml");
        if (path.StartsWith("/feeds/api/videos/"))
            return HttpReply.Text(TitleXml(data, path.Substring("/feeds/api/videos/".Length), "youtube",
                "<entry xmlns=\"http://www.w3.org/2005/Atom\"><title>{0}</title></entry>",
                "<errors><error><code>ResourceNotFoundException</code></error></errors>"), "text/xml");
        if (path == "/license/check")
            return HttpReply.Text(LicenseRefusal());
        if (path == "/ajax/api/fcti")
            return HttpReply.Text(SelectWork(data, req.Form), "application/json");
        return new HttpReply(404, "text/plain", Encoding.UTF8.GetBytes("not found: " + path));
    }

    // The licence check server always refuses: the hard key is not registered (time -1).
    // "time_status_hash", hash = md5 hex of "time_status", as LibLicense.ParseCheckServerResult reads it.
    private static string LicenseRefusal()
    {
        string body = "-1_0";
        return body + "_" + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(body)));
    }

    // The shift service's selectWork2: status 257 when mail and password don't match, else status 0 and the shifts on that date.
    private static string SelectWork(JsonNode data, Dictionary<string, string> form)
    {
        JsonNode user = data["shiftUsers"]?.AsArray().FirstOrDefault(u =>
            (string)u["mail"] == form.GetValueOrDefault("mail") && (string)u["password"] == form.GetValueOrDefault("password"));
        if (form.GetValueOrDefault("method") != "selectWork2") return "{\"status\":1}";
        if (user == null) return "{\"status\":257}";
        var list = new JsonArray();
        foreach (JsonNode shift in user["shifts"].AsArray().Where(w => w["date"].ToString() == form.GetValueOrDefault("date")))
            list.Add(new JsonObject { ["himeName"] = (string)user["himeName"], ["date"] = (int)shift["date"],
                ["fixTimeStart"] = (int)shift["fixTimeStart"], ["fixTimeEnd"] = (int)shift["fixTimeEnd"] });
        return new JsonObject { ["status"] = 0, ["list"] = list }.ToJsonString(Plain);
    }

    private static JsonNode FindMovie(JsonNode data, string id, string site) =>
        data["movies"].AsArray().FirstOrDefault(m => (string)m["id"] == id && (string)m["site"] == site);

    // {"list":[[movieId, time ms, "", text, movie time], ...]}
    private static string CommentList(JsonNode data, string id)
    {
        var list = new JsonArray();
        JsonNode movie = FindMovie(data, id, "youtube");
        if (movie != null)
        {
            foreach (JsonNode c in movie["comments"].AsArray())
                list.Add(new JsonArray(id, c["time"].ToString(), "", (string)c["text"], c["movieTime"].ToString()));
        }
        return new JsonObject { ["list"] = list }.ToJsonString(Plain);
    }

    private static string TitleXml(JsonNode data, string id, string site, string found, string missing)
    {
        JsonNode movie = FindMovie(data, id, site);
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            (movie == null ? missing : string.Format(found, System.Security.SecurityElement.Escape((string)movie["title"])));
    }

    private static HttpRequest ReadRequest(Stream stream)
    {
        string line = ReadLine(stream);
        if (string.IsNullOrEmpty(line)) return null;
        string[] parts = line.Split(' ');
        var req = new HttpRequest { Method = parts[0] };
        string target = parts[1];
        for (string h; !string.IsNullOrEmpty(h = ReadLine(stream));)
        {
            int colon = h.IndexOf(':');
            if (colon > 0) req.Headers[h.Substring(0, colon).Trim()] = h.Substring(colon + 1).Trim();
        }
        if (req.Method == "CONNECT")
        {
            req.Host = target;
            return req;
        }
        Uri uri = target.StartsWith("http") ? new Uri(target) : new Uri("http://" + req.Headers.GetValueOrDefault("Host", "localhost") + target);
        req.Host = uri.Host;
        req.Path = Uri.UnescapeDataString(uri.AbsolutePath);
        req.Query = ParseForm(uri.Query.TrimStart('?'));
        // Only a body sized by Content-Length is read; a chunked request body, which HTTP/1.1
        // allows, is not decoded here.
        if (req.Headers.TryGetValue("Content-Length", out string len) && int.Parse(len) > 0)
        {
            byte[] body = new byte[int.Parse(len)];
            stream.ReadExactly(body);
            req.Form = ParseForm(Encoding.UTF8.GetString(body));
        }
        return req;
    }

    private static Dictionary<string, string> ParseForm(string s)
    {
        var map = new Dictionary<string, string>();
        foreach (string pair in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) map[HttpUtility.UrlDecode(pair.Substring(0, eq))] = HttpUtility.UrlDecode(pair.Substring(eq + 1));
        }
        return map;
    }

    private static string ReadLine(Stream stream)
    {
        var bytes = new List<byte>();
        for (int b; (b = stream.ReadByte()) != -1 && b != '\n';)
        {
            if (b != '\r') bytes.Add((byte)b);
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static void WriteReply(Stream stream, HttpReply reply)
    {
        byte[] body = reply.Body;
        string extra = "";
        if (reply.Gzip)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(body);
            body = ms.ToArray();
            extra = "Content-Encoding: gzip\r\n";
        }
        // Each connection here serves a single request and sends Connection: close, whereas
        // HTTP/1.1 keeps connections open by default.
        WriteAscii(stream, $"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\nContent-Type: {reply.ContentType}\r\n" +
            $"Content-Length: {body.Length}\r\n{extra}Connection: close\r\n\r\n");
        stream.Write(body);
        stream.Flush();
    }

    private static void WriteAscii(Stream stream, string s)
    {
        byte[] b = Encoding.ASCII.GetBytes(s);
        stream.Write(b);
        stream.Flush();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=stubs", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }
}
