/*
 * Client side of the RPC link. It opens one Conn, either directly or through a tunneling server
 * after a handshake, and turns Conn callbacks into replies for blocked callers. SendAndReceive
 * registers a per-request lock object keyed by reqId, sends, and waits. The receive callback
 * stores the matching RESPONSE or ERROR and pulses that object, and a closed connection pulses
 * every waiter so that none blocks until its timeout. Keep-alives are answered at once, and
 * one-way messages go straight to the callback.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.IO.Compression;
using log4net;

namespace Ixririo.Lib.Net
{
	public class RpcClient
	{
		private readonly IRpcCallbackClient callback;
		
		private Conn conn;

		/// <summary>
		/// Maps each pending reqId to the object its caller waits on; an entry exists only while
		/// SendAndReceive is in progress.
		/// </summary>
		private Dictionary<long, object> reqId2MonitorTarget = new Dictionary<long, object>();
		
		/// <summary>
		/// Replies stored by the receive thread for the waiting caller to pick up, keyed by reqId.
		/// </summary>
		private Dictionary<long, Message> reqId2Response = new Dictionary<long, Message>();

		public RpcClient(IRpcCallbackClient callback)
		{
			this.callback = callback;
		}
		
		private void NotifyReceived(Message message)
		{
			Message.TYPE type = message.type;
			// The server's keep-alive is answered with an ALIVE of our own, so the server sees
			// traffic and keeps the connection open.
			if (type == Message.TYPE.ALIVE) {
				Message msg = Message.CreateAlive();
				conn.SendIgnoreException(msg);
				return;
			}

			if (type == Message.TYPE.MESSAGE) {
				callback.NotifyReceived(message.name, message.args);
				return;
			}
			
			long reqId = message.reqId;
			object target = GetMonitorTarget(reqId);
			// No waiter means the request already timed out and was removed, or the ID is unknown,
			// so the late reply is dropped.
			if (target == null) {
				return;
			}
			
			// The response is stored while the target's monitor is held, so the waiter sees it as
			// soon as the pulse wakes it.
			using (MonitorEx monitor = new MonitorEx(target)) {
				SetResponse(message);
				monitor.PulseAll();
			}
		}
		
		private void NotifyClosed(bool closeTunn)
		{
			// Every pending request is woken; finding no stored response, each one throws "not
			// connected" instead of waiting out its timeout.
			List<object> targetList = GetMonitorTargetAll();
			foreach (object target in targetList) {
				using (MonitorEx monitor = new MonitorEx(target)) {
					monitor.PulseAll();
				}
			}
			callback.NotifyConnClosed(closeTunn);
		}
		
		public void Connect(string addr, int port)
		{
			// Any existing connection is closed before a new one replaces it, so only one Conn is
			// live at a time.
			if (IsConnecting()) {
				conn.Close();
			}
			Socket sock = SocketUtil.ConnectTo(addr, port, null);
			conn = new Conn(sock, new NetworkStream(sock), false,
					NotifyReceived, NotifyClosed);
		}
		
		public void ConnectTunn(string addr, int port, string ownerId)
		{
			if (IsConnecting()) {
				conn.Close();
			}
			Socket sock = SocketUtil.ConnectTo(addr, port, "トンネリングサーバー");
			NetworkStream stream = new NetworkStream(sock);
			// Handshake frame: slot 0 carries the owner ID and slot 1 carries this machine's
			// preferred local address.
			MessageTunn msg = new MessageTunn(MessageTunn.TYPE.INIT_CLIENT_TUNN);
			msg.dataList = new byte[2][];
			msg.SetStr(ownerId, 0);
			msg.SetStr(GetLocalAddr(), 1);
			MessageTunn recvMsg = TunnUtil.Init(msg, sock, stream);
			// The tunnel server's reply holds a 16-bit status in slot 1; each failure status is
			// mapped to a user-facing message.
			MessageTunn.STATUS status = (MessageTunn.STATUS)recvMsg.GetUint16(1);
			string errMsg;

			switch (status) {
				case MessageTunn.STATUS.FAILURE_CLIENT_NOSERVER:
					errMsg = "サーバーに接続できません。";
					break;
				case MessageTunn.STATUS.FAILURE_CLIENT_NUMLIMIT:
					errMsg = "接続数の上限に達したため、トンネリングサーバーに接続できません。";
					break;
				case MessageTunn.STATUS.FAILURE_NOOWNER:
					errMsg = "トンネリングサーバーを利用できません。";
					break;
				case MessageTunn.STATUS.FAILURE_PERIOD:
					errMsg = "トンネリングサーバーの利用期間が終了しました。";
					break;
				case MessageTunn.STATUS.SUCCESS:
					errMsg = null;
					break;
				default:
					errMsg = "失敗しました。エラーコード：" + status;
					break;
			}
			// On failure the socket is closed before throwing, so a rejected handshake leaves no
			// open socket and conn unchanged.
			if (errMsg != null) {
				SocketUtil.CloseSocket(sock);
				throw new Exception(errMsg);
			}
			conn = new Conn(sock, stream, true, NotifyReceived, NotifyClosed);
		}
		
		public void Close()
		{
			if (conn == null) {
				return;
			}
			conn.Close();
		}

		#region MakeRequest
		public bool IsConnecting() {
			return conn != null && conn.IsConnecting();
		}
		
		public void Send(string name, params object[] args) {
			if (!IsConnecting()) {
				throw new Exception("サーバーに接続していません。");
			}

			Message message = Message.CreateMessage(name, args);
			conn.Send(message);
		}

		public object SendAndReceive(string name, params object[] args) {
			if (!IsConnecting()) {
				throw new Exception("サーバーに接続していません。");
			}

			Message request = Message.CreateRequest(name, args);
			long reqId = request.reqId;
			// The wait object is registered before sending, so a reply that arrives immediately
			// still finds its waiter.
			object target = SetMonitorTarget(reqId);
			// The monitor is held during the send, so the receive thread cannot pulse before Wait
			// releases it and no wake-up is lost.
			using (MonitorEx monitor = new MonitorEx(target)) {
				conn.Send(request);
				// Waits up to 20000 ms; received is false on timeout.
				bool received = monitor.Wait(20000);
				Message response = GetResponse(reqId);
				// Both entries are removed on every path, so the maps do not grow with finished or
				// timed-out requests.
				RemoveMonitorTarget(reqId);
				RemoveResponse(reqId);
				
				if (received) {
					// Being woken without a stored response means the connection closed (see
					// NotifyClosed).
					if (response == null) {
						throw new Exception("サーバーに接続していません。");
					}
					if (response.type == Message.TYPE.RESPONSE) {
						return response.args[0];
					} else if (response.type == Message.TYPE.ERROR) {
						Exception e = (Exception)response.args[0];
						// An ERROR carries the exception the server's handler threw; it is
						// rethrown here to the caller.
						throw e;
					}
					throw new Exception("エラーが発生しました。: " + response.type);
				}
				throw new Exception("サーバーに接続していません。");
			}
		}
		#endregion

		#region ManageConnStatus
		private object SetMonitorTarget(long reqId)
		{
			lock (reqId2MonitorTarget) {
				// A fresh empty array serves only as a distinct lock object for this one request.
				Object target = new byte[0];
				reqId2MonitorTarget[reqId] = target;
				return target;
			}
		}
		
		private void SetResponse(Message message)
		{
			lock (reqId2Response) {
				reqId2Response[message.reqId] = message;
			}
		}
		
		private object GetMonitorTarget(long reqId) {
			lock (reqId2MonitorTarget) {
				return DictUtil.GetValue(reqId2MonitorTarget, reqId);
			}
		}
		
		private Message GetResponse(long reqId) {
			lock (reqId2Response) {
				return DictUtil.GetValue(reqId2Response, reqId);
			}
		}
		
		/// <summary>
		/// Returns a copy so that the targets can be pulsed without holding the map's lock.
		/// </summary>
		private List<object> GetMonitorTargetAll() {
			lock (reqId2MonitorTarget) {
				List<object> list = new List<object>();
				foreach (object target in reqId2MonitorTarget.Values) {
					list.Add(target);
				}
				return list;
			}
		}
		
		private void RemoveMonitorTarget(long reqId) {
			lock (reqId2MonitorTarget) {
				reqId2MonitorTarget.Remove(reqId);
			}
		}
		
		private void RemoveResponse(long reqId) {
			lock (reqId2Response) {
				reqId2Response.Remove(reqId);
			}
		}
		#endregion
		
		/// <summary>
		/// Picks one address to report to the tunnel server: empty when none is found; otherwise
		/// entries starting with a digit come first, then the usual string order applies.
		/// </summary>
		private string GetLocalAddr()
		{
			List<string> list = NetUtil.ListLocalAddr();
			if (list.Count == 0) {
				return "";
			}
			list.Sort(delegate(string str1, string str2) {
						return str1 == str2 ? 0 :
								str1 == "" ? 1 :
								str2 == "" ? -1 :
								('0' <= str1[0] && str1[0] <= '9') &&
								!('0' <= str2[0] && str2[0] <= '9') ? -1 :
								!('0' <= str1[0] && str1[0] <= '9') &&
								('0' <= str2[0] && str2[0] <= '9') ? 1 :
								str1.CompareTo(str2);
					});
			return list[0];
		}
	}
}
