/*
 * Detects incoming calls from serial-port CTI devices and from one shared BP reader, and raises
 * the called and closed events. Serial ports live in port2Reader, keyed by port name, each with a
 * reader chosen by its type. BP names live in bpPortSet and all use the single bpReader, which is
 * opened when the first name is added and closed when the last is removed. port2Dialer holds
 * dialing connections for ports not used for listening, and it is guarded by the port2Reader lock;
 * bpPortSet has its own lock. A background loop started by the constructor checks the serial
 * readers every minute and replaces a reader when a fresh instance can open its port.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Ixririo.Lib.Cti
{

    /// <summary>
    /// CTI(着信検出)クラスです。
    /// </summary>
    public class Cti
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(Cti));

        /// <summary>着信電話番号：非通知</summary>
        public const string NUMBER_NONOTICE = "非通知";
        /// <summary>着信電話番号：公衆電話</summary>
        public const string NUMBER_PUBLIC = "公衆電話";
        /// <summary>着信電話番号：表示圏外</summary>
        public const string NUMBER_OUTOFRANGE = "表示圏外";
        /// <summary>着信電話番号：不明</summary>
        public const string NUMBER_UNKNOWN = "不明";
        /// <summary>着信電話番号：電話着信以外</summary>
        public const string NUMBER_NOPHONE = "電話着信以外";

        /// <summary>CTI種別: SMCX USB-Link2618</summary>
        public const int TYPE_USB = 0;
        /// <summary>CTI種別: エナジック ND-3FV</summary>
        public const int TYPE_ND3 = 1;
        /// <summary>CTI種別: 巴電子 ND4</summary>
        public const int TYPE_ND4 = 2;
        /// <summary>CTI種別: キーテク v1.03</summary>
        public const int TYPE_KEITAI = 20;
        /// <summary>CTI種別: みそら COMポートモードのポートを利用</summary>
        public const int TYPE_CMOS = 10;
        /// <summary>CTI種別: BP(ビーポーレージョン)：ナカヨ通信機器, SAXA </summary>
        public const int TYPE_BP = 100;

        /// <summary>
        /// These private BP driver codes are only accepted by SetBp, while Open uses TYPE_BP for
        /// every BP driver.
        /// </summary>
        private const int TYPE_BP_SAXA = 101;
        private const int TYPE_BP_SAXA64 = 102;
        private const int TYPE_BP_NAKAYO = 103;

        /// <summary>着信通知 </summary>
        public delegate void Called(string portName, string number);
        /// <summary>切断通知</summary>
        public delegate void Closed(string portName);
        /// <summary>BP着信通知</summary>
        public delegate void OnCalledBp(string line, string number, string ext);

        /// <summary>着信.</summary>
        public event Called called;

        /// <summary>切断.</summary>
        public event Closed closed;

        /// <summary>
        /// The lock on this dictionary also guards port2Dialer, so all access to either happens
        /// under it.
        /// </summary>
        private readonly Dictionary<string, ICtiPortReader> port2Reader = new Dictionary<string, ICtiPortReader>();
        private readonly Dictionary<string, IDialerConn> port2Dialer = new Dictionary<string, IDialerConn>();

        private HashSet<string> bpPortSet = new HashSet<string>();
        /// <summary>
        /// Starts as the do-nothing reader, whose Open returns false. An Open with TYPE_BP
        /// therefore fails until SetBp has chosen a driver.
        /// </summary>
        private IBpReader bpReader = BpReaderNull.INSTANCE;

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public Cti()
        {
            // The check loop runs for the life of the process; as a background thread it does not
            // block exit.
            new Thread(new ThreadStart(this.CheckPortConnectionLoop)) { Name = "CheckPortConnectionLoop", IsBackground = true}.Start();
        }

        /// <summary>
        /// 接続方法を指定し、CTIへのアクセスを開始します。
        /// </summary>
        /// <param name="type">種別</param>
        /// <param name="value">値</param>
        public void SetBp(int type, int value)
        {
            // Swaps in a new reader and leaves bpPortSet as it is; an unknown type leaves the
            // current reader in place. value is passed to the 64-bit and Nakayo readers, and
            // constructing the 64-bit reader can block while it connects.
            if (type == TYPE_BP_SAXA)
            {
                this.bpReader = new BpSaxaLib(this.notifyCalledBp);
            } 
            else if (type == TYPE_BP_SAXA64)
            {
                this.bpReader = new BpReaderSaxa64(this.notifyCalledBp, value);
            }
            else if (type == TYPE_BP_NAKAYO)
            {
                this.bpReader = new BpReaderNakayo(this.notifyCalledBp, value);
            }
        }

        /// <summary>
        /// 指定したポートを開始します。
        /// </summary>
        /// <param name="portName">コムポート名( COM1とか)</param>
        /// <param name="type">CTI種別</param>
        /// <returns>成功ならtrue</returns>
        public bool Open(string portName, int type)
        {
            // For BP, a repeated name returns true with no other action. The shared reader is
            // opened only when the set is empty, so opening "1" and then "d200" calls
            // bpReader.Open once.
            if (type == TYPE_BP)
            {
                lock (this.bpPortSet)
                {
                    if (this.bpPortSet.Contains(portName))
                    {
                        return true;
                    }
                    // If the reader fails to open for the first name, nothing is added and false
                    // is returned.
                    if (this.bpPortSet.Count == 0 && !this.bpReader.Open())
                    {
                        return false;
                    }
                    this.bpPortSet.Add(portName);
                    return true;
                }
            }
            else
            {
                lock (this.port2Reader)
                {
                    // A name already in either port2Reader or bpPortSet counts as open and returns
                    // true.
                    if (this.IsConnecting(portName))
                    {
                        return true;
                    }
                    ICtiPortReader portReader;
                    if (type == TYPE_USB)
                    {
                        portReader = new CtiPortReader(portName, this);
                    }
                    else if (type == TYPE_ND3)
                    {
                        portReader = new CtiPortReaderNd3(portName, this);
                    }
                    else if (type == TYPE_ND4)
                    {
                        // ND4 and any unknown type use the same reader class as USB.
                        portReader = new CtiPortReader(portName, this);
                    }
                    else if (type == TYPE_KEITAI)
                    {
                        // The Keitai reader takes over the port, so any dialer already on it is
                        // disposed first. After that, GetDialerConn hands back the Keitai reader
                        // itself.
                        if (this.port2Dialer.ContainsKey(portName))
                        {
                            this.port2Dialer[portName].Dispose();
                            this.port2Dialer.Remove(portName);
                        }
                        portReader = new CtiPortReaderKeitai(portName, this);
                    }
                    else if (type == TYPE_CMOS)
                    {
                        portReader = new CtiPortReaderCmos(portName, this);
                    }
                    else
                    {
                        portReader = new CtiPortReader(portName, this);
                    }
                    // A reader is stored only if OpenAndCheck succeeds, so a failed open leaves no
                    // entry.
                    if (!portReader.OpenAndCheck())
                    {
                        return false;
                    }
                    this.port2Reader[portName] = portReader;
                    return true;
                }
            }
        }

        /// <summary>
        /// とにかく、 何かのPortに接続済みならtrue、しないならfalseを返す。
        /// </summary>
        /// <returns>戻り値</returns>
        public bool IsConnecting()
        {
            // The two locks are taken one after the other rather than nested, so the result
            // reflects each collection at a slightly different moment.
            lock (this.port2Reader)
            {
                if (this.port2Reader.Count != 0)
                {
                    return true;
                }
            }
            lock (this.bpPortSet)
            {
                if (this.bpPortSet.Count != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// portNameが接続済みならtrue、しないならfalseを返す。
        /// </summary>
        /// <param name="portName">COM1とか</param>
        /// <returns>戻り値</returns>
        public bool IsConnecting(string portName)
        {
            lock (this.port2Reader)
            {
                if (this.port2Reader.ContainsKey(portName))
                {
                    return true;
                }
            }
            lock (this.bpPortSet)
            {
                if (this.bpPortSet.Contains(portName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 指定したポートを終了します。
        /// </summary>
        /// <param name="portName">コムポート名( COM1とか)</param>
        public void Close(string portName)
        {
            // A name is looked up in both collections. A serial reader is removed before it is
            // disposed, and the shared BP reader is closed only when its last name goes.
            lock (this.port2Reader)
            {
                if (this.port2Reader.ContainsKey(portName))
                {
                    ICtiPortReader reader = this.port2Reader[portName];
                    this.port2Reader.Remove(portName);
                    reader.Dispose();
                }
            }
            lock (this.bpPortSet)
            {
                if (this.bpPortSet.Contains(portName))
                {
                    this.bpPortSet.Remove(portName);
                    if (this.bpPortSet.Count == 0)
                    {
                        this.bpReader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// 全ての終了処理を終わらせます。
        /// プロセスが終了する前に呼び出します。
        /// </summary>
        public void Terminate()
        {
            // Serial readers are disposed and the BP reader is terminated, but port2Dialer entries
            // are left for DisposeAllDialerConn.
            lock (this.port2Reader)
            {
                foreach (ICtiPortReader v in this.port2Reader.Values)
                {
                    v.Dispose();
                }
                this.port2Reader.Clear();
            }
            lock (this.bpPortSet)
            {
                this.bpPortSet.Clear();
                this.bpReader.Terminate();
            }
        }

        /// <summary>
        /// 受け取った番号が正しいならtrue、特別な番号ならfalseを返します。
        /// </summary>
        /// <param name="number">番号</param>
        /// <returns>正しければtrue</returns>
        public static bool IsValidNumber(string number)
        {
            // Empty text and each of the five special labels count as invalid. For example, "非通知"
            // returns false and a digit string returns true.
            return number != "" && 
            number != NUMBER_NONOTICE && 
            number != NUMBER_PUBLIC && 
            number != NUMBER_OUTOFRANGE && 
            number != NUMBER_UNKNOWN && 
            number != NUMBER_NOPHONE;
        }

        /// <summary>
        /// IDialerConnを取得する。 
        /// 指定されたportNameがすでに待ち受けポートで使われているならエラー、
        /// ダイヤラーとして使われているならそれ、
        /// まだ使われていなかったら新しいものを作成して返します。
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <returns>ダイヤラーコネクション</returns>
        public IDialerConn GetDialerConn(string portName)
        {
            lock (this.port2Reader)
            {
                // A Keitai reader on the port serves as the dialer, and any other reader on it
                // makes the method throw. This check runs before the dialer lookup so a listening
                // port is never handed out for dialing.
                ICtiPortReader p = DictUtil.GetValue(this.port2Reader, portName);
                if (p is CtiPortReaderKeitai)
                {
                    return (CtiPortReaderKeitai)p;
                }
                else if (p != null)
                {
                    throw new Exception("comポートが利用中です。：" + portName);
                }
                else if (this.port2Dialer.ContainsKey(portName))
                {
                    return this.port2Dialer[portName];
                }
                else
                {
                    // DialerConn opens the serial port in its constructor, so an open failure
                    // throws here and nothing is stored.
                    DialerConn conn = new DialerConn(portName);
                    this.port2Dialer[portName] = conn;
                    return conn;
                }
            }
        }

        /// <summary>
        /// 全てのダイヤラーを終了します。
        /// </summary>
        public void DisposeAllDialerConn()
        {
            lock (this.port2Reader)
            {
                foreach (IDialerConn p in this.port2Dialer.Values)
                {
                    p.Dispose();
                }
                this.port2Dialer.Clear();
            }
        }

        //--------------------------------------------------------------------
        // call from CtiPortReader
        //--------------------------------------------------------------------

        internal void notifyCalled(string portName, string number)
        {
            if (this.called != null)
            {
                // Runs on whichever reader thread reports the call.
                this.called(portName, number);
            }
        }

        internal void notifyClosed(string portName)
        {
            lock (this.port2Reader)
            {
                // Removing the entry lets a later Open create a new reader and keeps the check
                // loop from replacing it. The event is raised after the lock is released.
                this.port2Reader.Remove(portName);
            }
            if (this.closed != null)
            {
                this.closed(portName);
            }
        }

        internal void notifyCalledBp(string line, string number, string ext)
        {
            if (logger.IsDebugEnabled)
            {
                // These messages are written at Info level, but only when debug logging is
                // enabled.
                logger.Info("ENTER : " + line + ", " + number + ", " + ext);
            }
            // An empty number from the driver is reported as non-notification.
            if (TextUtil.IsEmpty(number))
            {
                number = Cti.NUMBER_NONOTICE;
            }
            string portName;
            lock (this.bpPortSet)
            {
                // The line name is matched first, then "d" plus the extension. For example, with
                // line "3" and ext "200", "3" wins if it is registered, otherwise "d200",
                // otherwise the call is dropped.
                if (this.bpPortSet.Contains(line))
                {
                    portName = line;
                }
                else if (this.bpPortSet.Contains("d" + ext))
                {
                    portName = "d" + ext;
                }
                else
                {
                    portName = null;
                }
            }
            // Unregistered lines and calls with no subscribers raise nothing.
            if (portName != null && this.called != null)
            {
                this.called(portName, number);
            }
            if (logger.IsDebugEnabled)
            {
                logger.Info("EXIT : ");
            }
        }

        //--------------------------------------------------------------------

        private void CheckPortConnectionLoop()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(60 * 1000);
                    lock (this.port2Reader)
                    {
                        // The values are copied first because replacing an entry while enumerating
                        // the dictionary would make the enumeration throw.
                        List<ICtiPortReader> readerList = new List<ICtiPortReader>();
                        foreach (ICtiPortReader reader in this.port2Reader.Values)
                        {
                            readerList.Add(reader);
                        }
                        foreach (ICtiPortReader reader in readerList)
                        {
                            ICtiPortReader newReader = reader.NewInstance();
                            // When a fresh instance can open the port, the old reader is disposed
                            // and the new one takes its place under the same name.
                            if (newReader.TryOpen())
                            {
                                string portName = reader.GetPortName();
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("detection invalid COM : " + portName);
                                }
                                reader.Dispose();
                                this.port2Reader[portName] = newReader;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged and the loop carries on with the next one-minute
                    // cycle.
                    logger.Warn("exception occurred : " + e.Message, e);
                }
            }
        }

    }

}
