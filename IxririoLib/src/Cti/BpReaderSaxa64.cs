/*
 * Reaches the 64-bit SAXA BP driver through a separate BpSaxa64Proxy process, exchanging RPC
 * messages over a localhost port. The constructor starts that process if it is not running and
 * then connects. Open, Close and Terminate are sent as named requests and wait for the reply.
 * Incoming "OnCalled" messages arrive through NotifyReceived and are passed to the onCalled
 * delegate. When the connection drops, NotifyConnClosed reconnects.
 */
using System;
using System.Threading;
using log4net;
using Ixririo.Lib.Net;
using System.Diagnostics;

namespace Ixririo.Lib.Cti
{
    /// <summary>
    /// from BR04のBpReader64版
    /// </summary>
    internal class BpReaderSaxa64 : IBpReader, IRpcCallbackClient
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(BpReaderSaxa64));

        private readonly RpcClient client;
        private readonly Cti.OnCalledBp onCalled;
        private readonly int port;

        internal BpReaderSaxa64(Cti.OnCalledBp onCalled, int port)
        {
            this.onCalled = onCalled;
            this.port = port;
            // The proxy is only started when no process with that name is running, so several
            // instances share one proxy.
            if (Process.GetProcessesByName("BpSaxa64Proxy").Length==0)
            {
                Process.Start("BpSaxa64Proxy.exe");
            }
            this.client = new RpcClient(this);
            // Makes up to ten connection attempts with a 30-second sleep after each failure. The
            // tenth failure throws, so the constructor can block for about four and a half minutes
            // before it gives up.
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    this.client.Connect("localhost", port);
                }
                catch (Exception e)
                {
                    logger.Warn("connect failed", e);
                    if (i==10)
                    {
                        throw new Exception("初期化に失敗しました。\r\n\r\nアプリケーションを再起動してください。");
                    }
                    Thread.Sleep(30 * 1000);
                    continue;
                }
                break;
            }
        }

        public bool Open()
        {
            // The proxy's reply to "Open" must be a boolean; any other reply makes the cast throw.
            return (bool)this.client.SendAndReceive("Open", new object[0]);
        }

        public void Close()
        {
            this.client.SendAndReceive("Close", new object[0]);
        }

        public void Terminate()
        {
            this.client.SendAndReceive("Terminate", new object[0]);
        }

        public void NotifyConnClosed(bool closeTunn)
        {
            // Retries without limit every 30 seconds, and the first attempt waits too. This blocks
            // the thread that reported the closed connection until a connection succeeds.
            while (true)
            {
                Thread.Sleep(30 * 1000);
                try
                {
                    this.client.Connect("localhost", this.port);
                }
                catch (Exception e)
                {
                    logger.Warn("connect failed", e);
                    continue;
                }
                break;
            }
        }

        public object NotifyReceived(string name, object[] args)
        {
            switch (name)
            {
                case "OnCalled":
                    // The first argument is the line and the second is the caller number. The
                    // extension is always empty for this driver.
                    this.onCalled((string)args[0], (string)args[1], "");
                    return null;
                default:
                    // Any other message name throws back to the RPC layer.
                    throw new Exception("illegal message : " + name);
            }
        }

    }

}
