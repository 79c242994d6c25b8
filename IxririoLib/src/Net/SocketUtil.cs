/*
 * Socket helpers: connect with a 10-second limit, close without throwing, describe a socket for
 * logs, and read an exact number of bytes from a stream. A timed variant of the read sets the read
 * timeout and always resets it.
 */
using Ixririo.Lib;
using System;
using System.IO;
using System.Net.Sockets;
using log4net;
using System.Net.Security;
using System.Threading;

namespace Ixririo.Lib.Net {
    public class SocketUtil {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SocketUtil));

        public static Socket ConnectTo(string addr, int port, string serverName)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Sends also time out after 10 seconds once connected.
            socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, 10000);
            IAsyncResult result = socket.BeginConnect(addr, port, null, null);
            // Waits up to 10 seconds for the connect; on timeout or failure the socket is closed
            // and an exception naming serverName is thrown.
            if (!result.AsyncWaitHandle.WaitOne(10000, true) || !socket.Connected) {
                socket.Close();
                serverName = serverName == null ? "サーバー" : serverName;
                throw new Exception(serverName + "に接続できませんでした。");
            }
            return socket;
        }

        public static void CloseSocket(Socket socket) {
            if (socket == null) {
                return;
            }
            try	{
                // Shutdown and Close are each in their own try, so a failed shutdown still leads
                // to Close, and neither failure reaches the caller.
                socket.Shutdown(SocketShutdown.Both);
            } catch (Exception e) {
                logger.Warn("Shutdown failed : " + SocketUtil.ToString(socket), e);
            }
            try	{
                socket.Close();
            } catch (Exception e) {
                logger.Warn("Close failed : " + SocketUtil.ToString(socket), e);
            }
        }
        
        public static string ToString(Socket socket)
        {
            if (socket == null) {
                return "null";
            }
            try {
                // Endpoint properties can throw once the socket is closed, which gives
                // "Socket[closed]".
                return "Socket[" + socket.RemoteEndPoint + "-" + socket.LocalEndPoint + "]";
            } catch {
                return "Socket[closed]";
            }
        }

        /// <summary>
        /// Loops until exactly length bytes are stored. Example: length 10, a first read of 6 moves
        /// the offset by 6 and leaves 4, and a read of 4 finishes. A read returning 0 means end of
        /// stream and throws IOException.
        /// </summary>
        public static void ReadBytes(Stream stream, byte[] buf, int offset, int length)
        {
            if (length == 0) {
                return;
            }
            while (true) {
                int len = stream.Read(buf, offset, length);
                if (len <= 0) {
                    throw new IOException("closed");
                }
                if (len == length) {
                    break;
                }
                offset += len;
                length -= len;
            }
        }

        
        /// <summary>
        /// タイムアウト可能なRead
        /// </summary>
        public static void ReadBytes(NetworkStream stream, byte[] buf, int offset, int length, int timeout)
        {
            // A zero or negative timeout means wait without limit.
            if (0 >= timeout) {
                timeout = Timeout.Infinite;
            }
            try {
                stream.ReadTimeout = timeout;
                SocketUtil.ReadBytes(stream, buf, offset, length);
            } finally {
                // Restored in finally, so a timeout or error does not leave the timeout set for
                // later reads.
                stream.ReadTimeout = Timeout.Infinite;
            }
        }
    }
}
