// Stand-in for the tunnelling server: relays between one RPC server for each ownerId and that server's clients.
// Frames as MessageTunn writes them (big-endian): type and count as uint16, then each part as Int32 length and bytes.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace Hosts;

public static class TunnStub
{
    private const int ALIVE = 0x01, INIT_SERVER_TUNN = 0x11, INIT_RESULT_TUNN_SERVER = 0x12, INIT_CLIENT_TUNN = 0x21,
        INIT_RESULT_TUNN_CLIENT = 0x22, NOTIFY_CLOSE_TUNN_SERVER = 0x31, NOTIFY_CLOSE_TUNN_CLIENT = 0x32,
        CLIENTCONN_TUNN_SERVER = 0x41, CLIENTCLOSE_SERVER_TUNN = 0x42, SEND_TUNN_SERVER = 0x52, SEND_TUNN_CLIENT = 0x54,
        NOTIFY_TUNN_CLIENT = 0x55;
    private const int SUCCESS = 0, FAILURE_SERVER_DUPLICATE = 0x21, FAILURE_CLIENT_NOSERVER = 0x31;

    private class Peer
    {
        public Stream Stream;
        public int ConnId;
        public string OwnerId;
        public readonly ConcurrentDictionary<int, Peer> Clients = new();
        public void Send(int type, params byte[][] parts) { lock (this) Write(Stream, type, parts); }
    }

    private static readonly ConcurrentDictionary<string, Peer> servers = new();
    private static int connIdLast;

    public static void Handle(TcpClient client)
    {
        var peer = new Peer { Stream = client.GetStream() };
        (int type, byte[][] parts) = Read(peer.Stream);
        peer.OwnerId = Encoding.UTF8.GetString(parts[0]);
        if (type == INIT_SERVER_TUNN) RunServer(peer);
        else if (type == INIT_CLIENT_TUNN) RunClient(peer, Encoding.UTF8.GetString(parts[1]));
    }

    private static void RunServer(Peer server)
    {
        if (!servers.TryAdd(server.OwnerId, server))
        {
            server.Send(INIT_RESULT_TUNN_SERVER, Str(server.OwnerId), U16(FAILURE_SERVER_DUPLICATE));
            Program.Log("tunn server refused, duplicate: " + server.OwnerId);
            return;
        }
        server.Send(INIT_RESULT_TUNN_SERVER, Str(server.OwnerId), U16(SUCCESS));
        Program.Log("tunn server: " + server.OwnerId);
        try
        {
            while (true)
            {
                (int type, byte[][] parts) = Read(server.Stream);
                if (type == ALIVE) server.Send(ALIVE);
                else if (type == SEND_TUNN_CLIENT && server.Clients.TryGetValue(ToU16(parts[1]), out Peer one)) one.Send(SEND_TUNN_CLIENT, parts[0]);
                else if (type == NOTIFY_TUNN_CLIENT) foreach (Peer c in server.Clients.Values) c.Send(SEND_TUNN_CLIENT, parts[0]);
                else if (type == CLIENTCLOSE_SERVER_TUNN && server.Clients.TryGetValue(ToU16(parts[0]), out Peer closed)) closed.Send(NOTIFY_CLOSE_TUNN_CLIENT);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        finally
        {
            servers.TryRemove(server.OwnerId, out _);
            foreach (Peer c in server.Clients.Values)
            {
                try { c.Send(NOTIFY_CLOSE_TUNN_CLIENT); } catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
                c.Stream.Close();
            }
            Program.Log("tunn server gone: " + server.OwnerId);
        }
    }

    private static void RunClient(Peer client, string addr)
    {
        if (!servers.TryGetValue(client.OwnerId, out Peer server))
        {
            client.Send(INIT_RESULT_TUNN_CLIENT, Str(client.OwnerId), U16(FAILURE_CLIENT_NOSERVER));
            Program.Log("tunn client refused, no server: " + client.OwnerId);
            return;
        }
        client.ConnId = Interlocked.Increment(ref connIdLast) & 0xffff;
        server.Clients[client.ConnId] = client;
        client.Send(INIT_RESULT_TUNN_CLIENT, U16(client.ConnId), U16(SUCCESS));
        server.Send(CLIENTCONN_TUNN_SERVER, U16(client.ConnId), Str(addr));
        Program.Log("tunn client " + client.ConnId + ": " + client.OwnerId);
        try
        {
            while (true)
            {
                (int type, byte[][] parts) = Read(client.Stream);
                if (type == ALIVE) client.Send(ALIVE);
                else if (type == NOTIFY_TUNN_CLIENT) server.Send(SEND_TUNN_SERVER, parts[0], U16(client.ConnId));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        finally
        {
            if (server.Clients.TryRemove(client.ConnId, out _))
            {
                try { server.Send(NOTIFY_CLOSE_TUNN_SERVER, U16(client.ConnId)); } catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
            Program.Log("tunn client gone: " + client.ConnId);
        }
    }

    private static byte[] Str(string s) => Encoding.UTF8.GetBytes(s);
    private static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
    private static int ToU16(byte[] b) => b[0] << 8 | b[1];

    private static (int, byte[][]) Read(Stream stream)
    {
        byte[] head = new byte[4];
        stream.ReadExactly(head);
        var parts = new byte[head[2] << 8 | head[3]][];
        for (int i = 0; i < parts.Length; i++)
        {
            byte[] size = new byte[4];
            stream.ReadExactly(size);
            parts[i] = new byte[size[0] << 24 | size[1] << 16 | size[2] << 8 | size[3]];
            stream.ReadExactly(parts[i]);
        }
        return (head[0] << 8 | head[1], parts);
    }

    private static void Write(Stream stream, int type, byte[][] parts)
    {
        var buf = new MemoryStream();
        buf.Write(U16(type));
        buf.Write(U16(parts.Length));
        foreach (byte[] part in parts)
        {
            buf.Write(new[] { (byte)(part.Length >> 24), (byte)(part.Length >> 16), (byte)(part.Length >> 8), (byte)part.Length });
            buf.Write(part);
        }
        stream.Write(buf.ToArray());
        stream.Flush();
    }
}
