/*
 * Converts between DateTime and epoch milliseconds or yyyymmdd integers, formats times for
 * display, and finds the start of a day, week, month or year. DateTime.MinValue serves as the
 * empty time, and every formatter returns an empty string for it. ToLong and FromLong go through
 * UTC, so the stored number does not depend on the time zone.
 */
using System;

namespace Ixririo.Lib {
    public class DateTimeUtil {

        public static readonly DateTime NULL_TIME = DateTime.MinValue; // 0001/01/01 00:00:00
        /// <summary>
        /// A second empty marker; NULL_DATE2 is its GetDateInt value. The formatters do not treat
        /// this value as empty.
        /// </summary>
        public static readonly DateTime NULL_TIME2 = new DateTime(1900, 1, 1, 0, 0, 0, 0);
        public static readonly int      NULL_DATE2 = 19000101;

        private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        private static readonly string[] DAYOFWEEK_LIST = {
            "日", "月", "火", "水", "木", "金", "土",
        };

        // ----- Public Method -----

        public static long ToLong(DateTime time) {
            // Unspecified-kind values are taken as local before conversion. The difference from
            // 1970 is truncated to whole milliseconds.
            time = time.ToUniversalTime();
            return (long)((time - UNIX_EPOCH).TotalMilliseconds);
        }
        public static DateTime FromLong(long time) {
            var result = UNIX_EPOCH.AddMilliseconds(time);
            // ToLocalTime reads the unspecified-kind sum as UTC, which undoes the conversion done
            // in ToLong.
            return result.ToLocalTime();
        }
        public static long GetCurrentTime() {
            return ToLong(DateTime.Now);
        }

        // ----- Util -----

        public static int GetDateInt(DateTime date) {
            int year = date.Year;
            int month = date.Month;
            int day = date.Day;
            // Packs the date as yyyymmdd: 2013-12-13 gives 20131213.
            return year * 10000 + month * 100 + day;
        }
        public static DateTime ParseDateInt(int date) {
            // Inverse of GetDateInt: 20131213 / 10000 = 2013, 20131213 % 10000 / 100 = 12, and
            // 20131213 % 100 = 13. An impossible month or day makes the DateTime constructor
            // throw.
            int year = date / 10000;
            int month = date % 10000 / 100;
            int day = date % 100;
            return new DateTime(year, month, day);
        }

        // ----- To String -----

        // 13:25
        public static string ToStringShortHM(DateTime time) {
            if (time.Equals(NULL_TIME)) {
                return "";
            }
            return time.ToString("HH:mm");
        }
        // 2013/12/13
        public static string ToStringShortYMD(DateTime time) {
            if (time.Equals(NULL_TIME)) {
                return "";
            }
            return time.ToString("yyyy/MM/dd");
        }
        // 2013年12月13日
        public static string ToStringYMD(DateTime time) {
            if (time.Equals(NULL_TIME)) {
                return "";
            }
            return time.ToString("yyyy年MM月dd日");
        }
        // 2013/12/13 13:25
        public static string ToStringShortYMDHM(DateTime time) {
            if (time.Equals(NULL_TIME)) {
                return "";
            }
            return time.ToString("yyyy/MM/dd HH:mm");
        }
        // 2013年12月13日 13時25分
        public static string ToStringYMDHM(DateTime time) {
            if (time.Equals(NULL_TIME)) {
                return "";
            }
            // Unlike ToStringYMD, month and day are not zero-padded here.
            return time.ToString("yyyy年M月d日 HH時mm分");
        }

        // ----- Other -----
        public static DateTime Max(DateTime time1, DateTime time2) {
            // On a tie, time1 is returned.
            if (time1.CompareTo(time2) < 0) {
                return time2;
            }
            return time1;
        }

        public static DateTime GetStartTimeDay(DateTime time) {
            return new DateTime(time.Year, time.Month, time.Day);
        }
        // dateStartHour = 0
        // 2012/03/15 00:00 => 2012/03/15 00:00
        // 2012/03/15 18:00 => 2012/03/15 00:00
        // 2012/03/15 23:59 => 2012/03/15 00:00
        // dateStartHour = 6
        // 2012/03/15 00:00 => 2012/03/14 00:00
        // 2012/03/15 18:00 => 2012/03/15 00:00
        // 2012/03/15 23:59 => 2012/03/15 00:00
        public static DateTime GetStartTimeDay(DateTime time, int dateStartHour) {
            // Shifting back by dateStartHour before truncating makes earlier hours count toward
            // the previous day: 2012/03/15 05:00 with 6 becomes 03/14 23:00, then 03/14 00:00.
            return GetStartTimeDay(time.AddHours(-1 * dateStartHour));
        }

        // 2012/03/15 => 2012/03/11
        public static DateTime GetStartTimeWeek(DateTime time) {
            // DayOfWeek counts from Sunday = 0, so weeks start on Sunday: Thursday 2012/03/15 has
            // value 4 and moves back to 03/11.
            time = time.AddDays(-1 * (int)time.DayOfWeek);
            return new DateTime(time.Year, time.Month, time.Day);
        }
        // 2012/03/15 => 2012/03/01
        public static DateTime GetStartTimeMonth(DateTime time) {
            return new DateTime(time.Year, time.Month, 1);
        }
        // 2012/03/15 => 2012/01/01
        public static DateTime GetStartTimeYear(DateTime time) {
            return new DateTime(time.Year, 1, 1);
        }

        // 日曜日 => 日
        public static string GetDayOfWeek(DateTime date) {
            // The list is ordered Sunday first to match DayOfWeek numbering.
            return DAYOFWEEK_LIST[(int)date.DayOfWeek];
        }

}

}
