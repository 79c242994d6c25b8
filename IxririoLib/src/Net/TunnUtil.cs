/*
 * Writes frames to the tunneling server and runs its handshake. One static lock covers every
 * write, so frames sent from different threads never interleave. RPC messages are serialized with
 * BinaryFormatter, gzip-compressed and wrapped in a tunnel frame, either for one client or for all
 * of them. Send errors are logged, not thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using log4net;

namespace Ixririo.Lib.Net
{
	internal class TunnUtil
	{
		private static readonly IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
		private static readonly object lockObj = new byte[0];
		private static readonly log4net.ILog logger = LogManager.GetLogger(typeof(Conn));

		internal static void Send(MessageTunn message, Stream stream)
		{
			try {
				// The lock is static, so writes are serialized across every stream, not only per
				// stream.
				lock (lockObj) {
					message.WriteTo(stream);
				}
			} catch (Exception e) {
				logger.Warn("Messsage Send failed : " + message.type, e);
			}
		}
		
		internal static void SendMessage(int connId, Message message, Stream stream)
		{
			try {
				lock (lockObj) {
					// A connId of 0 or more addresses one tunneled client; -1 (from
					// SendMessageToAll) makes a broadcast frame.
					bool sendOne = connId >= 0;
					MemoryStream dest = new MemoryStream();
					Stream gzipStream = new GZipStream(dest, CompressionMode.Compress);
					formatter.Serialize(gzipStream, message);
					gzipStream.Flush();
					// The gzip stream is closed before ToArray, so that the compressed data is
					// complete in dest.
					gzipStream.Close();
					MessageTunn.TYPE type = sendOne ? MessageTunn.TYPE.SEND_TUNN_CLIENT : MessageTunn.TYPE.NOTIFY_TUNN_CLIENT;
					MessageTunn msg = new MessageTunn(type);
					int dataNum = sendOne ? 2 : 1;
					msg.dataList = new byte[dataNum][];
					msg.dataList[0] = dest.ToArray();
					if (sendOne) {
						// The target client's ID goes in slot 1, matching how the tunnel server's
						// frames are read in RpcServer.RecvTunnLoop.
						msg.SetUint16(connId, 1);
					}
					msg.WriteTo(stream);
				}
			} catch (Exception e) {
				logger.Warn("Messsage Send failed : " + message.type, e);
			}
		}

		// トンネリングサーバーへ初期化要求を送り、その結果を受け取る. 失敗したときはソケットを閉じる
		internal static MessageTunn Init(MessageTunn message, System.Net.Sockets.Socket sock, Stream stream)
		{
			try {
				message.WriteTo(stream);
				// The reply is the next frame read from the stream; callers read its status from
				// slot 1.
				return MessageTunn.ReadFrom(stream);
			} catch {
				SocketUtil.CloseSocket(sock);
				throw;
			}
		}

		internal static void SendMessageToAll(Message message, Stream stream)
		{
			SendMessage(-1, message, stream);
		}
	}
}
