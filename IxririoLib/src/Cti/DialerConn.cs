/*
 * Drives a modem-style serial device with AT commands to dial, go off-hook and hang up. The
 * constructor opens the port at 9600 baud, 8 data bits, no parity and one stop bit, with 10-second
 * read and write timeouts, then raises DTR and empties both buffers. Each command goes through
 * WriteAtCmd. It writes the text and a carriage return, then reads replies and collects bytes into
 * bufLine up to each line feed. It stops at the first line containing "OK" or once 10 seconds have
 * passed. buf and bufLine are shared by every call on the instance, and nothing synchronizes them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using log4net;

namespace Ixririo.Lib.Cti
{
    /// <summary>
    /// ダイヤラのConnection実装 
    /// </summary>
    internal class DialerConn : IDialerConn, IDisposable
    {

        /// <summary>
        /// Logs under the CtiPortReader logger name, so dialer messages appear alongside the
        /// reader's.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(CtiPortReader));

        private readonly string portName;
        private readonly SafeSerialPort port;
        private readonly byte[] buf = new byte[1024];
        private readonly List<byte> bufLine = new List<byte>();

        internal DialerConn(string portName)
        {
            this.portName = portName;
            this.port = new SafeSerialPort(portName, 9600, Parity.None, 8, StopBits.One);
            this.port.ReadTimeout = 10 * 1000;
            this.port.WriteTimeout = 10 * 1000;
            // Open throws if the port cannot be opened, and the constructor then fails as a whole.
            this.port.Open();            
            port.DtrEnable = true;
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            if (logger.IsInfoEnabled)
            {
                logger.Info("open : " + portName);
            }
        }

        public void Dial(string phone, bool isPush)
        {
            string cmd;
            if (isPush)
            {
                // ATDT dials with tone and ATDP with pulse. The trailing semicolon is the Hayes
                // way of returning to command mode after dialing.
                cmd = "ATDT" + phone + ";";
            }
            else
            {
                cmd = "ATDP" + phone + ";";
            }
            this.WriteAtCmd(cmd);
        }

        public void PickUp()
        {
            // In Hayes commands, ATH1 takes the line off-hook and ATH0 puts it back on-hook.
            this.WriteAtCmd("ATH1");
        }

        public void HangUp()
        {
            this.WriteAtCmd("ATH0");
        }

        public string GetPortName()
        {
            return this.portName; 
        }

        public void Dispose()
        {
            this.port.Close();
            this.port.Dispose();
            if (logger.IsInfoEnabled)
            {
                logger.Info("disposed : " + this.portName);
            }
        }

        private void WriteAtCmd(string cmd)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("write : " + this.portName + ", " + cmd);
            }
            // A carriage return ends the AT command line.
            byte[] CR = new byte[] { 0x0D };
            this.port.Write(cmd);
            this.port.Write(CR, 0, CR.Length);
            this.port.BaseStream.Flush();
            DateTime s = DateTime.Now;
            while (true)
            {
                DateTime t = DateTime.Now;
                // The deadline is only checked between reads, so a call can take longer than 10
                // seconds when Read itself waits. Reaching the deadline returns silently, without
                // saying whether "OK" arrived.
                if (s.AddSeconds(10) < t)
                {
                    return;
                }
                int rlen = this.port.Read(this.buf, 0, this.buf.Length);
                if (logger.IsInfoEnabled && 0 < rlen)
                {
                    logger.Info("read : " + this.portName + ", " + BitConverter.ToString(this.buf, 0, rlen));
                }
                int rpos = 0;
                while (rpos < rlen)
                {
                    // For example, a read of "OK\r\n" finds the line feed at index 3. Bytes 0
                    // through 3 are added, and CheckLine trims them to "OK" and returns true.
                    int idx = this.FindNL(rpos, rlen);
                    if (idx == -1)
                    {
                        // With no line feed, the rest of the read, up to its last byte, stays in
                        // bufLine, so a line split across reads is joined on the next pass.
                        this.AddBytes(rpos, rlen-1);
                        break;
                    }
                    else
                    {
                        this.AddBytes(rpos, idx);
                        if (this.CheckLine())
                        {
                            return;
                        }
                        rpos = idx + 1;
                    }
                }
            }
        }

        /// <summary>
        /// The end index is exclusive here, whereas AddBytes treats its end index as inclusive.
        /// </summary>
        private int FindNL(int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                byte b = this.buf[i];
                if (b == 0x0a)
                {
                    return i;
                }
            }
            return -1;
        }

        private void AddBytes(int start, int end)
        {
            for (int i = start; i <= end; i++)
            {
                byte b = this.buf[i];
                this.bufLine.Add(b);
            }
        }

        /// <summary>
        /// バッファに残っている行をデータをチェックします。
        /// </summary>
        /// <returns>OKを含むならtrue</returns>
        private bool CheckLine()
        {
            // bufLine is cleared on every check, so lines without "OK", such as an echoed command,
            // are dropped.
            byte[] buf = this.bufLine.ToArray();
            this.bufLine.Clear();
            string line = Encoding.ASCII.GetString(buf, 0, buf.Length).Trim();
            return line.Contains("OK");
        }

}

}
