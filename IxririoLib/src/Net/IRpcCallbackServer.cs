/*
 * Server-side callbacks keyed by connection id, for connects, closes and received named calls,
 * plus a tunnel-closed notice.
 */
namespace Ixririo.Lib.Net {
    public interface IRpcCallbackServer {
        void NotifyClientConnected(long connId, string addr);
        void NotifyClientClosed(long connId);
        void NotifyTunnClosed();
        object NotifyReceived(long connId, string name, object[] args);
    }

}
