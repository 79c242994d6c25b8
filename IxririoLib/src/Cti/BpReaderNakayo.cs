/*
 * Receives call notices from a CTI device over TCP and passes them to a callback. The constructor
 * starts listening at once. An accept thread gives each connection its own receive thread, which
 * cuts the byte stream into frames between 0x02 and 0x03. OnMessage then takes a port, a number
 * and an extra field from each frame that has a known type code. Open and Close only switch
 * whether results reach onCalled, and Terminate stops accepting connections.
 */
using System.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;
using System.Net;
using System.Net.Sockets;
using Ixririo.Lib.Net;

namespace Ixririo.Lib.Cti
{
    /// <summary>
    /// ビィポーレージョン システム 
    /// ナカヨ通信機器  VPS-1／XW05C
    /// DP100C-PS(Light)
    /// </summary>
    internal class BpReaderNakayo : IBpReader
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(BpReaderNakayo));

        /// <summary>
        /// This is invoked on a connection's receive thread, not on the thread that built this
        /// reader.
        /// </summary>
        private readonly Cti.OnCalledBp onCalled;
        private readonly Socket sockServer;
        /// <summary>
        /// This flag is checked only at the end of OnMessage, so frames that arrive while closed
        /// are still read and parsed, then dropped.
        /// </summary>
        private bool isOpen;
        private bool isTerminated;

        internal BpReaderNakayo(Cti.OnCalledBp onCalled, int port)
        {
            this.onCalled = onCalled;
            this.sockServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.sockServer.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 10 * 1000);

            this.sockServer.Bind(new IPEndPoint(IPAddress.Any, port));
            this.sockServer.Listen(100);
            // Accepting starts here, before Open is called, and goes on until Terminate.
            new Thread(new ThreadStart(this.AcceptWorker)) { IsBackground = true, Name = "AcceptWorker" }.Start();
        }

        public bool Open()
        {
            this.isOpen = true;
            return true;
        }

        public void Close()
        {
            this.isOpen = false;
        }

        public void Terminate()
        {
            this.isOpen = false;
            // The flag is set before the listener closes. Closing makes the blocked Accept throw,
            // and AcceptWorker breaks out only if it already sees this flag; otherwise it logs the
            // error and retries.
            this.isTerminated = true;
            this.sockServer.Close();
        }

        private void AcceptWorker()
        {
            while (true)
            {
                try
                {
                    Socket sock = this.sockServer.Accept();
                    new Thread(new ParameterizedThreadStart(this.RcvWorker)) { IsBackground = true, Name = "RcvWorker" }.Start(sock);
                }
                catch (Exception e)
                {
                    if (this.isTerminated)
                    {
                        break;
                    }
                    logger.Warn("error in Accept", e);
                }
            }
        }

        private void RcvWorker(object obj)
        {
            Socket sock = (Socket)obj;
            try
            {
                NetworkStream stream = new NetworkStream(sock);
                byte[] readBuf = new byte[256];
                int rlen = 0;
                int rpos = 0;
                bool isStart = false;
                List<byte> list = new List<byte>();
                while (true)
                {
                    // rpos is the next unread byte and rlen is the count from the last read, so
                    // the buffer is refilled only when all its bytes are used.
                    if (rlen <= rpos)
                    {
                        rlen = stream.Read(readBuf, 0, readBuf.Length);
                        // A read of zero means the peer closed, and any frame still being
                        // collected in list is lost.
                        if (rlen == 0)
                        {
                            sock.Close();
                            return;
                        }
                        rpos = 0;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("read : " + BitConverter.ToString(readBuf, 0, rlen));
                        }
                    }

                    if (!isStart)
                    {
                        // Outside a frame, everything up to and including the next 0x02 is
                        // skipped.
                        int idx = this.FindIndex(readBuf, 0x02, rpos, rlen, -1);
                        if (idx == -1)
                        {
                            rpos = rlen;
                            continue;
                        }
                        rpos = idx + 1;
                        isStart = true;
                    }
                    else
                    {
                        // Inside a frame, bytes are gathered until 0x03, even across several
                        // reads. Example: reads of 02 41 42 03 02 43 pass 41 42 to OnMessage and
                        // leave 43 in list for the next read.
                        int idx = this.FindIndex(readBuf, 0x03, rpos, rlen, -1);
                        if (idx == -1)
                        {
                            for (int i = rpos; i < rlen; i++)
                            {
                                list.Add(readBuf[i]);
                            }
                            rpos = rlen;
                        }
                        else
                        {
                            for (int i = rpos; i < idx; i++)
                            {
                                list.Add(readBuf[i]);
                            }
                            this.OnMessage(list);
                            list.Clear();
                            rpos = idx + 1;
                            isStart = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
              // Exceptions from OnMessage and from the callback also land here, which closes this
              // connection.
              logger.Warn("error in Receive", e);
              sock.Close();
            }
        }

        private void OnMessage(List<byte> list)
        {
            if (list.Count <= 8)
            {
                return;
            }
            byte[] buf = list.ToArray();
            // Bytes 2–3 hold a two-character type code, and frames with any code not listed below
            // are dropped.
            string key = Encoding.GetEncoding("Shift_JIS").GetString(buf, 2, 2);
            switch (key)
            {
                case "D7":   // ナンバーディスプレイ
                case "C7":   // 標準データ
                case "CF":   // CI(拡張付き)
                case "D0":   // CI(拡張なし)
                case "D1":   // CI/標準データ
                case "D4":   // NR
                case "FB":   // 機器異常
                case "FC":   // 装置復帰
                case "F4":   // ハードフック
                case "F2":   // キュー
                    break;
                default:
                    return;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnCalled : " + BitConverter.ToString(buf));
            }
            string port = Encoding.GetEncoding("Shift_JIS").GetString(buf, 0, 2);
            // Bytes 0–1 hold the port in decimal. The round trip through Int32 drops leading
            // zeros, so "05" becomes "5", and non-digits throw.
            port = Int32.Parse(port).ToString();
            // The number runs from index 8 to the first '/', or to the end of the frame when there
            // is no '/'.
            int idx = this.FindIndex(buf, 0x2f, 8);
            string number = Encoding.GetEncoding("Shift_JIS").GetString(buf, 8, idx - 8);
            // Values starting with '$' are codes rather than digits, and any unlisted '$' code
            // becomes NUMBER_UNKNOWN.
            if (number == "$P")
            {
                number = Cti.NUMBER_NONOTICE;
            }
            else if (number == "$C")
            {
                number = Cti.NUMBER_PUBLIC;
            }
            else if (number == "$O" || number == "$S")
            {
                number = Cti.NUMBER_OUTOFRANGE;
            }
            else if (number.StartsWith("$"))
            {
                number = Cti.NUMBER_UNKNOWN;
            }
            // The extra field starts two bytes past the first '/', skipping the slash and one more
            // byte, and ends at the next '/' or the frame end. When nothing lies between, as when
            // the first '/' is missing or near the end, it is empty.
            int s2 = idx + 2;
            int e2 = this.FindIndex(buf, 0x2f, s2);
            string ext;
            if (s2 < e2)
            {
                ext = Encoding.GetEncoding("Shift_JIS").GetString(buf, s2, e2 - s2);
            }
            else 
            {
                ext = "";
            }
            if (this.isOpen)
            {
                this.onCalled(port, number, ext);
            }
        }

        private int FindIndex(byte[] data, byte b, int start)
        {
            return this.FindIndex(data, b, start, data.Length, data.Length);
        }

        /// <summary>
        /// Returns the first index of b in [start, end), or else defaultValue. RcvWorker passes -1,
        /// while the three-argument form gives data.Length.
        /// </summary>
        private int FindIndex(byte[] data, byte b, int start, int end, int defaultValue)
        {
            for (int i = start; i < end; i++)
            {
                if (data[i] == b)
                {
                    return i;
                }
            }
            return defaultValue;
        }

    }

}
