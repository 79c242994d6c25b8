/*
 * Fetches work records for a date from a web API. SelectWork posts the credentials and the date as
 * form fields, parses the JSON reply, and turns a non-zero status into an exception. ResultLogin
 * and RwWork are plain field holders for reply data.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Jayrock.Json;
using Jayrock.Json.Conversion;

using Ixririo.Lib.Net;

namespace Ixririo.Lib.Rwork {
    public class RwApi {

        private const string URL = "https://shift-service.example/ajax/api/fcti";

        // ----- Public Method -----

        public static RwWork[] SelectWork(string mail, string password, DateTime date) {
            // Empty mail or password returns an empty array without sending any request.
            if (TextUtil.IsEmpty(mail) || TextUtil.IsEmpty(password)) {
                return new RwWork[0];
            }
            var param = new Dictionary<string, string>();
            param["mail"] = mail;
            param["password"] = password;
            param["method"] = "selectWork2";
            // The date is sent as yyyymmdd, for example "20131213".
            param["date"] = "" + DateTimeUtil.GetDateInt(date);
            var json = NetHttp.Post(URL, param);
            var result = (ResultSelectWork) JsonConvert.Import(typeof(ResultSelectWork), json);
            // Status 0 is success. Status 257 and every other value throw, each with its own
            // message.
            switch (result.status) {
            case 257:
                throw new Exception("出勤データの取得に失敗しました。\r\n" +
                        "メールアドレスとパスワードを確認してください。");
            case 0:
                break;
            default:
                throw new Exception("出勤データの取得に失敗しました。\r\n" +
                        "サーバーがメンテナンス中の場合は数分間お待ちください。");
            }
            return result.list;
        }

    }

    public class ResultLogin {
        public int status;
        public string sessionKey;
    }

    public class RwWork {
        public string himeName;
        public int date;
        public int fixTimeStart;
        public int fixTimeEnd;
    }

}
