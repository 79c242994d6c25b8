/*
 * Tracks this installation's license state and keeps it current. The constructor runs Start, which
 * checks the stored key locally against the machine's hard key, asks the check server, and picks a
 * State. Start then launches a background thread that repeats the check every five hours. Server
 * answers are longs: -1 means the hard key is not registered, -2 means no usable reply, 0 means
 * the registration is invalid, and any other value is the new available time. Start uses -3
 * locally to mean "not asked yet". Each change of key, state, check time or available time is
 * reported to the supplied ILicenseListener; the public fields are shared with the worker thread.
 */
using System;
using System.Threading;
using log4net;
using Ixririo.Lib.Net;
using System.Collections.Generic;

namespace Ixririo.Lib.License {
    public class LibLicense
    {
        public enum State
        {
            TRIAL, TRIAL_TERMINATE, REGISTER, REGISTER_TERMINATE, REGISTER_CANCEL
        }

        /// <summary>
        /// Current state. Every change made inside this class goes through SetState, so the
        /// listener hears about each transition.
        /// </summary>
        public State state;
        public string licenseKey;
        public readonly string hardKey;
        /// <summary>
        /// For a trial this is the trial end, compared with the current time in
        /// CheckTrialAvailable; for a timed key it is the server-supplied time stored by
        /// SetTimeAvailable.
        /// </summary>
        public long timeAvailable;
        /// <summary>
        /// Time of the last successful check, in the DateTimeUtil long form. CheckTimeCheckServer
        /// uses it to detect a clock set back while the server cannot be reached.
        /// </summary>
        public long timeCheckLocal;

        private readonly LicenseConfig config;
        private readonly ILicenseListener listener;

        private static readonly ILog logger = LogManager.GetLogger(typeof(LibLicense));

        /// <summary>
        /// コンストラクタ。外部からのライセンス管理は、このコンストラクタを利用して行う。
        /// </summary>
        public LibLicense(string licenseKey, State state, long timeAvailable, long timeCheckLocal, LicenseConfig config, ILicenseListener listener)
        {
            this.licenseKey = licenseKey;
            this.state = state;
            this.config = config;
            this.listener = listener;
            // Computed from this machine's disk serial each time an instance is made, so a key
            // bound to another machine fails CheckLicense here.
            this.hardKey = GetHardKey();
            this.timeAvailable = timeAvailable;
            this.timeCheckLocal = timeCheckLocal;
            // Start runs synchronously, including a blocking server POST, so the constructor does
            // not return until the first state is decided.
            this.Start();
        }
        public State GetState()
        {
            return this.state;
        }

        /// <summary>
        /// Accepts a new key only if the state is not REGISTER_CANCEL, the key passes the local
        /// hash check, and the server does not answer -1. A timed key also needs a usable server
        /// time: -2 or 0 rejects it. An untimed key is accepted even when the server is
        /// unreachable.
        /// </summary>
        public bool RegisterLicense(string licenseKey)
        {
            if (this.state == State.REGISTER_CANCEL) {
                return false;
            }
            if (!LicenseCheker.CheckLicense(licenseKey, hardKey, config.version, config.production)) {
                return false;
            }
            long timeServer = CheckServer(licenseKey);
            if (timeServer == -1) {  // ハードキー非登録
                return false;
            }
            // Timed keys store the server's time as timeAvailable before switching to REGISTER;
            // untimed keys never touch timeAvailable.
            if (HasTimeout(licenseKey)) {
                if (timeServer == -2 || timeServer == 0) {  // サーバ通信不可 又は 登録無効
                    return false;
                }
                this.licenseKey = licenseKey;
                this.listener.LicenseKeyChanged(licenseKey);

                SetTimeAvailable(timeServer);
                SetState(State.REGISTER);
                return true;
            } else {
                this.licenseKey = licenseKey;
                this.listener.LicenseKeyChanged(licenseKey);

                SetState(State.REGISTER);
                return true;
            }
        }

        /// <summary>
        /// Reads the hex digit at index 23 of the key, so "A" there yields 10; an empty key yields
        /// 0. Non-empty keys are assumed to be at least 24 characters.
        /// </summary>
        public int GetOption() {
            if (TextUtil.IsEmpty(this.licenseKey)) {
                return 0;
            } else {
                return Convert.ToInt32(this.licenseKey.Substring(23, 1), 16);
            }
        }

        /// <summary>
        /// Reads two hex digits at indices 17 and 18, so "1F" yields 31; an empty key yields 0.
        /// </summary>
        public int GetNumber()
        {
            if (TextUtil.IsEmpty(this.licenseKey)) {
                return 0;
            } else {
                return Convert.ToInt32(this.licenseKey.Substring(17, 2), 16);
            }
        }

        public bool HasTimeout() {
            return HasTimeout(this.licenseKey);
        }
        /// <summary>
        /// Same value as the hardKey field, available without an instance.
        /// </summary>
        public static string GetHardKey() {
            return LicenseCheker.CreateHardKey();
        }

        private void Start() {
            long timeServer = -3;
            // Copied before any SetTimeCheckLocal call, so the rollback check compares against the
            // previously stored time.
            long timeCheckLocal = this.timeCheckLocal;
            // A cancelled license stays cancelled unless the server answers 0 or a time; only then
            // does the normal evaluation below run.
            if (this.state == State.REGISTER_CANCEL) {
                timeServer = this.CheckServer(this.licenseKey);
                if (timeServer == -2 || timeServer == -1) {  // サーバ通信不可 又は ハードキー無効
                    return;  // この場合は、登録キャンセルのまま
                }
            }
            if (LicenseCheker.CheckLicense(this.licenseKey, this.hardKey, config.version, config.production)) {
                if (timeServer == -3) timeServer = this.CheckServer();
                if (timeServer == -1) {  //　ハードキー無効
                    SetState(State.REGISTER_CANCEL);
                } else {
                    if (this.HasTimeout()) {  // 時限版
                        if (timeServer == -2) {  // サーバ通信不可
                            // Offline grace: the key stays REGISTER until two days past
                            // timeAvailable, as long as the last check time is not later than now.
                            if(CheckTimeCheckServer(timeCheckLocal)) {  //　巻き戻し時刻になければ有効
                                SetTimeCheckLocal();
                                SetState(State.REGISTER);
                            } else {
                                SetState(State.REGISTER_TERMINATE);
                            }
                        } else if (timeServer == 0) {  // 登録無効
                            SetState(State.REGISTER_TERMINATE);
                        } else {
                            SetTimeCheckLocal();
                            SetState(State.REGISTER);
                            SetTimeAvailable(timeServer);
                        }
                    } else {
                        SetTimeCheckLocal();
                        SetState(State.REGISTER);
                    }
                }
            } else {  // 未登録
                // An unregistered install runs as TRIAL while now is at or before timeAvailable;
                // once past it, it becomes TRIAL_TERMINATE.
                if (CheckTrialAvailable()) {  // 試用ライセンス認証済
                    SetTimeCheckLocal();
                    SetState(State.TRIAL);
                } else {  // 試用ライセンス認証できない
                    SetState(State.TRIAL_TERMINATE);
                }
            }
            // Background thread, so it does not keep the process alive. It is started whatever
            // state was chosen, but it only acts on TRIAL and REGISTER.
            var checkWorker = new Thread(StartCheckWorker);
            checkWorker.Name = "LicenseCheckWorker";
            checkWorker.IsBackground = true;
            checkWorker.Start();
        }

        private void StartCheckWorker() {
            while (true) {
                try {
                    // 5 * 3600 * 1000 = 18,000,000 ms, five hours. The first recheck happens only
                    // after this sleep, since Start has just checked.
                    const int CHECK_INTERVAL_TIME = 5 * 3600 * 1000;
                    Thread.Sleep(CHECK_INTERVAL_TIME);

                    // States other than TRIAL and REGISTER are never rechecked, so a terminated or
                    // cancelled license stays that way until RegisterLicense or a new instance.
                    if (this.state == State.TRIAL) {
                        if (CheckTrialAvailable()) {  // 有効
                            SetTimeCheckLocal();
                        } else {
                            SetState(State.TRIAL_TERMINATE);
                        }
                    } else if (this.state == State.REGISTER) {
                        // Captured before the server call, for the same rollback comparison as in
                        // Start.
                        long timeCheckLocal = this.timeCheckLocal;
                        long timeServer = this.CheckServer(this.licenseKey);
                        if (timeServer == -1) {  // ハードキー無効
                            SetState(State.REGISTER_CANCEL);
                        } else if (this.HasTimeout()) {  // 時限あり
                            if (timeServer == -2) {  // サーバー通信不可
                                if(CheckTimeCheckServer(timeCheckLocal)) {  //　巻き戻し時刻になければ有効
                                    SetTimeCheckLocal();
                                } else {
                                    SetState(State.REGISTER_TERMINATE);
                                }
                            } else if (timeServer == 0) {  // 登録無効
                                SetState(State.REGISTER_TERMINATE);
                            } else {
                                SetTimeCheckLocal();
                                SetTimeAvailable(timeServer);
                            }
                        }
                    }
                } catch (Exception e) {
                    logger.Warn("exception in LicenseCheckWorker", e);
                }
            }
        }

        private void SetState(State state) {
            // Skips unchanged values so the listener fires only on real transitions;
            // SetTimeAvailable does the same, while SetTimeCheckLocal always notifies.
            if (state == this.state) return;
            this.state = state;
            this.listener.LicenseStateChanged(state);
        }

        private void SetTimeCheckLocal() {
            this.timeCheckLocal = DateTimeUtil.ToLong(DateTime.Now);
            this.listener.TimeCheckLocalChanged(this.timeCheckLocal);
        }

        private void SetTimeAvailable(long timeAvailable) {
            if (timeAvailable == this.timeAvailable) return;
            this.timeAvailable = timeAvailable;
            this.listener.TimeAvailableChanged(timeAvailable);
        }

        private long CheckServer() {
            return this.CheckServer(this.licenseKey);
        }

        /// <summary>
        /// POSTs the key as the "license" field to config.checkValidUrl. An empty or null reply, an
        /// unverifiable reply, or any exception (including a failed parse) all become -2.
        /// </summary>
        private long CheckServer(string licenseKey) {
            try {
                Dictionary<string, string> content = new Dictionary<string, string>();
                content.Add("license", licenseKey);
                string result = NetHttp.Post(this.config.checkValidUrl, content);
                if (result == null || result == "") {
                    return -2;
                }
                long time = ParseCheckServerResult(result);
                if (time == -2) {
                    return -2;
                }
                return time;
            } catch (Exception) {
                return -2;
            }
        }

        /// <summary>
        /// Expects "time_status_hash", where hash must equal HashUtil.Hash("time_status"). For
        /// example, "123_1_h" returns 123 when h is Hash("123_1"). With fewer than three parts, or
        /// a mismatched hash, it returns -2. The status part only feeds the hash.
        /// </summary>
        private long ParseCheckServerResult(string result)
        {
            string[] array = result.Split('_');
            if (array.Length < 3) {
                return -2;
            }
            string timeStr   = array[0];
            string statusStr = array[1];
            string hashServer = array[2];
            string hashClient = HashUtil.Hash(timeStr + "_" + statusStr);
            if (hashServer != hashClient) {
                return -2;
            }
            return Int64.Parse(timeStr);
        }

        private bool CheckTrialAvailable() {
            return DateTimeUtil.ToLong(DateTime.Now) <= this.timeAvailable;
        }

        /// <summary>
        /// Example: if timeAvailable is day 10, a check on day 11 passes and a check on day 13
        /// fails. The second condition fails whenever the stored last-check time lies in the
        /// future.
        /// </summary>
        private bool CheckTimeCheckServer(long timeCheckServerLast) {
            DateTime timeNow = DateTime.Now;
            DateTime timeCheckLocal = DateTimeUtil.FromLong(timeCheckServerLast);
            DateTime timeAvailable = DateTimeUtil.FromLong(this.timeAvailable);
            return timeNow < timeAvailable.AddDays(2) && timeCheckLocal <= timeNow;
        }

        /// <summary>
        /// Keys shorter than 22 characters count as untimed. Otherwise an odd hex digit at index 21
        /// marks a timed key, so "3" is timed and "4" is not.
        /// </summary>
        private static bool HasTimeout(string license) {
            if (license.Length < 22) return false;
            return (Convert.ToInt32(license.Substring(21, 1), 16) % 2) != 0;
        }
    }
}
