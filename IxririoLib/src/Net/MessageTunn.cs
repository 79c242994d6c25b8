/*
 * Frame of the tunnel protocol: a type plus an ordered list of byte arrays. On the wire a 4-byte
 * header carries a 16-bit type and a 16-bit item count, and each item follows as a 4-byte length
 * and its bytes. The Get and Set helpers read and write 16-bit numbers and UTF-8 strings at a
 * given index. The Set helpers need dataList already allocated with enough slots.
 */
using System.Text;
using System.IO;

namespace Ixririo.Lib.Net {
    class MessageTunn {
        internal enum STATUS {
            SUCCESS = 0,                      // 正常成功
            FAILURE_NOOWNER = 0x11,           // トンネリングサーバに存在しないグループIDを指定. (クライアントの方だけチェックしてます)
            FAILURE_PERIOD  = 0x12,           // 期限切れ
            FAILURE_SERVER_DUPLICATE = 0x21,  // サーバ登録済み
            FAILURE_CLIENT_NOSERVER  = 0x31,  // 該当サーバがいない. (怪しい場合あり。確認用)
            FAILURE_CLIENT_NUMLIMIT  = 0x32,  // クライアント接続上限
        }
        internal enum TYPE {
            ALIVE = 0x01,

            INIT_SERVER_TUNN       = 0x11, // サーバ情報
            INIT_RESULT_TUNN_SERVER= 0x12, // サーバ情報 要求結果
            INIT_CLIENT_TUNN       = 0x21, // クライアント情報
            INIT_RESULT_TUNN_CLIENT= 0x22, // クライアント情報 要求結果

            NOTIFY_CLOSE_TUNN_SERVER= 0x31, // 接続クローズ : トンネリングサーバー よりの通知
            NOTIFY_CLOSE_TUNN_CLIENT= 0x32, // 接続クローズ : トンネリングクライアント よりの通知

            CLIENTCONN_TUNN_SERVER  = 0x41, // クライアント接続通知

            CLIENTCLOSE_SERVER_TUNN = 0x42, // クライアント閉塞通知

            SEND_SERVER_TUNN        = 0x51, // サーバ送信要求
            SEND_TUNN_SERVER        = 0x52, // サーバ受信
            SEND_CLIENT_TUNN        = 0x53, // クライアント送信要求
            SEND_TUNN_CLIENT        = 0x54, // クライアント受信
            NOTIFY_TUNN_CLIENT      = 0x55, // 一対一でない送信 : サーバーから全クライアントへ、クライアントからサーバーへ
        }

        // 送信データ
        internal TYPE type;
        /// <summary>
        /// Null is written as zero items; ReadFrom always produces an array, empty when the count
        /// is 0.
        /// </summary>
        internal byte[][] dataList;

        internal MessageTunn() {
        }

        internal MessageTunn(TYPE type) {
            this.type = type;
        }

        // byte[]値の、正しい取得メソッド
        internal int GetUint16(int index) {
            return BytesUtil.BytesToUint16(this.dataList[index], 0);
        }
        internal string GetStr(int index) {
            return Encoding.UTF8.GetString(this.dataList[index]);
        }

        // byte[]値の、正しいセットメソッド データ部の作成も行う
        internal void SetUint16(int value, int index) {
            // Replaces the slot with a fresh 2-byte array holding the value.
            this.dataList[index] = new byte[2];
            BytesUtil.Uint16ToBytes(value, this.dataList[index], 0);
        }
        internal void SetStr(string value, int index) {
            this.dataList[index] = Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// Example: new MessageTunn(TYPE.ALIVE) with no data writes only the 4-byte header, type 1
        /// and count 0. The count is 16 bits, so at most 65535 items are described.
        /// </summary>
        internal void WriteTo(Stream stream) {
            byte[] bufMessageHeader = new byte[4];
            BytesUtil.Uint16ToBytes((int)this.type, bufMessageHeader, 0);
            int count = (this.dataList == null ? 0 : this.dataList.Length);
            BytesUtil.Uint16ToBytes(count, bufMessageHeader, 2);

            byte[] bufSize = new byte[4];
            stream.Write(bufMessageHeader, 0, 4);
            if (this.dataList != null) {
                foreach (byte[] data in this.dataList) {
                    BytesUtil.Int32ToBytes(data.Length, bufSize, 0);
                    stream.Write(bufSize, 0, bufSize.Length);
                    stream.Write(data, 0, data.Length);
                }
            }
            stream.Flush();
        }

        /// <summary>
        /// Reads the header, then exactly count items in order; any short read throws IOException
        /// from SocketUtil.ReadBytes.
        /// </summary>
        internal static MessageTunn ReadFrom(Stream stream) {
            byte[] bufMessageHeader = new byte[4];
            byte[] bufSize = new byte[4];

            MessageTunn message = new MessageTunn();

            SocketUtil.ReadBytes(stream, bufMessageHeader, 0, 4);
            message.type = (TYPE)BytesUtil.BytesToUint16(bufMessageHeader, 0);
            int count = BytesUtil.BytesToUint16(bufMessageHeader, 2);

            message.dataList = new byte[count][];
            for (int i = 0; i < count; i++) {
                SocketUtil.ReadBytes(stream, bufSize, 0, 4);
                int size = BytesUtil.BytesToInt32(bufSize, 0);
                message.dataList[i] = new byte[size];
                SocketUtil.ReadBytes(stream, message.dataList[i], 0, size);
            }
            return message;
        }
    }
}
