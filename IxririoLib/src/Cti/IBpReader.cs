/*
 * Internal contract for a reader that can be opened, reporting success as a bool, then closed and
 * terminated.
 */
using System.IO.Ports;
using log4net;

namespace Ixririo.Lib.Cti {
    // ----- Private Interface -----

    internal interface IBpReader {
        bool Open();
        void Close();
        void Terminate();
    }

}
