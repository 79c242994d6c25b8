/*
 * String helpers for emptiness checks, truncation, yen amounts in 億 and 万 units, phone number
 * hyphenation, splitting, hex conversion, and full-width or half-width conversion through Visual
 * Basic StrConv. ToPhoneStr depends on Cti.IsValidNumber and the static phoneHyphenType setting.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;

using Ixririo.Lib.Cti;

namespace Ixririo.Lib {

    public class TextUtil {

        public static bool IsEmpty(string str) {
            // Only null and zero length count as empty; whitespace does not.
            return str == null || str.Length == 0;
        }
        public static bool IsNotEmpty(string str) {
            return !IsEmpty(str);
        }

        public static string NullToEmpty(string str) {
            if (str == null) {
                return "";
            }
            return str;
        }

        public static string CutDown(string str, int length) {
            if (str.Length <= length) {
                return str;
            }
            // Keeps length - 2 characters and appends "..", so the result is exactly length long:
            // "abcdef" with 4 gives "ab..".
            return str.Substring(0, length - 2) + "..";
        }

        public static string Substring(string str, int end) {
            // Null, or a string shorter than end, is returned unchanged.
            if (str == null || str.Length < end) {
                return str;
            }
            return str.Substring(0, end);
        }

        public static string ToPriceStr(int price) {
            var str = new StringBuilder();
            if (price < 0) {
                str.Append("-");
                price = -1 * price;
            }
            // Splits the amount into 億 (10^8) and 万 (10^4) units and omits zero units: 123456789
            // gives "1億2345万6789円". The remainder is always printed, so 1230000 gives "123万0円".
            int oku = price / 100000000;
            price = price % 100000000;
            int man = price / 10000;
            price = price % 10000;
            if (oku != 0) {
                str.Append(oku);
                str.Append("億");
            }
            if (man != 0) {
                str.Append(man);
                str.Append("万");
            }
            str.Append(price);
            str.Append("円");
            return str.ToString();
        }

        /// <summary>
        /// Global switch: 0 returns numbers unformatted, and any other value hyphenates.
        /// </summary>
        public static int phoneHyphenType = 1;
        public static string ToPhoneStr(string phone) {
            if (Cti.Cti.IsValidNumber(phone) == false || phoneHyphenType == 0) {
                return phone;
            }
            // Ten digits with a 03 or 06 prefix split 2-4-4 (0312345678 becomes 03-1234-5678), and
            // other ten-digit numbers split 3-3-4. Eleven digits split 3-4-4, and other lengths
            // stay as they are.
            if (phone.Length == 10) {
                if (phone.StartsWith("03") || phone.StartsWith("06")) {
                    return phone.Substring(0, 2) + "-" +
                        phone.Substring(2, 4) + "-" +
                        phone.Substring(6, 4);
                } else {
                    return phone.Substring(0, 3) + "-" +
                        phone.Substring(3, 3) + "-" +
                        phone.Substring(6, 4);
                }
            } else if (phone.Length == 11) {
                return phone.Substring(0, 3) + "-" +
                    phone.Substring(3, 4) + "-" + phone.Substring(7, 4);
            } else {
                return phone;
            }
        }
        public static bool IsPhoneMobile(string phone) {
            if (phone == null || phone.Length != 11) {
                return false;
            }
            // Only 11-character numbers starting with 090 or 080 count.
            return phone.StartsWith("090") || phone.StartsWith("080");
        }

        public static List<string> SplitAndTrim(string str) {
            return SplitAndTrim(str, ',', false);
        }
        public static List<string> SplitAndTrim(string str, char c, bool includesEmpty) {
            var array = str.Split(c);
            var list = new List<string>();
            foreach (string s in array) {
                string trim = s.Trim();
                // Pieces that are empty after trimming are dropped unless includesEmpty is set: "
                // a, ,b" gives [a, b], or [a, , b] with includesEmpty.
                if (trim != "" || includesEmpty) {
                    list.Add(trim);
                }
            }
            return list;
        }

        public static string ToHexStr(byte[] bytes) {
            return ToHexStr(bytes, 0, bytes.Length);
        }
        public static string ToHexStr(byte[] bytes, int startIndex, int length) {
            var buf = new StringBuilder();
            for (int i = 0; i < length; i++) {
                byte b = bytes[startIndex + i];
                // Convert gives lowercase hex without padding, so one-digit values get a leading
                // zero: {0x0A, 0xFF} gives "0aff".
                string hex = Convert.ToString(b, 16);
                if (hex.Length == 1) {
                    buf.Append("0");
                }
                buf.Append(hex);
            }
            return buf.ToString();
        }
        public static byte[] ParseHexStr(string hexStr) {
            // Reads two characters per byte; an odd trailing character is ignored.
            int len = hexStr.Length / 2;
            byte[] bytes = new byte[len];
            for (int i = 0; i < len; i++) {
                bytes[i] = Convert.ToByte(hexStr.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
        /// <summary>
        /// Parses the same way as ParseHexStr, but writes into the caller's array starting at
        /// startIndex.
        /// </summary>
        public static void GetBytes(string hexStr, byte[] bytes, int startIndex) {
            int len = hexStr.Length / 2;
            for (int i = 0; i < len; i++) {
                bytes[i + startIndex] = Convert.ToByte(
                        hexStr.Substring(i * 2, 2), 16);
            }
        }

        public static string ToKatakanaWide(string str) {
            return Strings.StrConv(str,
                    VbStrConv.Wide | VbStrConv.Katakana);
        }
        public static string ToNarrow(string str) {
            return Strings.StrConv(str, VbStrConv.Narrow);
        }
        public static string ToWide(string str) {
            return Strings.StrConv(str, VbStrConv.Wide);
        }

    }

}
