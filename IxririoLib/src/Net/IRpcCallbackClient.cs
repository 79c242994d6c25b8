/*
 * Client-side callbacks for a closed connection and for a named call received with arguments.
 */
using System;

namespace Ixririo.Lib.Net {
    public interface IRpcCallbackClient {
        void NotifyConnClosed(bool closeTunn);
        object NotifyReceived(string name, Object[] args);
    }

}
