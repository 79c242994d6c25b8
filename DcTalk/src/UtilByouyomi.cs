/*
 * Sends commands to the speech server at DcTalkConfig's bouyomiAddr and bouyomiPort. Each call
 * opens its own TCP connection inside a delegate started with BeginInvoke and returns at once, so
 * back-to-back calls are not ordered against each other.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace DcTalk
{
    internal class UtilByouyomi
    {
        private delegate void AsyncDelegate();

        /// <summary>
        /// 内部で非同期に送信されます。
        /// </summary>
        internal static void AddTalkTask(string message)
        {
            AsyncDelegate d = new AsyncDelegate(() =>
            {
                DcTalkConfig conf = DcTalkConfig.INSTANCE;
                TcpClient tcp = new TcpClient(conf.bouyomiAddr, conf.bouyomiPort);

                // Frame layout: five Int16 values and one byte of fixed header, then the Int32
                // byte length of the UTF-8 text, then the text, all written by BinaryWriter in
                // little-endian order.
                byte[] MessageBuff = Encoding.UTF8.GetBytes(message);
                using (NetworkStream stream = tcp.GetStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write((Int16)0x0001);
                    writer.Write((Int16)(-1));
                    writer.Write((Int16)(-1));
                    writer.Write((Int16)(-1));
                    writer.Write((Int16)0x0000);
                    writer.Write((Byte)0x00);
                    writer.Write((Int32)MessageBuff.Length);
                    writer.Write(MessageBuff);
                }
                tcp.Close();
            });
            d.BeginInvoke(null, null);
        }

        /// <summary>
        /// 内部で非同期に送信されます。
        /// </summary>
        internal static void ClearTalkTask()
        {
            AsyncDelegate d = new AsyncDelegate(() =>
            {
                DcTalkConfig conf = DcTalkConfig.INSTANCE;
                TcpClient tcp = new TcpClient(conf.bouyomiAddr, conf.bouyomiPort);
                using (NetworkStream stream = tcp.GetStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // This command is the single Int16 64 with no body.
                    writer.Write((Int16)64);
                }
                tcp.Close();
            });
            d.BeginInvoke(null, null);
        }
    }
}
