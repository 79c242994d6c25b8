namespace Ixririo.Lib
{

    /// <summary>
    /// byte変換ユーティリティです。
    /// バイト配列をIntやLongに変換したりします。
    /// </summary>
    public class BytesUtil
    {

        /// <summary>
        /// 16ビットを指定されたバッファの位置に格納します。
        /// </summary>
        /// <param name="value">値</param>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        public static void Uint16ToBytes(int value, byte[] buf, int offset)
        {
            IntToBytes(value, buf, offset, 2);
        }

        /// <summary>
        /// 32ビットを指定されたバッファの位置に格納します。
        /// </summary>
        /// <param name="value">値</param>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        public static void Int32ToBytes(int value, byte[] buf, int offset)
        {
            IntToBytes(value, buf, offset, 4);
        }

        /// <summary>
        /// 指定されたバイト数だけを指定されたバッファの位置に格納します。
        /// </summary>
        /// <param name="value">値</param>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        /// <param name="length">長さ(バイト)</param>
        public static void IntToBytes(int value, byte[] buf, int offset, int length)
        {
            int i;
            for (i = 0; i < length; i++)
            {
                buf[offset + length - 1 - i] = (byte)((value >> (i * 8)) & 0xff);
            }
        }

        /// <summary>
        /// 64ビットを指定されたバッファの位置に格納します。
        /// </summary>
        /// <param name="value">値</param>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        public static void LongToBytes(long value, byte[] buf, int offset)
        {
            int i;
            for (i = 0; i < 8; i++)
            {
                buf[offset + 7 - i] = (byte)((value >> (i * 8)) & 0xff);
            }
        }

        /// <summary>
        /// 16ビットを取得します。
        /// </summary>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        /// <returns>値</returns>
        public static int BytesToUint16(byte[] buf, int offset)
        {
            return BytesToInt(buf, offset, 2);
        }

        /// <summary>
        /// 32ビットを取得します。
        /// </summary>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        /// <returns>値</returns>
        public static int BytesToInt32(byte[] buf, int offset)
        {
            return BytesToInt(buf, offset, 4);
        }

        /// <summary>
        /// 指定されたバイト数の値を取得します。
        /// </summary>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        /// <param name="length">長さ(バイト)</param>
        /// <returns>値</returns>
        public static int BytesToInt(byte[] buf, int offset, int length)
        {
            int v;
            int i;

            v = ByteToUint(buf[offset + 0]);

            for (i = 1; i < length; i++)
            {
                v = v << 8;
                v = v | ByteToUint(buf[i + offset]);
            }

            return v;
        }

        /// <summary>
        /// 64ビットを取得します。
        /// </summary>
        /// <param name="buf">格納先のバッファ</param>
        /// <param name="offset">バッファの位置</param>
        /// <returns>値</returns>
        public static long BytesToLong(byte[] buf, int offset)
        {
            long v;
            int i;

            v = ByteToUint(buf[offset + 0]);

            for (i = 1; i < 8; i++)
            {
                v = v << 8;
                v = v | (uint)ByteToUint(buf[i + offset]);
            }

            return v;
        }

        /// <summary>
        /// Windowsの場合、byte型がマイナス値になる場合があるのでその回避策です。
        /// </summary>
        /// <param name="b">対象値</param>
        /// <returns>値</returns>
        public static int ByteToUint(byte b)
        {
            if (b < 0)
            {
                return (b & 0x7F) + 128;
            }
            else
            {
                return b;
            }
        }

    }

}
