/*
 * Server side of the RPC link. It serves direct TCP clients and clients relayed through one
 * tunneling server, under a shared client limit. Direct connections get negative IDs from a
 * decrementing counter, and tunneled clients keep the nonnegative 16-bit IDs the tunnel assigns.
 * SendTo and NotifyClosed choose the path by that sign. Background threads accept sockets, read
 * tunnel frames and send keep-alives. The stop methods close a socket and then wait on this
 * object's monitor until the matching loop pulses it on exit. Client maps and the count are
 * changed only under lockObj.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.IO;
using System.IO.Compression;
using log4net;

namespace Ixririo.Lib.Net
{
	public class RpcServer
	{
		/// <summary>
		/// Deserialization goes through MessageBinder, so tunneled payloads can only rebuild the
		/// types it allows.
		/// </summary>
		private static readonly IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter() { Binder = new MessageBinder() };
		private static readonly log4net.ILog logger = LogManager.GetLogger(typeof(Conn));

		private readonly IRpcCallbackServer callback;
		
		/// <summary>
		/// Direct connections keyed by their negative IDs.
		/// </summary>
		private readonly Dictionary<long, Conn> cid2Conn = new Dictionary<long, Conn>();
		/// <summary>
		/// IDs of clients currently relayed through the tunnel; they have no Conn object of their
		/// own.
		/// </summary>
		private readonly HashSet<int> cidSetTunn = new HashSet<int>();
		
		private readonly object lockObj = new byte[0];
		
		/// <summary>
		/// Always recomputed as cid2Conn.Count + cidSetTunn.Count under lockObj after each change,
		/// and compared with maxNumClient when a client is admitted.
		/// </summary>
		private int numClient;
		private int port;
		private int maxNumClient;
		private string addrTunn;
		private int portTunn;
		private string ownerIdTunn;
		private Socket sockServer;
		private bool accepting;
		private Socket sockTunn;
		private NetworkStream streamTunn;
		/// <summary>
		/// Decremented before use, so the first direct client gets -1, the next -2, and so on; this
		/// keeps them apart from tunnel IDs, which are 0 or more.
		/// </summary>
		private long connIdNext;

		public RpcServer(IRpcCallbackServer callback) : this(callback, true)
		{
		}
		
		public RpcServer(IRpcCallbackServer callback, bool chkAlive)
		{
			this.callback = callback;
			
			if (chkAlive) {
				Thread checkAliveTh = new Thread(CheckAliveLoop);
				checkAliveTh.Name = "CheckAliveLoop";
				checkAliveTh.IsBackground = true;
				checkAliveTh.Start();
			}
		}

		private void NotifyReceived(long connId, Message message)
		{
			Message.TYPE type = message.type;

			// Keep-alives only refresh the connection's activity, so they are not passed on to the
			// callback.
			if (type == Message.TYPE.ALIVE) {
				return;
			}

			bool isRequest = type == Message.TYPE.REQUEST;

			object result;
			try {
				result = callback.NotifyReceived(connId, message.name, message.args);
			} catch (Exception e) {
				logger.Warn("process receive failed : " + message, e);
				// Only requests get a reply; a failing one-way message is just logged.
				if (isRequest) {
					Message returnMessage = Message.CreateError(message.reqId, e);
					SendTo(connId, returnMessage);
				}
				return;
			}
			
			if (isRequest) {
				Message returnMessage = Message.CreateResponse(message.reqId, result);
				SendTo(connId, returnMessage);
			}
		}
		
		private void NotifyClosed(long connId)
		{
			lock (lockObj) {
				// The sign of the ID tells which set owns the client: negative for direct, 0 or
				// more for tunneled.
				if (connId < 0) {
					cid2Conn.Remove(connId);
				} else {
					cidSetTunn.Remove((int)connId);
				}
				numClient = cid2Conn.Count + cidSetTunn.Count;
			}
			callback.NotifyClientClosed(connId);
		}

		public bool IsConnectedTunn()
		{
			return sockTunn != null;
		}
		
		public void Start(int port, int maxNumClient)
		{
			this.port = port;
			this.maxNumClient = maxNumClient;
			Start();
		}

		public void Start()
		{
			// IPv4 only, on every interface, with a 10 s send timeout and a backlog of 100.
			sockServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			sockServer.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 10000);
			sockServer.Bind(new IPEndPoint(IPAddress.Any, port));
			sockServer.Listen(100);

			accepting = true;
			Thread acceptTh = new Thread(AcceptLoop);
			acceptTh.Name = "AcceptLoop";
			acceptTh.IsBackground = true;
			acceptTh.Start();
		}

		public void StartTunn(string addr, int port, string ownerId)
		{
			addrTunn = addr;
			portTunn = port;
			ownerIdTunn = ownerId;
			StartTunn();
		}

		public void StartTunn()
		{
			// Any previous tunnel session is shut down first, so at most one receive loop runs.
			StopTunn();

			Socket sock = SocketUtil.ConnectTo(addrTunn, portTunn, "トンネリングサーバー");
			NetworkStream stream = new NetworkStream(sock);
			MessageTunn msg = new MessageTunn(MessageTunn.TYPE.INIT_SERVER_TUNN);
			msg.dataList = new byte[1][];
			msg.SetStr(ownerIdTunn, 0);
			MessageTunn recvMsg = TunnUtil.Init(msg, sock, stream);
			// The reply's status is read from slot 1 as a 16-bit value and mapped to a message;
			// only SUCCESS continues.
			MessageTunn.STATUS status = (MessageTunn.STATUS)recvMsg.GetUint16(1);
			string errMsg;

			switch (status) {
				case MessageTunn.STATUS.FAILURE_NOOWNER:
					errMsg = "トンネリングサーバーを利用できません。";
					break;
				case MessageTunn.STATUS.FAILURE_PERIOD:
					errMsg = "トンネリングサーバーの利用期間が終了しました。";
					break;
				case MessageTunn.STATUS.SUCCESS:
					errMsg = null;
					break;
				case MessageTunn.STATUS.FAILURE_SERVER_DUPLICATE:
					errMsg = "トンネリングサーバーには、サーバーが一台のみ接続できます。";
					break;
				default:
					errMsg = "失敗しました。エラーコード：" + status;
					break;
			}
			if (errMsg != null) {
				SocketUtil.CloseSocket(sock);
				throw new Exception(errMsg);
			}
			// The socket is published before the receive thread starts, because RecvTunnLoop runs
			// only while sockTunn is set.
			sockTunn = sock;
			streamTunn = stream;
			
			Thread recvTunnTh = new Thread(RecvTunnLoop);
			recvTunnTh.Name = "RecvTunnLoop";
			recvTunnTh.IsBackground = true;
			recvTunnTh.Start();
		}
		
		public void Stop()
		{
			StopTunn();
			StopNormal();
		}
		
		public void ChangePort(int port)
		{
			// Waits for the old accept loop to stop and close its clients before binding the new
			// port.
			StopNormal();
			this.port = port;
			Start();
		}
		
		public void ChangeMaxNumClient(int maxNumClient)
		{
			this.maxNumClient = maxNumClient;
			
			lock (lockObj) {
				// When numClient is already within the new limit nothing is closed.
				if (numClient <= maxNumClient) {
					return;
				}
				
				List<Conn> list = GetConnAll();
				// Direct connections are closed first, and tunnel clients only when they alone
				// exceed the limit; for example with 3 tunneled, 5 direct and a new limit of 5,
				// normalMax is 2 and list[0..2] are closed.
				if (cidSetTunn.Count <= maxNumClient) {
					int normalMax = maxNumClient - cidSetTunn.Count;
					for (int i = 0; i < list.Count - normalMax; i++) {
						list[i].Close();
					}
				} else {
					foreach (Conn temp in list) {
						temp.Close();
					}
					int[] tempArr = new int[cidSetTunn.Count];
					cidSetTunn.CopyTo(tempArr);
					// With 4 tunneled clients and a limit of 2, every direct connection is closed
					// and the tunnel is asked to drop the first 2 IDs; the counts change only
					// later, through NotifyClosed.
					for (int i = 0; i < tempArr.Length - maxNumClient; i++) {
						MessageTunn msg = new MessageTunn(MessageTunn.TYPE.CLIENTCLOSE_SERVER_TUNN);
						msg.dataList = new byte[1][];
						int cid = tempArr[i];
						msg.SetUint16(cid, 0);
						TunnUtil.Send(msg, streamTunn);
					}
				}
			}
		}

		#region Threading
		private void CheckAliveLoop()
		{
			while (true) {
				try {
					// Every 30 s a direct connection that has received nothing for over 2 minutes
					// is closed, and every other one gets an ALIVE, which the client echoes back.
					Thread.Sleep(30000);
					List<Conn> list = GetConnAll();
					DateTime now = DateTime.Now;
					foreach (Conn conn in list) {
						if (conn.timeLastReceive.AddMinutes(2) < now) {
							conn.Close();
							continue;
						}
						
						Message message = Message.CreateAlive();
						conn.SendIgnoreException(message);
					}
				} catch (Exception e) {
					logger.Warn("check alive failed", e);
				}
			}
		}
		
		private void AcceptLoop()
		{
			while (accepting) {
				Socket socket = null;
				try {
					// Accept throws once StopNormal closes sockServer; because accepting is
					// already false by then, that exception is not logged and the loop ends.
					socket = sockServer.Accept();
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 10000);
					string addr = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
					
					long connId;
					lock (lockObj) {
						// At the limit the socket is closed straight away and the client gets no
						// message.
						if (maxNumClient <= numClient) {
							socket.Close();
							continue;
						}
						connId = Interlocked.Decrement(ref connIdNext);
						
						NetworkStream stream = new NetworkStream(socket);
						// The delegates capture this connection's ID, so Conn callbacks reach the
						// shared handlers with the right key.
						Conn.NotifyReceived notifyReceived = delegate(Message message) {
							NotifyReceived(connId, message);
						};
						Conn.NotifyClosed notifyClosed = delegate(bool isTunnClosed) {
							NotifyClosed(connId);
						};
						Conn conn = new Conn(socket, stream, false,
								notifyReceived, notifyClosed);
						
						// The connection is registered under the same lock used for the limit
						// check, so two accepts cannot both take the last slot.
						cid2Conn[connId] = conn;
						
						numClient = cid2Conn.Count + cidSetTunn.Count;
					}
					
					callback.NotifyClientConnected(connId, addr);
					
				} catch (Exception e) {
					if (accepting) {
						logger.Warn("accept failed : " + SocketUtil.ToString(socket), e);
					}
				}
			}
			
			{
				// After accepting stops, all direct connections are closed; their close callbacks
				// clear cid2Conn.
				List<Conn> list = GetConnAll();
				foreach (Conn conn in list) {
					conn.Close();
				}
			}

			// Wakes StopNormal, which is waiting on this object's monitor.
			using (MonitorEx monitor = new MonitorEx(this)) {
				monitor.PulseAll();
			}
		}
		
		private void RecvTunnLoop()
		{
			try {
				while (sockTunn != null) {
					MessageTunn message = MessageTunn.ReadFrom(streamTunn);
					MessageTunn.TYPE type = message.type;
					
					switch (type) {
					case MessageTunn.TYPE.ALIVE:
						MessageTunn returnMessage = new MessageTunn(MessageTunn.TYPE.ALIVE);
						TunnUtil.Send(returnMessage, streamTunn);
						break;
						
					case MessageTunn.TYPE.CLIENTCONN_TUNN_SERVER:
						// A new tunneled client brings its 16-bit ID in slot 0 and its address in
						// slot 1.
						int connId = message.GetUint16(0);
						string addr = message.GetStr(1);
						
						lock (lockObj) {
					 		// Over the limit, the tunnel is told to close the new client, and the
					 		// client is never added or reported.
					 		if (maxNumClient <= numClient) {
					 			MessageTunn clientCloseMessage = new MessageTunn(MessageTunn.TYPE.CLIENTCLOSE_SERVER_TUNN);
					 			clientCloseMessage.dataList = new byte[1][];
					 			clientCloseMessage.SetUint16(connId, 0);
					 			TunnUtil.Send(clientCloseMessage, streamTunn);
								break;
							}
					 		
							cidSetTunn.Add(connId);
							
							numClient = cid2Conn.Count + cidSetTunn.Count;
						}
						callback.NotifyClientConnected(connId, addr);
						break;

					case MessageTunn.TYPE.NOTIFY_CLOSE_TUNN_SERVER:
						int connId2 = message.GetUint16(0);
						NotifyClosed(connId2);
						break;
						
					case MessageTunn.TYPE.SEND_TUNN_SERVER:
						// Slot 0 holds a gzip-compressed serialized Message and slot 1 holds the
						// sending client's ID, which is the format TunnUtil.SendMessage writes.
						byte[] data = message.dataList[0];
						int connId3 = message.GetUint16(1);

						Stream gzipStream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
						try {
							Message message2 = (Message)formatter.Deserialize(gzipStream);
							NotifyReceived(connId3, message2);
						} catch (SerializationException e) {
							logger.Warn("Deserialize failed : " + connId3 + ", " + data.Length, e);
						}
						break;
					}
				}
			} catch (IOException) {
			} catch (Exception e) {
				logger.Warn("recv tunn failed", e);
			}
			
			sockTunn = null;
			// Every tunneled client is reported closed, and the monitor pulse below wakes a
			// waiting StopTunn.
			List<int> cidList = GetCidListTunn();
			foreach (int cid in cidList) {
				NotifyClosed(cid);
			}
			callback.NotifyTunnClosed();
			using (MonitorEx monitor = new MonitorEx(this)) {
				monitor.PulseAll();
			}
		}
		#endregion
		
		private void SendTo(long connId, Message message)
		{
			if (connId < 0) {
				Conn conn = GetConn(connId);
				if (conn == null) {
					return;
				}
				conn.SendIgnoreException(message);
			} else {
				// The tunnel may have closed while a handler was running; the reply is then
				// dropped.
				if (sockTunn == null) {
					return;
				}
				TunnUtil.SendMessage((int)connId, message, streamTunn);
			}
		}
		
		private List<Conn> GetConnAll() {
			List<Conn> list = new List<Conn>();
			lock (lockObj) {
				foreach (Conn conn in this.cid2Conn.Values) {
					list.Add(conn);
				}
			}
			return list;
		}
		
		private Conn GetConn(long connId) {
			lock (lockObj) {
				return DictUtil.GetValue(cid2Conn, connId);
			}
		}
		
		private List<int> GetCidListTunn() {
			lock (lockObj) {
				List<int> list = new List<int>();
				foreach (int id in cidSetTunn) {
					list.Add(id);
				}
				return list;
			}
		}
		
		public void Send(string name, params object[] args)
		{
			Message message = Message.CreateMessage(name, args);
			
			// Broadcast: one NOTIFY frame reaches every tunneled client, and each direct
			// connection is sent a copy.
			if (sockTunn != null) {
				TunnUtil.SendMessageToAll(message, streamTunn);
			}
			
			List<Conn> list = GetConnAll();
			foreach (Conn conn in list) {
				conn.SendIgnoreException(message);
			}
		}
		
		public void StopNormal()
		{
			using (MonitorEx monitor = new MonitorEx(this)) {
				if (!accepting) {
					return;
				}
				accepting = false;
				sockServer.Close();
				// Waits up to 20 s for AcceptLoop to close its clients and pulse; Wait releases
				// the monitor so the loop can take it.
				monitor.Wait(20000);
			}
		}
		
		public void StopTunn()
		{
			using (MonitorEx monitor = new MonitorEx(this)) {
				if (sockTunn == null) {
					return;
				}
				SocketUtil.CloseSocket(sockTunn);
				// Clearing sockTunn also stops RecvTunnLoop's while check; the wait lasts until
				// that loop pulses on exit or 20 s pass.
				sockTunn = null;
				monitor.Wait(20000);
			}
		}
	}
}
