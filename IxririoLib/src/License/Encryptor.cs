/*
 * Encrypts and decrypts strings with DES, using one shared provider whose key and IV both come
 * from the same constant string. Text is UTF-8, and ciphertext travels as hex through TextUtil.
 * EncodeStr separately formats a string as five dash-separated groups of four characters.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixririo.Lib.License
{
    public class Encryptor
    {
        private const string KEY_ENCODING = "PLACEHOLDER_KEY";
        /// <summary>
        /// Shared by all calls. Each Encrypt or Decrypt call creates its own transform from it.
        /// </summary>
        private static DESCryptoServiceProvider DES;

        static Encryptor()
        {
            DES = new DESCryptoServiceProvider();
            // DES keys are 8 bytes, so the ASCII bytes are cut or zero-padded to that length.
            DES.Key = ResizeBytesArray(Encoding.ASCII.GetBytes(KEY_ENCODING), DES.Key.Length);
            // The IV is also sized to the key length, which equals the 8-byte DES block.
            DES.IV = ResizeBytesArray(Encoding.ASCII.GetBytes(KEY_ENCODING), DES.Key.Length);
        }

        /// <summary>文字列を暗号化します。</summary>
        /// <param name="str">文字列</param>
        private static string Encrypt(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);

            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream encStream = new CryptoStream(ms, DES.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    encStream.Write(bytes, 0, bytes.Length);
                    // FlushFinalBlock writes the padded last block, so ms.ToArray afterwards holds
                    // the complete ciphertext.
                    encStream.FlushFinalBlock();

                    byte[] byteEncryptedBytes = ms.ToArray();
                    return TextUtil.ToHexStr(byteEncryptedBytes);
                }
            }
        }

        /// <summary>文字列を複合化します。</summary>
        /// <param name="str">文字列</param>
        public static string Decrypt(string str)
        {
            byte[] byteEncryptedBytes = TextUtil.ParseHexStr(str);

            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream decStream = new CryptoStream(ms, DES.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    decStream.Write(byteEncryptedBytes, 0, byteEncryptedBytes.Length);
                    // Removes the padding when finishing. Input that does not decrypt to valid
                    // padding throws CryptographicException.
                    decStream.FlushFinalBlock();

                    byte[] bytes = ms.ToArray();
                    return Encoding.UTF8.GetString(bytes);
                }
            }
        }

        /// <summary>文字列をエンコードします。</summary>
        /// <param name="str">文字列</param>
        public static string EncodeStr(string str)
        {
            // Dashes are removed first. Input under 20 characters is padded with zeros and cut to
            // its first 20; longer input keeps its last 20. For example, "AB-CD" becomes
            // "ABCD-0000-0000-0000-0000".
            str = str.Replace("-", "");
            if (str.Length < 20)
            {
                str += "00000000000000000000";
            }
            else
            {
                str = str.Substring(str.Length - 20);
            }
            return str.Substring(0, 4) + "-"
                + str.Substring(4, 4) + "-"
                + str.Substring(8, 4) + "-"
                + str.Substring(12, 4) + "-"
                + str.Substring(16, 4);
        }

        /// <summary>Byte配列を再設定する。</summary>
        /// <param name="bytes">Byte配列</param>
        /// <param name="newSize">新しいサイズ</param>
        private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            // Input no longer than newSize is copied and the rest left as zeros, so 3 bytes into 8
            // gives those 3 bytes and five zeros. Longer input is XORed into the zeroed array,
            // which copies its first newSize bytes.
            byte[] newBytes = new byte[newSize];
            if (bytes.Length <= newSize)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[i] = bytes[i];
                }
            }
            else
            {
                for (int i = 0; i < newSize; i++)
                {
                    if (i < bytes.Length)
                    {
                        newBytes[i] ^= bytes[i];
                    }
                    else
                    {
                        newBytes[i] = 0;
                    }
                }
            }
            return newBytes;
        }
    }
}
