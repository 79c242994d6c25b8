/*
 * Reads caller-ID data from serial ports and reports it to a Cti object: incoming numbers go to
 * notifyCalled, and a port that fails or closes goes to notifyClosed. CtiPortReader is a
 * standalone reader for fixed 31-byte frames. CtiPortReaderBase holds the open, dispose and error
 * handling shared by three device readers. Each of those copies bytes from the shared 256-byte
 * bufTemp into its own list, then parses what it completes: bracketed CID text, AT-command lines,
 * or frames from 0x02 to 0x03. Opening follows one order: reset the buffer, open the port, drain
 * pending bytes with ReadAndAbort, then subscribe to DataReceived, so leftover bytes are never
 * parsed. SafeSerialPort keeps the stream it opened so that Dispose can close it after the port
 * stops reporting IsOpen.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Timers;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using log4net;

namespace Ixririo.Lib.Cti
{
    /// <summary>
    /// Assembles exactly 31 bytes into buffer, counting them in current. It acknowledges each
    /// completed frame and reports a number unless the frame arrived within TIME_DUPLICATE of the
    /// previous frame.
    /// </summary>
    internal class CtiPortReader : ICtiPortReader, IDisposable
    {
        /// <summary>
        /// A partial frame older than this is dropped the next time data arrives.
        /// </summary>
        private static readonly TimeSpan TIMEOUT = new TimeSpan(0, 0, 10); // 10sec
        /// <summary>
        /// A frame completed within this time of the previous frame is still acknowledged but not
        /// reported.
        /// </summary>
        private static readonly TimeSpan TIME_DUPLICATE = new TimeSpan(0, 0, 3); // 3sec
        private static readonly ILog logger = LogManager.GetLogger(typeof(CtiPortReader));

        /// <summary>
        /// Written back after every complete frame, including frames suppressed as duplicates.
        /// </summary>
        private static readonly byte[] MSG_ACK = { 0x06 };
        private static readonly byte[] MSG_CHECK = { 0x02, 0x4D, 0x30, 0x31, 0x03 };

        /// <summary>
        /// Holds one frame. ParseNumber reads bytes 10 to 29 from it, so its length must stay at
        /// least 30.
        /// </summary>
        private readonly byte[] buffer = new byte[31];
        private readonly SafeSerialPort port;

        private Cti cti;
        /// <summary>
        /// Set when the first chunk of a frame arrives and compared with TIMEOUT to detect a
        /// stalled frame.
        /// </summary>
        private DateTime timeReadStart;
        /// <summary>
        /// Starts at DateTime.MinValue, so MinValue + 3s is already in the past and the first frame
        /// is always reported.
        /// </summary>
        private DateTime timeReadPrev;
        /// <summary>
        /// Number of bytes of buffer filled so far, from 0 to 31. ReadAndAbort overwrites buffer,
        /// so callers reset this before draining.
        /// </summary>
        private int current;
        /// <summary>
        /// Set first in Dispose so that a Disconnect(true) racing from an event handler does not
        /// call notifyClosed.
        /// </summary>
        private bool disposed;

        internal CtiPortReader(string portName, Cti cti)
        {
            // 9600 baud, even parity, 7 data bits, 1 stop bit.
            port = new SafeSerialPort(portName, 9600, Parity.Even, 7, StopBits.One);
            this.cti = cti;
            // With a 10 ms read timeout, Read throws TimeoutException almost at once when no data
            // is pending; ReadAndAbort relies on this to stop draining.
            port.ReadTimeout = 10;
            port.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorReceived);
        }

        /// <summary>
        /// Returns an unopened reader for the same port name and Cti, with its own SerialPort
        /// object.
        /// </summary>
        public ICtiPortReader NewInstance()
        {
            return new CtiPortReader(port.PortName, cti);
        }

        /// <summary>
        /// Returns false for an empty port name without opening anything. On any failure it logs
        /// the error and closes the port without notifying Cti.
        /// </summary>
        public bool OpenAndCheck()
        {
            string portName = port.PortName;
            if (portName == "") return false;

            try
            {
                current = 0;
                port.Open();
                ReadAndAbort();
                port.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
                return true;
            }
            catch (Exception e)
            {
                logger.Warn("open failed : " + portName, e);
                Disconnect(false);
                return false;
            }
        }

        public string GetPortName()
        {
            return port.PortName;
        }

        /// <summary>
        /// Same steps as OpenAndCheck, but a failure is neither logged nor followed by Disconnect;
        /// it only returns false.
        /// </summary>
        public bool TryOpen()
        {
            string portName = port.PortName;
            if (portName == "") return false;

            try
            {
                current = 0;
                port.Open();
                ReadAndAbort();
                port.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            // Disconnect(false) and port.Dispose share one try block, so if closing throws, the
            // port is not disposed and the failure is only logged.
            disposed = true;
            string portName = port.PortName;
            try
            {
                Disconnect(false);
                port.Dispose();
            }
            catch (Exception e)
            {
                logger.Warn("close failed : " + portName, e);
            }
        }

        /// <summary>
        /// Does nothing unless the port is open. The name is read before Close so it can be passed
        /// to notifyClosed.
        /// </summary>
        private void Disconnect(bool notify)
        {
            if (port.IsOpen)
            {
                string portName = port.PortName;
                port.Close();

                if (notify && !disposed)
                    cti.notifyClosed(portName);
            }
        }

        /// <summary>
        /// Any serial error closes the port and, unless disposed, tells Cti it closed.
        /// </summary>
        private void ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            logger.Warn("error received : " + port.PortName);
            Disconnect(true);
        }

        private void Write(byte[] message)
        {
            port.Write(message, 0, message.Length);
            // Flushes so the acknowledgement leaves at once instead of waiting in the stream.
            port.BaseStream.Flush();

            if (logger.IsDebugEnabled)
                logger.Debug("message write : " + BitConverter.ToString(message));
        }

        private void LogInfoBuffer(string message, int length)
        {
            if (logger.IsInfoEnabled)
                logger.Info(message + BitConverter.ToString(buffer, 0, length));
        }

        private void LogDebugBuffer(string message, int length)
        {
            if (logger.IsDebugEnabled)
                logger.Debug(message + BitConverter.ToString(buffer, 0, length));
        }

        private void LogDebugBuffer(string message, int offset, int length)
        {
            if (logger.IsDebugEnabled)
                logger.Debug(message + BitConverter.ToString(buffer, offset, length));
        }

        /// <summary>
        /// Repeatedly reads a full buffer's worth and logs it as discarded, until a read returns
        /// fewer bytes or times out. For example, with 40 bytes pending, the first read gets 31,
        /// the loop repeats, the second gets 9, and draining stops.
        /// </summary>
        private void ReadAndAbort()
        {
            try
            {
                int len;
                do
                {
                    len = port.Read(buffer, 0, buffer.Length);
                    LogInfoBuffer("message aborted : ", len);
                } while (len == buffer.Length);
            }
            catch (TimeoutException)
            {
            }
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // A frame started more than 10 s ago is discarded. For example, 12 bytes at T and
                // more at T+11s: the 12 are dropped, and the new read must supply all 31 bytes by
                // itself or it is discarded too. Here current stays 0, and timeReadStart is not
                // refreshed.
                if (current != 0 && timeReadStart.CompareTo(DateTime.Now.Subtract(TIMEOUT)) < 0)
                {
                    // read timeout
                    {
                        LogInfoBuffer("message aborted : ", current);
                        current = 0;
                    }

                    int len = port.Read(buffer, 0, buffer.Length);
                    LogDebugBuffer("data read : ", len);
                    if (len == buffer.Length)
                    {
                        ProcessBuffer();
                        ReadAndAbort();
                    }
                    else
                    {
                        LogInfoBuffer("message aborted : ", len);
                    }
                    return;
                }

                if (current == 0)
                    timeReadStart = DateTime.Now;

                // Reads only the room left, so a frame can never run past byte 31.
                int read = port.Read(buffer, current, buffer.Length - current);
                LogDebugBuffer("data read : ", current, read);
                current += read;

                // After a full frame, anything already waiting behind it is drained and discarded,
                // not kept as the start of the next frame.
                if (current == buffer.Length)
                {
                    ProcessBuffer();
                    ReadAndAbort();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("data read error : " + port.PortName, ex);
                Disconnect(true);
            }
        }

        private void ProcessBuffer()
        {
            if (logger.IsDebugEnabled)
                logger.Debug("message read : " + BitConverter.ToString(buffer, 0, buffer.Length));

            Write(MSG_ACK);

            // timeReadPrev is updated for every frame, including suppressed ones. Frames at 0s, 2s
            // and 4s report only the first one; frames at 0s and 4s report both.
            if (timeReadPrev.Add(TIME_DUPLICATE).CompareTo(DateTime.Now) < 0)
            {
                string tel = ParseNumber(buffer);
                cti.notifyCalled(port.PortName, tel);
            }
            current = 0;
            timeReadPrev = DateTime.Now;
        }

        /// <summary>
        /// Decodes bytes 10 to 29 as Shift_JIS and trims them. Single-letter codes map to fixed
        /// labels, and "E" or an empty field gives the same label. Anything else is returned
        /// unchanged as the number.
        /// </summary>
        private static string ParseNumber(byte[] message)
        {
            const int START_TEL = 10;
            const int LENGTH_TEL = 20;

            string number = Encoding.GetEncoding("Shift_JIS").GetString(message, START_TEL, LENGTH_TEL);
            number = number.Trim();

            switch (number)
            {
                case "P":
                    return "非通知";

                case "O":
                case "S":
                    return "表示圏外";

                case "C":
                    return "公衆電話";

                case "E":
                case "":
                    return "不明";

                default:
                    return number;
            }
        }
    }

    /// <summary>
    /// Shared lifecycle for the device readers. Subclasses supply ClearBuffer, the parsing in
    /// DataReceived(), NewInstance, and optionally OnPortOpen. Events are handled one at a time
    /// under lock(this).
    /// </summary>
    internal abstract class CtiPortReaderBase : ICtiPortReader, IDisposable
    {
        /// <summary>
        /// In milliseconds. It is used as the partial-message expiry and, in CtiPortReaderKeitai,
        /// as the write timeout and the wait for OK.
        /// </summary>
        internal static readonly int TIMEOUT = 10000; // 10sec
        private static readonly ILog logger = LogManager.GetLogger(typeof(CtiPortReaderBase));

        internal readonly SafeSerialPort port;
        internal readonly Cti cti;
        internal bool disposed;

        /// <summary>
        /// Scratch space for each Read. Its bytes are valid only until the next read, so subclasses
        /// copy what they need into their own lists.
        /// </summary>
        internal readonly byte[] bufTemp = new byte[256];
        /// <summary>
        /// NULL_TIME here means no partial message is in progress.
        /// </summary>
        internal DateTime timeReadStart = DateTimeUtil.NULL_TIME;

        internal CtiPortReaderBase(SafeSerialPort port, Cti cti)
        {
            this.port = port;
            this.cti = cti;
            port.ReadTimeout = 10;
            port.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorReceived);
        }

        /// <summary>
        /// Must drop any partial message and reset timeReadStart. It is called before every open.
        /// </summary>
        internal abstract void ClearBuffer();

        /// <summary>
        /// Parses one batch of received bytes. It runs under lock(this), and any exception it
        /// throws closes the port.
        /// </summary>
        internal abstract void DataReceived();

        public abstract ICtiPortReader NewInstance();

        /// <summary>
        /// Runs after the DataReceived subscription in both open methods. An exception here makes
        /// OpenAndCheck log and close the port.
        /// </summary>
        internal virtual void OnPortOpen()
        {
        }

        public bool OpenAndCheck()
        {
            string portName = port.PortName;
            if (portName == "") return false;

            try
            {
                ClearBuffer();
                port.Open();
                ReadAndAbort();
                port.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
                OnPortOpen();
                return true;
            }
            catch (Exception e)
            {
                logger.Warn("open failed : " + portName, e);
                Disconnect(false);
                return false;
            }
        }

        public string GetPortName()
        {
            return port.PortName;
        }

        public bool TryOpen()
        {
            string portName = port.PortName;
            if (portName == "") return false;

            try
            {
                ClearBuffer();
                port.Open();
                ReadAndAbort();
                port.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
                OnPortOpen();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Close and Dispose sit in separate try blocks, so a failed close still lets the port be
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            string portName = port.PortName;
            try
            {
                Disconnect(false);
            }
            catch (Exception e)
            {
                logger.Warn("close failed : " + portName, e);
            }
            try
            {
                port.Dispose();
            }
            catch (Exception e)
            {
                logger.Warn("close failed : " + portName, e);
            }
        }

        private void ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            logger.Warn("error received : " + port.PortName);
            Disconnect(true);
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Locks on the same object that CtiPortReaderKeitai passes to MonitorEx, so parsing
            // never overlaps another DataReceived call.
            lock (this)
            {
                try
                {
                    DataReceived();
                }
                catch (Exception ex)
                {
                    logger.Warn("data read error : " + port.PortName, ex);
                    Disconnect(true);
                }
            }
        }

        /// <summary>
        /// Linear search over bufTemp in the half-open range [start, end). Returns -1 if the byte
        /// is absent.
        /// </summary>
        internal int FindByte(byte target, int start, int end)
        {
            for (int pos = start; pos < end; pos++)
            {
                byte b = bufTemp[pos];
                if (b == target) return pos;
            }
            return -1;
        }

        /// <summary>
        /// Same draining as CtiPortReader.ReadAndAbort, in 256-byte chunks.
        /// </summary>
        private void ReadAndAbort()
        {
            try
            {
                int len;
                do
                {
                    len = port.Read(bufTemp, 0, bufTemp.Length);
                    LogInfoBuffer("message aborted : ", len);
                } while (len == bufTemp.Length);
            }
            catch (TimeoutException)
            {
            }
        }

        internal void LogInfoBuffer(string message, int length)
        {
            if (logger.IsInfoEnabled)
                logger.Info(message + BitConverter.ToString(bufTemp, 0, length));
        }

        internal void LogDebugBuffer(string message, int length)
        {
            if (logger.IsDebugEnabled)
                logger.Debug(message + BitConverter.ToString(bufTemp, 0, length));
        }

        internal void LogDebugBytes(string message, byte[] bytes)
        {
            if (logger.IsDebugEnabled)
                logger.Debug(message + BitConverter.ToString(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// A failed Close is logged and the notification is still attempted. Exceptions from
        /// notifyClosed are caught so they do not escape into the serial event thread.
        /// </summary>
        private void Disconnect(bool notify)
        {
            if (port.IsOpen)
            {
                string portName = port.PortName;
                try
                {
                    port.Close();
                }
                catch (Exception e)
                {
                    logger.Warn("close failed : " + portName, e);
                }

                if (notify && !disposed)
                {
                    try
                    {
                        cti.notifyClosed(portName);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("notifyClosed failed : " + portName, e);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 38400 baud, 8N1. Bytes are collected one at a time, and each "]" triggers a check for a
    /// fixed 8-byte trailer. Once the trailer is seen, everything collected so far is parsed as
    /// text.
    /// </summary>
    internal class CtiPortReaderCmos : CtiPortReaderBase
    {
        /// <summary>
        /// Grows until the trailer arrives or TIMEOUT expires, and has no other size limit.
        /// </summary>
        private readonly List<byte> bufMessage = new List<byte>();
        /// <summary>
        /// Captures the first two colon-separated fields after "[CID:", up to the next "]",
        /// ignoring case. "[CID:0123:n:z]" gives group 1 "0123" and group 2 "n".
        /// </summary>
        private Regex regex = new Regex("\\[CID:(.*?):(.*?):.*?\\]", RegexOptions.IgnoreCase);

        internal CtiPortReaderCmos(string portName, Cti cti)
            : base(new SafeSerialPort(portName, 38400, Parity.None, 8, StopBits.One), cti)
        {
        }

        public override ICtiPortReader NewInstance()
        {
            return new CtiPortReaderCmos(port.PortName, cti);
        }

        internal override void ClearBuffer()
        {
            timeReadStart = DateTimeUtil.NULL_TIME;
            bufMessage.Clear();
        }

        internal override void DataReceived()
        {
            int readLength = port.Read(bufTemp, 0, bufTemp.Length);
            LogDebugBuffer("data read : ", readLength);
            // A read of 0 bytes leaves the message buffer unchanged.
            if (readLength <= 0) return;

            // Because ProcessBufMessage clears the buffer after a trailer, several messages in one
            // read are handled one after another.
            for (int pos = 0; pos < readLength; pos++)
            {
                byte b = bufTemp[pos];
                AddByte(b);
                if (b == 0x5d) // ]
                {
                    ProcessBufMessage();
                }
            }
        }

        /// <summary>
        /// If a message started more than 10 s ago, it is dropped before this byte is added. The
        /// byte that starts an empty buffer restarts the clock.
        /// </summary>
        private void AddByte(byte b)
        {
            DateTime now = DateTime.Now;
            if (timeReadStart != DateTimeUtil.NULL_TIME && timeReadStart.AddMilliseconds(TIMEOUT) < now)
            {
                ClearBuffer();
            }
            if (bufMessage.Count == 0)
            {
                timeReadStart = now;
            }
            bufMessage.Add(b);
        }

        private void ProcessBufMessage()
        {
            // A "]" that is not part of the trailer, such as the one closing the CID block, leaves
            // the buffer as it is so bytes keep collecting.
            if (!CheckFskEnd()) return;

            // OK
            byte[] dataMessage = bufMessage.ToArray();
            LogDebugBytes("message read : ", dataMessage);

            string number = ParseNumber(dataMessage);
            if (number != null)
            {
                cti.notifyCalled(port.PortName, number);
            }
            // Cleared whether or not a number was found, so text that does not match the pattern
            // is discarded.
            ClearBuffer();
        }

        /// <summary>
        /// Uses the first match only; with no match it returns null and nothing is reported. Type
        /// "e", non-numeric text, or digits too long for a long give the fixed label. Otherwise the
        /// original text is returned, so "0123" keeps its leading zero.
        /// </summary>
        private string ParseNumber(byte[] bytes)
        {
            string str = Encoding.GetEncoding("Shift_JIS").GetString(bytes, 0, bytes.Length);
            Match match = regex.Match(str);
            if (match.Success)
            {
                string numText = match.Groups[1].Value.Trim();
                string typeText = match.Groups[2].Value.Trim();
                if (typeText == "e")
                {
                    return "非通知";
                }
                else
                {
                    long num;
                    if (long.TryParse(numText, out num))
                    {
                        return numText;
                    }
                    else
                    {
                        return "非通知";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Needs at least 8 bytes, then compares the last 8 with a fixed sequence ending in "]".
        /// </summary>
        private bool CheckFskEnd()
        {
            int count = bufMessage.Count;
            if (count < 8)
            {
                return false;
            }
            return bufMessage[count - 8] == 0x5b && bufMessage[count - 7] == 0x46 &&
                bufMessage[count - 6] == 0x53 && bufMessage[count - 5] == 0x4b &&
                bufMessage[count - 4] == 0x45 && bufMessage[count - 3] == 0x4e &&
                bufMessage[count - 2] == 0x44 && bufMessage[count - 1] == 0x5d;
        }
    }

    /// <summary>
    /// 9600 baud, 8N1. Reads text lines ending in 0x0a. RING lines and quoted numbers become
    /// notifications. Any line containing OK wakes a thread waiting in WriteAtCmd. Dial, PickUp and
    /// HangUp send AT commands through that wait.
    /// </summary>
    internal class CtiPortReaderKeitai : CtiPortReaderBase, IDialerConn
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(CtiPortReaderKeitai));

        private readonly List<byte> bufLine = new List<byte>();
        /// <summary>
        /// lastCallTime and lastCallNum suppress a repeat of the same number within 8 s.
        /// lastRingTime pairs consecutive RING lines.
        /// </summary>
        private DateTime lastCallTime = DateTimeUtil.NULL_TIME;
        private DateTime lastRingTime = DateTimeUtil.NULL_TIME;
        private string lastCallNum = "";

        internal CtiPortReaderKeitai(string portName, Cti cti)
            : base(new SafeSerialPort(portName, 9600, Parity.None, 8, StopBits.One), cti)
        {
            // 10000 ms, the same value as the wait for OK.
            port.WriteTimeout = TIMEOUT;
        }

        /// <summary>
        /// Raises DTR and sends AT+CLIP=1 followed by a 0x0d byte. It writes directly instead of
        /// using WriteAtCmd, so it does not wait for OK.
        /// </summary>
        internal override void OnPortOpen()
        {
            port.DtrEnable = true;
            byte[] NLbytes = { 0x0d };
            port.Write("AT+CLIP=1");
            port.Write(NLbytes, 0, NLbytes.Length);
            port.BaseStream.Flush();
        }

        public override ICtiPortReader NewInstance()
        {
            return new CtiPortReaderKeitai(port.PortName, cti);
        }

        internal override void ClearBuffer()
        {
            timeReadStart = DateTimeUtil.NULL_TIME;
            bufLine.Clear();
        }

        internal override void DataReceived()
        {
            // 行単位で読み込む
            int readLength = port.Read(bufTemp, 0, bufTemp.Length);

            LogDebugBuffer("data read : ", readLength);

            DateTime now = DateTime.Now;
            int pos = 0;

            // If a partial line is pending and still fresh, it is finished with the bytes up to
            // the first 0x0a. If it is stale, it is dropped and this read is parsed from the
            // start. For example, "RI" then "NG\r\n" become one line, "RING\r\n".
            if (timeReadStart != DateTimeUtil.NULL_TIME)
            {
                if (timeReadStart.AddMilliseconds(TIMEOUT) < now)
                {
                    ClearBuffer();
                }
                else
                {
                    int idx = FindNL(pos, readLength);
                    if (idx == -1)
                    {
                        AddBytes(pos, readLength - 1);
                        return;
                    }
                    AddBytes(pos, idx);
                    ProcessLine();
                    pos = idx + 1;
                }
            }

            // Each remaining line is processed in turn. timeReadStart is set for every segment,
            // but ProcessLine clears it, so only an unfinished tail keeps the timestamp.
            while (pos < readLength)
            {
                int idx = FindNL(pos, readLength);
                timeReadStart = now;
                if (idx == -1)
                {
                    AddBytes(pos, readLength - 1);
                    break;
                }

                AddBytes(pos, idx);
                ProcessLine();
                pos = idx + 1;
            }
        }

        private int FindNL(int start, int end)
        {
            return FindByte(0x0a, start, end);
        }

        /// <summary>
        /// end is inclusive, so the 0x0a ending a line is stored too; ParseLine's Trim removes it.
        /// </summary>
        private void AddBytes(int start, int end)
        {
            for (int pos = start; pos <= end; pos++)
            {
                byte b = bufTemp[pos];
                bufLine.Add(b);
            }
        }

        private void ProcessLine()
        {
            byte[] bytes = bufLine.ToArray();
            LogDebugBytes("line read : ", bytes);

            string number = ParseLine(bytes);
            if (number != null)
            {
                cti.notifyCalled(port.PortName, number);
            }
            ClearBuffer();
        }

        /// <summary>
        /// An OK line pulses waiters and then falls through, so it also resets lastRingTime. The
        /// first RING only records its time; a second RING within 8 s reports the empty number
        /// through CheckTimeOfNumber. Each RING moves lastRingTime, so RINGs at 0s, 3s and 6s
        /// report once, at 3s. Any other non-empty line resets ring pairing and returns the text
        /// between the first two quotes, so +CLIP: "0123",129 gives "0123".
        /// </summary>
        private string ParseLine(byte[] bytes)
        {
            string line = Encoding.ASCII.GetString(bytes, 0, bytes.Length).Trim();
            if (line.Length == 0) return null;

            // 結果
            if (line.Contains("OK"))
            {
                using (MonitorEx mon = new MonitorEx(this))
                {
                    mon.PulseAll();
                }
            }

            // 着信
            if (line.Equals("RING"))
            {
                DateTime current = DateTime.Now;
                if (lastRingTime != DateTimeUtil.NULL_TIME && current < lastRingTime.AddSeconds(8))
                {
                    lastRingTime = current;

                    //着番が非通の場合は文字数が０になり着信画面の内容が更新出来ない
                    //仕方がないので着番が非通の場合は"非通"の文字を着番に登録するようにした。
                    return CheckTimeOfNumber("");
                }

                lastRingTime = current;
                return null;
            }

            lastRingTime = DateTimeUtil.NULL_TIME;
            // ダイヤル通知(+CLIP: "番号",129,"",,"",0)
            int startNum = line.IndexOf('"');
            int endNum = line.IndexOf('"', startNum + 1);
            if (startNum == -1 || endNum == -1) return null;

            string number = line.Substring(startNum + 1, endNum - startNum - 1);
            return CheckTimeOfNumber(number);
        }

        /// <summary>
        /// Suppresses the same number within 8 s of its last sighting and moves lastCallTime even
        /// when suppressing, so repeats spaced under 8 s stay silent. An empty number becomes the
        /// fixed label.
        /// </summary>
        private string CheckTimeOfNumber(string number)
        {
            DateTime current = DateTime.Now;
            if (number == lastCallNum && current < lastCallTime.AddSeconds(8))
            {
                lastCallTime = current;
                return null;
            }

            lastCallNum = number;
            lastCallTime = current;

            if (TextUtil.IsEmpty(number))
            {
                return "非通知";
            }

            return number;
        }

        /// <summary>
        /// isPush chooses ATDT over ATDP. The command ends with a semicolon.
        /// </summary>
        public void Dial(string phone, bool isPush)
        {
            string atCmd;
            if (isPush)
                atCmd = "ATDT" + phone + ";";
            else
                atCmd = "ATDP" + phone + ";";

            WriteAtCmd(atCmd);
        }

        public void PickUp()
        {
            WriteAtCmd("ATH1");
        }

        public void HangUp()
        {
            WriteAtCmd("ATH0");
        }

        /// <summary>
        /// Writes the command and a 0x0d byte while holding the monitor on this, then waits on it
        /// for up to TIMEOUT. Any line containing OK pulses the monitor through ParseLine; if no
        /// pulse comes in time, an exception is thrown.
        /// </summary>
        private void WriteAtCmd(string cmd)
        {
            if (logger.IsInfoEnabled)
                logger.Info("write : " + cmd);

            using (MonitorEx mon = new MonitorEx(this))
            {
                byte[] NLbytes = { 0x0d };
                port.Write(cmd);
                port.Write(NLbytes, 0, NLbytes.Length);
                port.BaseStream.Flush();

                if (!mon.Wait(TIMEOUT))
                {
                    throw new Exception("操作がタイムアウトしました。");
                }
            }
        }
    }

    /// <summary>
    /// 9600 baud, 7E1. Keeps frames running from 0x02 to 0x03 and drops bytes outside them. Parsing
    /// matches CtiPortReader but needs at least 31 collected bytes.
    /// </summary>
    internal class CtiPortReaderNd3 : CtiPortReaderBase
    {
        private readonly List<byte> bufMessage = new List<byte>();

        internal CtiPortReaderNd3(string portName, Cti cti)
            : base(new SafeSerialPort(portName, 9600, Parity.Even, 7, StopBits.One), cti)
        {
        }

        public override ICtiPortReader NewInstance()
        {
            return new CtiPortReaderNd3(port.PortName, cti);
        }

        internal override void ClearBuffer()
        {
            timeReadStart = DateTimeUtil.NULL_TIME;
            bufMessage.Clear();
        }

        internal override void DataReceived()
        {
            int readLength = port.Read(bufTemp, 0, bufTemp.Length);

            LogDebugBuffer("data read : ", readLength);

            DateTime now = DateTime.Now;
            int pos = 0;

            // A pending frame is completed up to the first 0x03, or dropped if older than TIMEOUT.
            // For example, "0x02 A B" in one read and "C 0x03" in the next form one frame.
            if (timeReadStart != DateTimeUtil.NULL_TIME)
            {
                if (timeReadStart.AddMilliseconds(TIMEOUT) < now)
                {
                    ClearBuffer();
                }
                else
                {
                    int idx = FindEnd(pos, readLength);
                    if (idx == -1)
                    {
                        AddBytes(pos, readLength - 1);
                        return;
                    }
                    AddBytes(pos, idx);
                    ProcessMessage();
                    // 0x03を見つけたら次の検索はその次から
                    pos = idx + 1;
                }
            }

            while (pos < readLength)
            {
                // Bytes before the next 0x02 are discarded. With no 0x02 left, the rest of this
                // read is ignored.
                int idx = FindStart(pos, readLength);
                if (idx == -1) break;

                timeReadStart = now;

                int idxE = FindEnd(idx + 1, readLength);
                // An unfinished frame is saved from its 0x02 onward with the current time, to be
                // completed by a later read.
                if (idxE == -1)
                {
                    AddBytes(idx, readLength - 1);
                    return;
                }

                AddBytes(idx, idxE);
                ProcessMessage();

                // 完了したので次の検索は0x03の次から
                pos = idxE + 1;
            }
        }

        private int FindStart(int start, int end)
        {
            return FindByte(0x02, start, end);
        }

        private int FindEnd(int start, int end)
        {
            return FindByte(0x03, start, end);
        }

        private void AddBytes(int start, int end)
        {
            for (int pos = start; pos <= end; pos++)
            {
                byte b = bufTemp[pos];
                bufMessage.Add(b);
            }
        }

        private void ProcessMessage()
        {
            byte[] bytes = bufMessage.ToArray();
            LogDebugBytes("message read : ", bytes);

            string number = ParseNumber(bytes);
            if (number != null)
            {
                cti.notifyCalled(port.PortName, number);
            }
            ClearBuffer();
        }

        private string ParseNumber(byte[] bytes)
        {
            // Fewer than 31 bytes gives null, so the offsets 10 to 29 always exist. Longer frames
            // are read at the same offsets.
            if (bufMessage.Count < 31) return null;

            const int START_TEL = 10;
            const int MAX_LENGTH_TEL = 20;

            string number = Encoding.GetEncoding("Shift_JIS").GetString(bytes, START_TEL, MAX_LENGTH_TEL);
            number = number.Trim();

            switch (number)
            {
                case "P":
                    return "非通知";

                case "O":
                case "S":
                    return "表示圏外";

                case "C":
                    return "公衆電話";

                case "E":
                case "":
                    return "不明";

                default:
                    return number;
            }
        }
    }

    /// <summary>
    /// Open records the stream it created. Dispose closes that stream when the port was opened here
    /// but IsOpen now reports false, then runs the base Dispose. Every exception from Dispose(bool)
    /// is swallowed.
    /// </summary>
    public class SafeSerialPort : SerialPort
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SafeSerialPort));

        private bool userOpen;
        private System.IO.Stream SafeBaseStream;

        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }

        /// <summary>
        /// Declared with new, so calls made through a SerialPort-typed reference run
        /// SerialPort.Open and skip this bookkeeping.
        /// </summary>
        public new void Open()
        {
            base.Open();
            userOpen = true;
            SafeBaseStream = BaseStream;
        }

        public new void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// userOpen is cleared before closing, so a second dispose does not close the saved stream
        /// again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (userOpen && !IsOpen)
                {
                    try
                    {
                        userOpen = false;
                        if (disposing)
                        {
                            SafeBaseStream.Close();
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                base.Dispose(disposing);
            }
            catch (Exception)
            {
                // 握りつぶします
            }
        }
    }
}
