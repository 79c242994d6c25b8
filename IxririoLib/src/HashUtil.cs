/*
 * Hashes strings to lowercase hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixririo.Lib
{
    public class HashUtil
    {
        /// <summary>
        /// 引数で指定した値(str)のハッシュ値を生成して返却(16進数)
        /// </summary>
        /// <param name="str">文字列</param>
        /// <returns>ハッシュ化した文字列</returns>
        public static string Hash(string str)
        {
            // MD5 of the UTF-8 bytes gives 16 bytes. BitConverter renders them as "AB-CD-...";
            // lowercasing and removing hyphens gives 32 hex characters. A null str throws from
            // GetBytes.
            using (MD5 provider = MD5.Create())
            {
                // 入力された文字列をバイト文字へ変換
                byte[] bytes = Encoding.UTF8.GetBytes(str);
                // ハッシュ値を求める
                byte[] hash = provider.ComputeHash(bytes);
                // ハッシュデータを16進に整形し、ハイフンを削除
                return BitConverter.ToString(hash).ToLower().Replace("-", "");
            }
        }
    }
}
