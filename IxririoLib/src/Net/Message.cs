/*
 * Defines the serializable envelope that every RPC exchange carries, and the binder that limits
 * which types may be rebuilt when incoming data is deserialized. The factory methods decide how
 * the fields are filled for each kind. One-way messages and keep-alives carry reqId -1. Requests
 * take a fresh process-wide ID. Responses and errors echo the request's ID and put the result or
 * exception in args as its single element.
 */
using System;
using System.Runtime.Serialization;

namespace Ixririo.Lib.Net
{
	[Serializable]
	public class Message
	{
		/// <summary>
		/// MESSAGE is 0, REQUEST is 1, RESPONSE is 10, ERROR is 11 and ALIVE is 20; the receivers
		/// branch on these values.
		/// </summary>
		public enum TYPE {MESSAGE, REQUEST, RESPONSE = 10, ERROR, ALIVE = 20}
	
		/// <summary>
		/// Shared by every request in the process and only advanced through Interlocked, so
		/// concurrent callers never get the same ID; starting from 0, the first request gets 1.
		/// </summary>
		private static long reqIdNext;
		public TYPE type;
		public long reqId;
		public string name;
		public object[] args;

		public Message() {}

		internal Message(TYPE type, long reqId, string name, object[] args)
		{
			this.type = type;
			this.reqId = reqId;
			this.name = name;
			this.args = args;
		}

		internal static Message CreateMessage(string name, object[] args)
		{
			// One-way messages expect no reply, so -1 never matches a pending request on the
			// client.
			return new Message(TYPE.MESSAGE, -1, name, args);
		}

		internal static Message CreateRequest(string name, object[] args)
		{
			long reqId = System.Threading.Interlocked.Increment(ref Message.reqIdNext);
			return new Message(TYPE.REQUEST, reqId, name, args);
		}

		internal static Message CreateResponse(long reqId, object result)
		{
			// The result is wrapped in a one-element array; RpcClient.SendAndReceive reads it back
			// as args[0].
			return new Message(TYPE.RESPONSE, reqId, null, new object[]{result});
		}

		internal static Message CreateError(long reqId, Exception e)
		{
			return new Message(TYPE.ERROR, reqId, null, new object[]{e});
		}

		internal static Message CreateAlive()
		{
			return new Message(TYPE.ALIVE, -1, null, null);
		}

		public override string ToString()
		{
			return String.Format("Message[{0}, {1}, {2}, {3}]",
					type, reqId, name, args == null ? 0 : args.Length);
		}
	}

	// 受信データの復元で許可する型 : メッセージと例外（Dataを含む）. 基本型・文字列・それらの配列はここを通らない
	internal class MessageBinder : SerializationBinder
	{
		/// <summary>
		/// The runtime type of Exception.Data is taken from a throwaway instance rather than named
		/// directly; allowing it and its nested types lets exceptions that carry Data be rebuilt.
		/// </summary>
		private static readonly Type typeExceptionData = new Exception().Data.GetType();

		public override Type BindToType(string assemblyName, string typeName)
		{
			// A name that cannot be resolved gives null and falls through to the throw, so unknown
			// types are rejected just like disallowed ones.
			Type type = Type.GetType(typeName + ", " + assemblyName);
			if (type != null && (type == typeof(Message) || type == typeof(Message.TYPE) || typeof(Exception).IsAssignableFrom(type)
					|| type == typeExceptionData || type.DeclaringType == typeExceptionData)) {
				return type;
			}
			throw new SerializationException("not allowed : " + typeName);
		}
	}
}
