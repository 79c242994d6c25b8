// Stand-in for BpSaxa64Proxy.exe, the 64-bit bridge that BpReaderSaxa64 starts and talks to over RpcClient:
// an RpcServer on the port of BpSaxa64Proxy.ini ([BpSaxa64ProxyConfig] port) that serves Open (→ bool), Close and
// Terminate through the library's own BpSaxaLib (so through the SAXA driver stand-in, stubs/mtmwapi), and sends
// OnCalled(line, number) to its clients for each call BpSaxaLib reports. It is started without arguments.
using System;
using System.Threading;
using Ixririo.Lib;
using Ixririo.Lib.Cti;
using Ixririo.Lib.Net;

namespace BpSaxa64Proxy
{
    public class BpSaxa64ProxyConfig
    {
        public int port = 19250;
    }

    internal class Program : IRpcCallbackServer
    {
        private RpcServer server;
        private BpSaxaLib lib;

        private static void Main()
        {
            var config = new BpSaxa64ProxyConfig();
            ConfigReader.ReadConfigFile(config, PathUtil.GetPathOfExeDir("BpSaxa64Proxy.ini"));
            var proxy = new Program();
            proxy.server = new RpcServer(proxy);
            proxy.lib = new BpSaxaLib((line, number, ext) => proxy.server.Send("OnCalled", line, number));
            proxy.server.Start(config.port, 10);
            Thread.Sleep(Timeout.Infinite);
        }

        public object NotifyReceived(long connId, string name, object[] args)
        {
            switch (name)
            {
                case "Open":
                    return lib.Open();
                case "Close":
                    lib.Close();
                    return null;
                case "Terminate":
                    lib.Terminate();
                    return null;
                default:
                    throw new Exception("illegal message : " + name);
            }
        }

        public void NotifyClientConnected(long connId, string addr) { }

        public void NotifyClientClosed(long connId) { }

        public void NotifyTunnClosed() { }
    }
}
