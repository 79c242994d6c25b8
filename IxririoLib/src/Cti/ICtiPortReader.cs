/*
 * Internal disposable contract for a port reader that can create new instances of itself and
 * report its port name.
 */
using System;

using log4net;

namespace Ixririo.Lib.Cti {
    // ----- Private Interface -----

    internal interface ICtiPortReader : IDisposable {
        ICtiPortReader NewInstance();
        bool OpenAndCheck();
        string GetPortName();
        bool TryOpen();
    }

}
