/*
 * Static helpers for generic lists: null-to-empty defaults, item access with a fallback,
 * comma-joined strings, phone-number lists, shallow copies, element-wise equality and sublists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixririo.Lib {
    public class ListUtil
    {
        public static List<T> NullToEmpty<T>(List<T> list) {
            if (list == null) return new List<T>();
            return list;
        }

        public static T GetFirstItem<T>(List<T> list, T defaultValue) {
            return ListUtil.GetItem<T>(list, 0, defaultValue);
        }

        /// <summary>
        /// Only an index at or past Count falls back to defaultValue; an empty list therefore
        /// always returns the default.
        /// </summary>
        public static T GetItem<T>(List<T> list, int index, T defaultValue) {
            if(list.Count <= index) return defaultValue;
            return list[index];
        }

        /// <summary>
        /// Joins items with ", " and trims the trailing separator, so [1, 2] gives "1, 2" and an
        /// empty sequence gives "".
        /// </summary>
        public static string ToString<T> (IEnumerable<T> list) {
            StringBuilder builder = new StringBuilder();
            foreach (T str in list) {
                builder.Append(str.ToString());
                builder.Append(", ");
            }
            if (builder.Length != 0) {
                builder.Remove(builder.Length - 2, 2);
            }
            return builder.ToString();
        }

        public static string ToStringPhone(IEnumerable<string> list) {
            StringBuilder builder = new StringBuilder();
            foreach (string str in list) {
                builder.Append(TextUtil.ToPhoneStr(str));
                builder.Append(", ");
            }
            if (builder.Length != 0) {
                builder.Remove(builder.Length - 2, 2);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Splits with TextUtil.SplitAndTrim and strips every hyphen, so "03-1234" becomes
        /// "031234".
        /// </summary>
        public static List<string> FromStringPhone(string phoneListStr) {
            List<string> phoneList = TextUtil.SplitAndTrim(phoneListStr);
            for (int i = 0; i < phoneList.Count; i++) {
                phoneList[i] = phoneList[i].Replace("-", "");
            }
            return phoneList;
        }

        /// <summary>
        /// リストの値が等価かチェックします。
        /// </summary>
        public static bool Equals<T>(List<T> list1, List<T> list2) {
            // Two null lists are equal through the reference check; one null list is not equal to
            // anything else. Elements are compared in order using their own Equals.
            if (object.ReferenceEquals(list1, list2)) return true;
            if (list1 == null || list2 == null) return false;
            if (list1.Count != list2.Count) return false;

            for (int i = 0 ; i < list1.Count ; i++) {
                if (!list1[i].Equals(list2[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// リストをシャローコピーします。
        /// </summary>
        public static List<T> Clone<T>(List<T> list) {
            if (list == null) return null;
            List<T> list2 = new List<T>();
            list2.AddRange(list);
            return list2;
        }
        
        public static T[] Clone<T>(T[] array) {
            if (array == null) return null;
            T[] to = new T[array.Length];
            for (int i = 0; i < array.Length; i++) {
                to[i] = array[i];
            }
            return to;
        }


        public static void AddIfNotContains<T>(List<T> list, T item) {
            if (!list.Contains(item)) {
                list.Add(item);
            }
        }

        /// <summary>
        /// A length of -1 means "to the end". Example: Count 5, offset 3, length 10 gives end =
        /// min(5, 13) = 5, so items 3 and 4 are returned. An offset at or past Count gives an empty
        /// list.
        /// </summary>
        public static List<T> SubList<T>(List<T> list, int offset, int length) {
            if (list.Count <= offset) {
                return new List<T>();
            }
            int end = length == -1 ? list.Count : Math.Min(list.Count, offset + length);
            List<T> list2 = new List<T>();
            for (int i = offset ; i < end ; i++) {
                list2.Add(list[i]);
            }
            return list2;
        }
    }
}
