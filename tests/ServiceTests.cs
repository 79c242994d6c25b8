/*
 * Runs the library's licensing, shift lookup, mail and HTTP client code against the single hosts
 * process from Support.cs. The constructor makes that process the default web proxy, so requests
 * to any host name in these tests reach its local HTTP server. LicenseListener turns each license
 * callback into a text line that a test can wait for and parse. Tests that read the hosts log take
 * Count before acting and then read Since or WaitFor from that index, so output left by earlier
 * tests cannot match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Ixririo.Lib;
using Ixririo.Lib.License;
using Ixririo.Lib.Net;
using Ixririo.Lib.Rwork;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each callback appends one line with a fixed prefix to the inherited Lines, so a test can
    /// WaitFor a callback that may arrive after the call that caused it, then parse the value from
    /// the text after the prefix.
    /// </summary>
    public class LicenseListener : Lines, ILicenseListener
    {
        public void LicenseStateChanged(LibLicense.State state) { Add("state " + state); }
        public void LicenseKeyChanged(string licenseKey) { Add("key " + licenseKey); }
        public void TimeAvailableChanged(long time) { Add("available " + time); }
        /// <summary>
        /// The prefix "check " is six characters long, which is why the trial test strips it with
        /// Substring(6) before parsing the time.
        /// </summary>
        public void TimeCheckLocalChanged(long time) { Add("check " + time); }
    }

    public class ServiceTests
    {
        /// <summary>
        /// Shared by every license object below; its check URL is served by the hosts HTTP server
        /// because the constructor routes all web requests through it.
        /// </summary>
        private static readonly LicenseConfig config = new LicenseConfig {
            checkValidUrl = "http://license-check.example/license/check", production = 1, version = "1.0",
        };

        public ServiceTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test; only the
            // first call starts the process, and later calls just set the proxy again.
            HostsProcess.UseAsProxy();
        }

        [Fact]
        public void LicenseTrialAndRefusals()
        {
            string hardKey = LicenseCheker.CreateHardKey();
            // Five groups of four lowercase hex digits joined by hyphens, 24 characters in all;
            // the hard key must also match what LibLicense reports for this machine.
            Assert.Matches("^[0-9a-f]{4}(-[0-9a-f]{4}){4}$", hardKey);
            Assert.Equal(hardKey, LibLicense.GetHardKey());

            var listener = new LicenseListener();
            long before = DateTimeUtil.GetCurrentTime();
            // The third argument works as the trial end: here it is one hour of milliseconds after
            // now, so the state stays TRIAL, while the expired case below gets TRIAL_TERMINATE.
            var trial = new LibLicense("", LibLicense.State.TRIAL, before + 3600 * 1000, 0, config, listener);
            Assert.Equal(LibLicense.State.TRIAL, trial.GetState());
            // The check time is reported through the listener and not as a return value, so the
            // test waits for it and parses the number after the prefix.
            long checkTime = long.Parse(listener.WaitFor(l => l.StartsWith("check ")).Substring(6));
            Assert.True(before <= checkTime && checkTime == trial.timeCheckLocal);
            Assert.Equal(0, trial.GetOption());
            Assert.Equal(0, trial.GetNumber());
            Assert.False(trial.HasTimeout());

            // Both a full-length key that fails the check and a malformed one are refused, and
            // neither changes the state or the stored key.
            Assert.False(trial.RegisterLicense("0123-4567-89ab-cdef-1000"));
            Assert.False(trial.RegisterLicense("short"));
            Assert.Equal(LibLicense.State.TRIAL, trial.GetState());
            Assert.Equal("", trial.licenseKey);

            var ended = new LicenseListener();
            // This end time is already 1000 ms in the past when the object is built, so the
            // constructor itself moves the state on and reports it through the listener as the
            // enum's name.
            var over = new LibLicense("", LibLicense.State.TRIAL, before - 1000, 0, config, ended);
            Assert.Equal(LibLicense.State.TRIAL_TERMINATE, over.GetState());
            ended.WaitFor(l => l == "state TRIAL_TERMINATE");

            // the refusing server keeps a cancelled registration cancelled
            var cancelled = new LibLicense("0123-4567-89ab-cdef-1000", LibLicense.State.REGISTER_CANCEL, 0, 0, config, new LicenseListener());
            Assert.Equal(LibLicense.State.REGISTER_CANCEL, cancelled.GetState());
            Assert.False(cancelled.RegisterLicense("0123-4567-89ab-cdef-1000"));
            Assert.Equal(LibLicense.State.REGISTER_CANCEL, cancelled.GetState());
        }

        [Fact]
        public void LicenseCheckRejectsAndEncodeStrFormats()
        {
            string hardKey = LicenseCheker.CreateHardKey();
            // A null key yields false rather than an exception.
            Assert.False(LicenseCheker.CheckLicense(null, hardKey, "1.0", 1));
            Assert.False(LicenseCheker.CheckLicense("0123-4567-89ab-cdef-1", hardKey, "1.0", 1));      // too short
            Assert.False(LicenseCheker.CheckLicense("0123-4567-89ab-cdef-002", hardKey, "1.0", 1));    // too short
            Assert.False(LicenseCheker.CheckLicense("0123-4567-89ab-cdef-0020", hardKey, "1.0", 1));   // wrong product
            Assert.False(LicenseCheker.CheckLicense("0123-4567-89ab-cdef-0010", hardKey, "1.0", 1));   // wrong hash
            // A hard key that CreateHardKey could not have produced is refused as well.
            Assert.False(LicenseCheker.CheckLicense("0123-4567-89ab-cdef-0010", "free_1.0", "1.0", 1));

            // EncodeStr drops hyphens, pads on the right with '0' to 20 characters and regroups
            // them by four: "abcdef" becomes "abcdef" followed by fourteen zeros.
            Assert.Equal("abcd-ef00-0000-0000-0000", Encryptor.EncodeStr("ab-cd-ef"));
            // Input longer than 20 characters keeps only its last 20: the 25 characters after
            // hyphen removal lose "01234".
            Assert.Equal("5678-9abc-defg-hijk-lmno", Encryptor.EncodeStr("01234-56789abcdefghijklmno"));
            Assert.Equal("0123-4567-89ab-cdef-0123", Encryptor.EncodeStr("0123456789abcdef0123"));
        }

        [Fact]
        public void ShiftsOfTheDate()
        {
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => true;
            RwWork[] works = RwApi.SelectWork("hime@example.com", "secret", new DateTime(2026, 12, 18, 20, 0, 0));
            // Shifts come back in the order the server lists them; times are plain integers, so a
            // start of 100 prints without a leading zero.
            Assert.Equal(new[] { "さくら 20261218 1800-2300", "さくら 20261218 100-300" },
                works.Select(w => w.himeName + " " + w.date + " " + w.fixTimeStart + "-" + w.fixTimeEnd));
            // A date without shifts gives an empty array, not null.
            Assert.Empty(RwApi.SelectWork("hime@example.com", "secret", new DateTime(2026, 12, 20)));

            // A rejected login raises a plain Exception that carries a two-line, user-facing
            // message joined by CRLF.
            var e = Assert.Throws<Exception>(() => RwApi.SelectWork("hime@example.com", "wrong", new DateTime(2026, 12, 18)));
            Assert.Equal("出勤データの取得に失敗しました。\r\nメールアドレスとパスワードを確認してください。", e.Message);

            // The log index taken before the calls lets the check below see only what these two
            // calls caused.
            int start = HostsProcess.Shared.Count;
            Assert.Empty(RwApi.SelectWork("", "secret", DateTime.Now));
            Assert.Empty(RwApi.SelectWork("hime@example.com", null, DateTime.Now));
            // The pause gives any request these calls might have sent time to show up in the log
            // before the check that the shift endpoint was never called.
            System.Threading.Thread.Sleep(300);
            Assert.DoesNotContain(HostsProcess.Shared.Since(start), l => l.Contains("/ajax/api/fcti"));
        }

        [Fact]
        public void MailReachesServerInIso2022Jp()
        {
            HostsProcess hosts = HostsProcess.Shared;
            MailUtil mail = MailUtil.INSTANCE;
            // MailUtil is a singleton, so these SMTP settings stay in place for later uses in the
            // same run.
            mail.SmtpHost = "127.0.0.1";
            mail.SmtpPort = HostsProcess.SmtpPort;
            mail.FromAddr = "shop@example.com";

            int start = hosts.Count;
            mail.Send("boss@example.com", new List<string> { "cc1@example.com" }, "本日の出勤", "さくらさんが出勤です。");
            // Sending may finish in the hosts process after Send returns, so the test waits up to
            // 10 s for the end marker printed after that index.
            hosts.WaitFor(l => l == "smtp end", 10000, start);
            List<string> lines = hosts.Since(start);
            // The envelope line lists the recipients in the order To then Cc.
            Assert.Contains("smtp mail from <shop@example.com> to <boss@example.com>,<cc1@example.com>", lines);
            // The subject must be an RFC 2047 "B" encoded word whose bytes are the ISO-2022-JP
            // (code page 50220) form of the text.
            Assert.Contains("smtp| Subject: =?iso-2022-jp?B?" + Convert.ToBase64String(Encoding.GetEncoding(50220).GetBytes("本日の出勤")) + "?=", lines);
            Assert.Contains(lines, l => l.StartsWith("smtp| To: ") && l.Contains("boss@example.com"));
            Assert.Contains(lines, l => l.StartsWith("smtp| Cc: ") && l.Contains("cc1@example.com"));
            // Lowercased because the header's case and spacing of the charset value are up to the
            // mail code.
            Assert.Contains(lines, l => l.ToLower().StartsWith("smtp| content-type: text/plain; charset=iso-2022-jp"));
            Assert.Contains("さくらさんが出勤です。", Body(lines));

            start = hosts.Count;
            var addrList = new List<string> { "a@example.com", "b@example.com", "c@example.com" };
            // With only a list, the first address becomes To and the rest become Cc.
            mail.Send(addrList, "件名", "本文");
            // The caller's list must come back unchanged, still holding its three addresses.
            Assert.Equal(3, addrList.Count);
            hosts.WaitFor(l => l == "smtp end", 10000, start);
            lines = hosts.Since(start);
            Assert.Contains("smtp mail from <shop@example.com> to <a@example.com>,<b@example.com>,<c@example.com>", lines);
            Assert.Contains(lines, l => l.StartsWith("smtp| To: ") && l.Contains("a@example.com") && !l.Contains("b@"));
            Assert.Contains(lines, l => l.StartsWith("smtp| Cc: ") && l.Contains("b@example.com") && l.Contains("c@example.com"));
            Assert.Contains("本文", Body(lines));
        }

        /// <summary>The body of a printed message, decoded from its transfer encoding and ISO-2022-JP.</summary>
        private static string Body(List<string> lines)
        {
            // The first bare "smtp| " line separates headers from body; if there is none, IndexOf
            // gives -1, so no header is searched and every line is read as body.
            int blank = lines.IndexOf("smtp| ");
            string encoding = lines.Take(blank).FirstOrDefault(l => l.ToLower().StartsWith("smtp| content-transfer-encoding:")) ?? "";
            // Each logged line starts with the six-character prefix "smtp| ", which Substring(6)
            // removes; body lines are joined with CRLF until the end marker.
            string body = string.Join("\r\n", lines.Skip(blank + 1).TakeWhile(l => l != "smtp end").Select(l => l.Substring(6)));
            if (encoding.ToLower().Contains("base64")) return Encoding.GetEncoding(50220).GetString(Convert.FromBase64String(body));
            if (encoding.ToLower().Contains("quoted-printable"))
            {
                // Soft line breaks "=\r\n" are removed first, then each "=XX" (uppercase hex)
                // becomes the character with that byte value, for example "=1B" becomes ESC.
                body = System.Text.RegularExpressions.Regex.Replace(body.Replace("=\r\n", ""), "=([0-9A-F]{2})", m => "" + (char)Convert.ToByte(m.Groups[1].Value, 16));
            }
            // Latin-1 (code page 28591) maps characters 0 to 255 one-to-one to bytes, which turns
            // the text back into the raw ISO-2022-JP bytes before decoding them.
            return Encoding.GetEncoding(50220).GetString(Encoding.GetEncoding(28591).GetBytes(body));
        }

        [Fact]
        public void NetHttpGetAndPost()
        {
            string url = "http://127.0.0.1:" + HostsProcess.HttpPort;
            Assert.Equal("02,03", NetHttp.Get(url + "/download/version/dctalk"));
            // The reply is checked as readable JSON, so Get must hand back decoded text, and it
            // must also accept a parameter whose value is null.
            string gzipped = NetHttp.Get(url + "/filter/comment_get", new Dictionary<string, string> { { "movieId", "tube1" }, { "none", null } });
            Assert.StartsWith("{\"list\":[[\"tube1\",\"1765000000000\",\"\",\"かわいい\",\"1500\"]", gzipped);
            // This host name is reached only through the proxy set in the constructor; "%26" keeps
            // the ampersand inside the movieId value.
            Assert.Equal("{\"list\":[]}", NetHttp.Get("http://comment-service.example/filter/comment_get?movieId=x%26y"));
            string posted = NetHttp.Post(url + "/ajax/api/fcti", new Dictionary<string, string> {
                { "mail", "hime@example.com" }, { "password", "secret" }, { "method", "selectWork2" }, { "date", "20261219" } });
            Assert.Equal("{\"status\":0,\"list\":[{\"himeName\":\"さくら\",\"date\":20261219,\"fixTimeStart\":1900,\"fixTimeEnd\":2400}]}", posted);
            // A path the server does not know surfaces as a WebException, not as a returned
            // string.
            Assert.Throws<WebException>(() => NetHttp.Get(url + "/missing"));
        }
    }
}
