/*
 * One message connection over a socket. It runs in one of two modes: direct, with a 4-byte length
 * prefix and a BinaryFormatter payload capped at 16 MiB; or tunnelled, with MessageTunn frames
 * whose SEND_TUNN_CLIENT payload is gzip-compressed. The constructor starts a background receive
 * loop that hands each Message to the received callback. Any deserialization, IO or other error
 * closes the connection. Send and Close share one lock, and Close runs only once. The closed
 * callback runs outside the lock and is told whether the tunnel should be closed as well.
 */
using System;
using System.Net.Sockets;
using log4net;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace Ixririo.Lib.Net {
	internal class Conn
	{
        internal delegate void NotifyReceived(Message message);
        internal delegate void NotifyClosed(bool closeTunn);

		private readonly Socket socket;
		private readonly bool isTunn;
		private readonly NetworkStream stream;

		/// <summary>
		/// Reused length buffers: bufSend is written only inside the Send lock, and bufRecv only by
		/// the receive thread.
		/// </summary>
		private readonly byte[] bufSend = new byte[4];
		private readonly byte[] bufRecv = new byte[4];

		/// <summary>
		/// Starts true and is cleared at the end of the constructor, just before the receive thread
		/// starts.
		/// </summary>
		private bool isClosed = true;
        /// <summary>
        /// Cleared when the tunnel reports NOTIFY_CLOSE_TUNN_CLIENT, so the closed callback is then
        /// told not to close the tunnel.
        /// </summary>
        private bool closeTunn = true;  // Closeのときにトンネルの切断を行うかどうか
        /// <summary>
        /// Updated only when a real Message is delivered; ALIVE frames and ignored objects do not
        /// refresh it.
        /// </summary>
        internal DateTime timeLastReceive = DateTime.Now;

        private readonly NotifyReceived received;
        private readonly NotifyClosed closed;
        
        // 送受信データ領域
        private readonly IFormatter formatter = new BinaryFormatter() { Binder = new MessageBinder() };
        
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes.
        /// </summary>
        private const int MAX_SIZE = 16 * 1024 * 1024;  // 受信するメッセージの最大サイズ
        
        private static readonly ILog logger = LogManager.GetLogger(typeof(Conn));

        internal Conn(Socket socket, NetworkStream stream, bool isTunn, NotifyReceived received, NotifyClosed closed)
        {
            this.socket = socket;
            this.isTunn = isTunn;
            this.stream = stream;
            // Null callbacks become no-ops, so later calls need no null checks.
            this.received = received != null ? received : message => {};
            this.closed   = closed   != null ? closed   : closeTunn => {};
            this.isClosed = false;

            Thread receiveLoop = new Thread(MsgReceiveLoop);
            receiveLoop.Name = "MsgReceiveLoop";
            receiveLoop.IsBackground = true;
            receiveLoop.Start();
		}

		private void MsgReceiveLoop()
		{
            while (!isClosed) {
                try {
                    object dataRecv;
                    if (isTunn) {
                        MessageTunn messageTunn = MessageTunn.ReadFrom(stream);
                        MessageTunn.TYPE type = messageTunn.type;
                        switch (type) {
                            // Answers each ALIVE with an ALIVE and delivers nothing.
                            case MessageTunn.TYPE.ALIVE: {
                                MessageTunn ret = new MessageTunn(MessageTunn.TYPE.ALIVE);
                                TunnUtil.Send(ret, stream);
                                dataRecv = null;
                                break;
                            }
                            // Close runs here, and the isClosed check below then ends the loop.
                            case MessageTunn.TYPE.NOTIFY_CLOSE_TUNN_CLIENT: {
                                closeTunn = false;
                                dataRecv = null;
                                Close();
                                break;
                            }
                            case MessageTunn.TYPE.SEND_TUNN_CLIENT: {
                                // Only the first data entry is used; it is gunzipped and
                                // deserialized into the payload.
                                Stream ms = new System.IO.Compression.GZipStream(new MemoryStream(messageTunn.dataList[0]), System.IO.Compression.CompressionMode.Decompress);
                                dataRecv = this.formatter.Deserialize(ms);
                                break;
                            }
                            default: {
                                dataRecv = null;
                                break;
                            }
                        }
                    } else {
                        SocketUtil.ReadBytes(stream, this.bufRecv, 0, 4);
                        int size = BytesUtil.BytesToInt32(this.bufRecv, 0);
                        if (logger.IsDebugEnabled) {
                            logger.Debug("recv : size=" + size);
                        }
                        // A negative or oversized length is rejected before allocation; the
                        // exception is caught below and closes the connection.
                        if (size < 0 || MAX_SIZE < size) {
                            throw new SerializationException("size : " + size);
                        }
                        byte[] buf = new byte[size];
                        SocketUtil.ReadBytes(this.stream, buf, 0, size);
                        MemoryStream ms = new System.IO.MemoryStream(buf);
                        dataRecv = this.formatter.Deserialize(ms);
                    }

                    // Covers a Close from another thread, or from the case above, that happened
                    // during the read; nothing more is delivered after closing.
                    if (isClosed) {
                        break;
                    }

                    if (dataRecv == null || !(dataRecv is Message)) {  //　nullはトンネルからのメッセージで、通信には不要
                        logger.Warn("ignored : " + dataRecv);
                        continue;
                    } else {
                        timeLastReceive = DateTime.Now;
                        Message message = (Message) dataRecv;
                        if (logger.IsDebugEnabled) {
                            logger.Debug("recv : " + message);
                        }
					    this.received(message);
                    }
                } catch (SerializationException) {
                    Close();
                } catch (IOException) {
                    Close();
                } catch (Exception e) {
                    logger.Warn("error in Message Receive Loop", e);
                    Close();
                }
			}
		}
        
        internal bool IsConnecting() {
			return !isClosed;
		}

        internal void Send(Message message)
        {
			// The shared lock keeps frames from two threads from interleaving and stops writes
			// after Close has started.
			lock (this) {
				if (isClosed) {
					return;
				}
                if (isTunn) {
                    TunnUtil.SendMessage(-1, message, stream);
                } else {
                    MemoryStream buf = new MemoryStream();
                    this.formatter.Serialize(buf, message);
                    byte[] bytes = buf.ToArray();

                    int size = bytes.Length;
                    if (logger.IsDebugEnabled) {
                        logger.Debug("send : size=" + size);
                    }
                    BytesUtil.Int32ToBytes(size, this.bufSend, 0);

                    // Length, payload and flush all happen under the lock as one frame.
                    this.stream.Write(this.bufSend, 0, 4);
                    this.stream.Write(bytes, 0, size);
                    this.stream.Flush();

                    if (logger.IsDebugEnabled) {
                        logger.Debug("send : " + message);
                    }
                }
			}
		}

	    // 各プロトコルがsendで返ってくる通信障害時の対応.(通知先の存在しないすべての通信障害。)(もう、各プロトコルでやるのは面倒なのでこっちで)
		internal void SendIgnoreException(Message message)
		{
			// Failures are only logged, so callers get no signal that the message was lost.
			try	{
				this.Send(message);
			} catch (Exception e) {
				logger.Warn("Messsage Send failed : " + message, e);
			}
		}

        internal void Close() {
            lock (this) {
                if (isClosed) {
                    return;
                }
                if (logger.IsDebugEnabled) {
                    logger.Debug("ENTER : " + SocketUtil.ToString(socket));
                }
                // Set before the socket is closed, so the receive loop's pending read fails and
                // the loop sees isClosed.
                this.isClosed = true;
                SocketUtil.CloseSocket(this.socket);
            }

            try	{
                // Example: a tunnel connection closed locally passes true; one closed after
                // NOTIFY_CLOSE_TUNN_CLIENT passes false; a direct connection always passes false.
                closed(isTunn && closeTunn);
            } catch (Exception e) {
				logger.Warn("Conn Close failed : " + SocketUtil.ToString(socket), e);
            }
            if (logger.IsDebugEnabled) {
                logger.Debug("EXIT : ");
            }
        }
	}
}
