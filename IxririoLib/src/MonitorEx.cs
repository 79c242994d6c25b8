/*
 * Holds an object's monitor lock from construction until Dispose, for use in a using block, and
 * exposes Wait and PulseAll on that lock.
 */
using System;

using System.Threading;

namespace Ixririo.Lib {
    public class MonitorEx : IDisposable {
        private readonly object target;
        public MonitorEx(object target) {
            this.target = target;
            Monitor.Enter(target);
        }
        public bool Wait(int msTimeout) {
            // A negative timeout waits without limit. Wait returns false when the timeout passes
            // without a pulse.
            if (msTimeout < 0) {
                return Monitor.Wait(target);
            } else {
                return Monitor.Wait(target, msTimeout);
            }
        }
        public bool Wait() {
            return Monitor.Wait(target);
        }
        public void PulseAll() {
            Monitor.PulseAll(target);
        }
        public void Dispose() {
            Monitor.Exit(target);
        }
    }

}
