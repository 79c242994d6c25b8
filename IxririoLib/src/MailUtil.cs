/*
 * Process-wide SMTP sender: callers set host, port, sender, credentials and SSL on INSTANCE, then
 * call Send. Send builds a MailMessage, promoting the first CC address to To when no To is given,
 * B-encodes the subject, and sends through a fresh SmtpClient with a 20-second timeout. Both the
 * message and the client are disposed after each send.
 */
using System;
using System.Net.Mail;
using System.Text;
using System.Collections.Generic;

namespace Ixririo.Lib {
    public class MailUtil {
        private string smtpHost;
        private int smtpPort;
        private string fromAddr;
        private string fromName;
        private string authId;
        private string authPassword;
        private bool enableSsl;
        /// <summary>
        /// Body encoding, code page 50220, resolved once for every message.
        /// </summary>
        private static readonly Encoding ENCODING = Encoding.GetEncoding(50220);

        /// <summary>
        /// The single shared instance; its settings are static state for every caller.
        /// </summary>
        public static MailUtil INSTANCE = new MailUtil();
        

        private MailUtil()
        {
        }

        public string SmtpHost {
            get {
                return this.smtpHost;
            } set {
                this.smtpHost = value;
            }
        }

        public int SmtpPort {
            get {
                return this.smtpPort;
            } set {
                this.smtpPort = value;
            }
        }

        public string FromAddr {
            get {
                return this.fromAddr;
            } set {
                this.fromAddr = value;
            }
        }

        public string FromName {
            get {
                return this.fromName;
            } set {
                this.fromName = value;
            }
        }

        public string AuthId {
            get {
                return this.authId;
            } set {
                this.authId = value;
            }
        }

        public string AuthPassword {
            get {
                return this.authPassword;
            } set {
                this.authPassword = value;
            }
        }

        public bool EnableSsl {
            get {
                return this.enableSsl;
            } set {
                this.enableSsl = value;
            }
        }

        /// <summary>
        /// Passes no To address, so the first list entry becomes To and the rest become CC.
        /// </summary>
        public void Send(List<string> addrList, string subject, string body) {
            this.Send(null, addrList, subject, body);
        }

        /// <summary>
        /// With an empty toAddr and an empty ccList, returns without sending anything.
        /// </summary>
        public void Send (string toAddr, List<string> ccList, string subject, string body) {
            if (TextUtil.IsEmpty(toAddr)) {
                if (ccList.Count == 0) return;
                // Copies the list before removing the first entry, so the caller's list is left
                // unchanged.
                ccList = new List<string>(ccList);
                toAddr = ccList[0];
                ccList.RemoveAt(0);
            }
            using (MailMessage mailMsg = new MailMessage()) {
                mailMsg.BodyEncoding = ENCODING;
                mailMsg.From = new MailAddress(this.fromAddr);
                mailMsg.To.Add(new MailAddress(toAddr));
                foreach (string cc in ccList) {
                    mailMsg.CC.Add(new MailAddress(cc));
                }
                // Subject bytes come from the csISO2022JP encoding and are wrapped by
                // ConvertBase64Subject.
                mailMsg.Subject = ConvertBase64Subject(Encoding.GetEncoding("csISO2022JP"), subject);
                mailMsg.Body = body;
                using (var client = new SmtpClient()) {
                    client.Host = this.smtpHost;
                    client.Port = this.smtpPort;
                    // Credentials are attached only when both id and password are non-empty.
                    if (TextUtil.IsNotEmpty(this.authId) && TextUtil.IsNotEmpty(this.authPassword)) {
                        client.Credentials = new System.Net.NetworkCredential(this.authId, this.authPassword);
                    }
                    client.EnableSsl = this.enableSsl;
                    client.Timeout = 20000;
                    client.Send(mailMsg);
                }
            }
        }

        /// <summary>
        /// Produces "=?name?B?data?=", where name is the encoding's HeaderName and data is the
        /// Base64 of the subject bytes.
        /// </summary>
        private static string ConvertBase64Subject(Encoding subjectEncoding, string sourceText)
        {
            string mimeText = "=?{0}?B?{1}?=";
            return string.Format(mimeText, subjectEncoding.HeaderName, Convert.ToBase64String(subjectEncoding.GetBytes(sourceText)));
        }
    }
}
