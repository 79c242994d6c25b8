/*
 * Public disposable contract for a connection on a named port that can dial a number with an
 * isPush flag, pick up and hang up.
 */
using System;

using System.IO.Ports;
using log4net;

namespace Ixririo.Lib.Cti {
    // ----- Public Interface -----

    public interface IDialerConn : IDisposable {
        string GetPortName();
        void Dial(string phone, bool isPush);
        void PickUp();
        void HangUp();
    }

}
