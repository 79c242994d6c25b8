/*
 * Process-wide shutdown hook. Terminate raises terminating and then terminated, logging handler
 * exceptions instead of passing them on, and then exits the process with code 0.
 */
using System;

using log4net;

namespace Ixririo.Lib {
    public class Terminator {

        public static Terminator INSTANCE = new Terminator();

        public event Terminating terminating;
        public event Terminated terminated;

        // ----- Private Member -----

        private static readonly ILog logger = LogManager.GetLogger(typeof(Terminator));

        // ----- Private Method -----

        private Terminator() {
        }

        // ----- Public Method -----

        public void Terminate() {
            if (terminating != null) {
                // An exception stops the remaining subscribers of this event, but not the
                // terminated event or the exit.
                try {
                    terminating();
                } catch (Exception e) {
                    logger.Warn("terminating failed", e);
                }
            }
            if (terminated != null) {
                try {
                    terminated();
                } catch (Exception e) {
                    logger.Warn("terminated failed", e);
                }
            }
            Environment.Exit(0);
        }

        // ----- Public Delegate -----

        public delegate void Terminating();
        public delegate void Terminated();

    }

}
