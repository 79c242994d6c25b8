/*
 * Dictionary lookups that return a fallback instead of throwing when the key is absent.
 */
using System.Collections.Generic;

namespace Ixririo.Lib
{
    public class DictUtil
    {
        /// <summary>
        /// A missing key gives default(V): null for reference types, 0 for numbers. A null key
        /// still throws from ContainsKey.
        /// </summary>
        public static V GetValue<K, V>(Dictionary<K, V> dictionary, K key)
        {
            if (dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            return default(V);
        }

        public static V GetValue<K, V>(Dictionary<K, V> dictionary, K key, V defaultValue)
        {
            if (dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            return defaultValue;
        }
    }
}
