/*
 * Tests RpcServer and RpcClient, both directly over TCP and through the tunnelling server run by
 * HostsProcess. The two callback classes turn every notification into a line of text, so a test
 * waits for an event by waiting on that text. Exchange holds the script both ways share. The other
 * tests cover client limits, port change, values that cannot be read back, refusals by the tunnel,
 * and the byte layout of a tunnel message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ixririo.Lib.Net;
using Xunit;

namespace Tests
{
    /// <summary>
    /// lastConnId is set on each connect and read by Exchange right after it sees the connected
    /// line. NotifyReceived throws for "fail" and returns a Version for "version"; both are used to
    /// test how results travel back. Anything else is echoed as "re:" plus the first argument.
    /// </summary>
    public class RpcServerCallback : Lines, IRpcCallbackServer
    {
        public long lastConnId;
        public void NotifyClientConnected(long connId, string addr) { lastConnId = connId; Add("connected " + connId); }
        public void NotifyClientClosed(long connId) { Add("closed " + connId); }
        public void NotifyTunnClosed() { Add("tunn closed"); }
        public object NotifyReceived(long connId, string name, object[] args)
        {
            Add("received " + connId + " " + name + " " + args[0]);
            if (name == "fail") throw new InvalidOperationException("失敗：" + args[0]);
            if (name == "version") return new Version(1, 0);
            return "re:" + args[0];
        }
    }

    public class RpcClientCallback : Lines, IRpcCallbackClient
    {
        public void NotifyConnClosed(bool closeTunn) { Add("conn closed " + closeTunn); }
        public object NotifyReceived(string name, object[] args) { Add("received " + name + " " + args[0]); return null; }
    }

    public class RpcTests
    {
        /// <summary>
        /// Each direct test takes fresh ports from here, so a port still held by an earlier test's
        /// server is not reused.
        /// </summary>
        private static int portNext = 28300;

        /// <summary>
        /// With no owner the client connects directly; with an owner, it goes through the tunnel
        /// for that owner.
        /// </summary>
        private static RpcClient Connect(RpcClientCallback cb, int port, string owner = null)
        {
            var client = new RpcClient(cb);
            if (owner == null) client.Connect("127.0.0.1", port);
            else client.ConnectTunn("127.0.0.1", port, owner);
            return client;
        }

        /// <summary>A server behind the tunnelling server stand-in, for ownerId owner.</summary>
        private static RpcServer StartTunn(RpcServerCallback scb, int maxNumClient, string owner)
        {
            Assert.NotNull(HostsProcess.Shared);
            var server = new RpcServer(scb, false);
            server.ChangeMaxNumClient(maxNumClient);
            server.StartTunn("127.0.0.1", HostsProcess.TunnPort, owner);
            return server;
        }

        /// <summary>The calls that both ways share: request and reply, error, messages both ways, closes.</summary>
        private static void Exchange(RpcServer server, RpcServerCallback scb, int port, string owner)
        {
            var cb1 = new RpcClientCallback();
            var cb2 = new RpcClientCallback();
            RpcClient c1 = Connect(cb1, port, owner);
            scb.WaitFor(l => l.StartsWith("connected "));
            long id1 = scb.lastConnId;
            RpcClient c2 = Connect(cb2, port, owner);
            // Both connects give a "connected" line, so the second one is told apart by an id
            // other than the first.
            scb.WaitFor(l => l.StartsWith("connected ") && l != "connected " + id1);
            // The test expects direct ids below zero and tunnelled ids from zero up.
            Assert.True(owner == null ? id1 < 0 : id1 >= 0);

            Assert.Equal("re:こんにちは", c1.SendAndReceive("echo", "こんにちは"));
            scb.WaitFor(l => l == "received " + id1 + " echo こんにちは");
            // An exception thrown by the server callback is expected to be raised again at the
            // client with the same type and message.
            var e = Assert.Throws<InvalidOperationException>(() => c1.SendAndReceive("fail", "x"));
            Assert.Equal("失敗：x", e.Message);

            c2.Send("note", "一方向");
            scb.WaitFor(l => l.EndsWith(" note 一方向"));
            server.Send("news", "全員へ");
            cb1.WaitFor(l => l == "received news 全員へ");
            cb2.WaitFor(l => l == "received news 全員へ");

            c1.Close();
            scb.WaitFor(l => l == "closed " + id1);
            Assert.False(c1.IsConnecting());
            Assert.Throws<Exception>(() => c1.Send("x", 1));

            server.Stop();
            cb2.WaitFor(l => l.StartsWith("conn closed"));
            Assert.False(c2.IsConnecting());
        }

        [Fact]
        public void DirectCalls()
        {
            int port = portNext++;
            var scb = new RpcServerCallback();
            var server = new RpcServer(scb);
            server.Start(port, 5);
            Exchange(server, scb, port, null);
            // Exchange has already stopped the server, so connecting to its port fails.
            Assert.Throws<Exception>(() => Connect(new RpcClientCallback(), port));
        }

        [Fact]
        public void DirectLimitsAndPortChange()
        {
            int port = portNext++, port2 = portNext++;
            var scb = new RpcServerCallback();
            var server = new RpcServer(scb);
            server.Start(port, 2);
            var cbs = Enumerable.Range(0, 3).Select(i => new RpcClientCallback()).ToArray();
            RpcClient a = Connect(cbs[0], port);
            Assert.Equal("re:1", a.SendAndReceive("echo", 1));
            RpcClient b = Connect(cbs[1], port);
            Assert.Equal("re:2", b.SendAndReceive("echo", 2));
            // Connect succeeds, but with a limit of two the server closes this third client.
            RpcClient refused = Connect(cbs[2], port);  // past maxNumClient: the server closes it
            cbs[2].WaitFor(l => l.StartsWith("conn closed"));

            // Lowering the limit to one closes the earlier client a and keeps b working.
            server.ChangeMaxNumClient(1);
            cbs[0].WaitFor(l => l.StartsWith("conn closed"));
            Assert.Equal("re:3", b.SendAndReceive("echo", 3));

            // ChangePort closes the current clients and moves the listener: the old port refuses
            // and the new one answers.
            server.ChangePort(port2);
            cbs[1].WaitFor(l => l.StartsWith("conn closed"));
            Assert.Throws<Exception>(() => Connect(new RpcClientCallback(), port));
            RpcClient c = Connect(new RpcClientCallback(), port2);
            Assert.Equal("re:4", c.SendAndReceive("echo", 4));
            server.Stop();
        }

        /// <summary>Only messages, their plain values and exceptions are read back: another type closes the connection (or is dropped by a tunnelled server).</summary>
        [Fact]
        public void OtherTypesAreNotRead()
        {
            int port = portNext++;
            var scb = new RpcServerCallback();
            var server = new RpcServer(scb);
            server.Start(port, 5);
            RpcClient c = Connect(new RpcClientCallback(), port);
            Assert.Equal("re:1", c.SendAndReceive("echo", 1));
            // Sending a Version directly is expected to fail and drop the connection, as is a
            // Version returned by the server for "version"; a fresh client is needed after each.
            Assert.Throws<Exception>(() => c.SendAndReceive("echo", new Version(1, 0)));
            Assert.False(c.IsConnecting());
            c = Connect(new RpcClientCallback(), port);
            Assert.Throws<Exception>(() => c.SendAndReceive("version", "x"));
            Assert.False(c.IsConnecting());
            server.Stop();

            // Through the tunnel, a Version argument is expected to be dropped without closing:
            // the later "後" still arrives, and no line shows "2.0", the text of Version(2, 0). A
            // Version reply still closes the client.
            server = StartTunn(scb, 5, "owner-types");
            c = Connect(new RpcClientCallback(), HostsProcess.TunnPort, "owner-types");
            int start = scb.Count;
            c.Send("note", new Version(2, 0));
            c.Send("note", "後");
            scb.WaitFor(l => l.EndsWith(" note 後"), 5000, start);
            Assert.DoesNotContain(scb.Since(start), l => l.Contains("2.0"));
            Assert.Throws<Exception>(() => c.SendAndReceive("version", "x"));
            Assert.False(c.IsConnecting());
            server.StopTunn();
        }

        [Fact]
        public void TunnelledCalls()
        {
            var scb = new RpcServerCallback();
            RpcServer server = StartTunn(scb, 5, "owner-calls");
            Assert.True(server.IsConnectedTunn());
            Exchange(server, scb, HostsProcess.TunnPort, "owner-calls");
            // The Stop at the end of Exchange also reports the tunnel closed.
            scb.WaitFor(l => l == "tunn closed");
        }

        [Fact]
        public void TunnelledRefusalsAndLimit()
        {
            var scb = new RpcServerCallback();
            RpcServer server = StartTunn(scb, 1, "owner-limits");
            // Only one server may register an owner, so a second StartTunn for the same owner
            // fails with that message. A client for an owner with no server cannot connect.
            var e = Assert.Throws<Exception>(() => new RpcServer(new RpcServerCallback(), false).StartTunn("127.0.0.1", HostsProcess.TunnPort, "owner-limits"));
            Assert.Equal("トンネリングサーバーには、サーバーが一台のみ接続できます。", e.Message);
            e = Assert.Throws<Exception>(() => Connect(new RpcClientCallback(), HostsProcess.TunnPort, "owner-none"));
            Assert.Equal("サーバーに接続できません。", e.Message);

            var cb1 = new RpcClientCallback();
            RpcClient c1 = Connect(cb1, HostsProcess.TunnPort, "owner-limits");
            Assert.Equal("re:1", c1.SendAndReceive("echo", 1));
            var cb2 = new RpcClientCallback();
            // Past the limit of one, the extra client gets "conn closed False", closed through the
            // tunnel while the tunnel stays up, and c1 keeps working.
            Connect(cb2, HostsProcess.TunnPort, "owner-limits");  // past maxNumClient: closed through the tunnel
            cb2.WaitFor(l => l == "conn closed False");
            Assert.Equal("re:2", c1.SendAndReceive("echo", 2));

            // A limit of zero closes c1 as well.
            server.ChangeMaxNumClient(0);
            cb1.WaitFor(l => l == "conn closed False");
            server.StopTunn();
        }

        [Fact]
        public void MessageTunnFraming()
        {
            Type type = typeof(RpcClient).Assembly.GetType("Ixririo.Lib.Net.MessageTunn");
            // MessageTunn and its members are not public, so the message is built, written and
            // read back through reflection.
            object msg = Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[0], null);
            // 0x55 is the type that reads back as NOTIFY_TUNN_CLIENT.
            type.GetField("type", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(msg, Enum.ToObject(type.GetNestedType("TYPE", BindingFlags.NonPublic), 0x55));
            type.GetField("dataList", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(msg, new byte[2][]);
            type.GetMethod("SetStr", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(msg, new object[] { "所有者", 0 });
            type.GetMethod("SetUint16", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(msg, new object[] { 0xfffe, 1 });
            var ms = new MemoryStream();
            type.GetMethod("WriteTo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(msg, new object[] { ms });
            byte[] bytes = ms.ToArray();
            // The first eight bytes fit the type 0x55 and the item count 2 as two-byte big-endian
            // values, then the first item's length, 9, as four bytes; 9 is the UTF-8 length of the
            // three-character string. The total, 23, is that four-byte head plus, for each item, a
            // four-byte length and its data: 4 + (4 + 9) + (4 + 2).
            Assert.Equal(new byte[] { 0, 0x55, 0, 2, 0, 0, 0, 9 }, bytes.Take(8));
            Assert.Equal(4 + 4 + 9 + 4 + 2, bytes.Length);

            ms.Position = 0;
            object back = type.GetMethod("ReadFrom", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { ms });
            Assert.Equal("NOTIFY_TUNN_CLIENT", type.GetField("type", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(back).ToString());
            Assert.Equal("所有者", type.GetMethod("GetStr", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(back, new object[] { 0 }));
            Assert.Equal(0xfffe, type.GetMethod("GetUint16", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(back, new object[] { 1 }));

            // Dropping the last byte makes ReadFrom run out of data. It throws IOException, which
            // Invoke wraps in TargetInvocationException.
            ms.SetLength(bytes.Length - 1);
            ms.Position = 0;
            var e = Assert.Throws<TargetInvocationException>(() => type.GetMethod("ReadFrom", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { ms }));
            Assert.IsType<IOException>(e.InnerException);
        }
    }
}
