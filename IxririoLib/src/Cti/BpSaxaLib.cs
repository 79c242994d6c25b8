/*
 * Receives incoming-call events from the SAXA BP driver in MTMWAPI.dll on a background thread that
 * the constructor starts. Open and Close change the shared handle inside a MonitorEx block on this
 * object and call PulseAll. Run fetches the handle through WaitAndGetHandle, which waits up to 60
 * seconds while the handle is -1, so a new Open wakes the receiver right away. For return codes 0
 * and 1, Run decodes the event into a line and a number with MTMW_EventLine and calls onCalled on
 * the receive thread. The data, dataLen and line buffers are reused for every event and are only
 * touched by that thread.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;

namespace Ixririo.Lib.Cti
{

    /// <summary>
    /// SAXAのBPドライバ用ライブラリを呼び出すクラスです。
    /// </summary>
    /// <remarks>
    /// MTM-UP and MTSW-UDLL Application Programing Interface Specification Version 1.57 Release
    /// </remarks>
    public class BpSaxaLib : IBpReader
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(BpSaxaLib));

        [DllImport("MTMWAPI.dll", CharSet = CharSet.Auto)]
        private static extern int MTMW_Open();
        [DllImport("MTMWAPI.dll", CharSet = CharSet.Auto)]
        private static extern int MTMW_Close(int handle);
        [DllImport("MTMWAPI.dll", CharSet = CharSet.Auto)]
        private static extern int MTMW_ReceiveEvent(int handle, byte[] buffer, int bufferLen, ref int dataLen, int wait);
        [DllImport("MTMWAPI.dll", CharSet = CharSet.Auto)]
        private static extern int MTMW_EventLine(int handle, byte[] data, int dataLen, int[] station, int[] line,
            byte[] srcNumber, byte[] srcSubAddress, byte[] dstNumber);

        private readonly Cti.OnCalledBp onCalled;

        /// <summary>
        /// A value of -1 means no driver handle is open. Open, Close, IsOpen and the receive loop
        /// all test for it.
        /// </summary>
        private int handle = -1;

        private readonly byte[] data = new byte[256];
        private int dataLen;
        private readonly int[] line = new int[2];

        public BpSaxaLib(Cti.OnCalledBp onCalled)
        {
            this.onCalled = onCalled;
            // This is a background thread, so its endless loop does not keep the process alive.
            new Thread(new ThreadStart(this.Run)) { IsBackground = true, Name = "BpSaxaLib" }.Start();
        }

        public bool Open()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ENTER : ");
            }
            // An earlier handle is closed first, so reopening never leaves the previous driver
            // handle open.
            if (this.handle != -1)
            {
                this.Close();
            }
            using (MonitorEx mutex = new MonitorEx(this))
            {
                this.handle = MTMW_Open();
                // Wakes a receive thread that is waiting for a handle, so it starts reading
                // without waiting out the rest of its 60-second timeout.
                mutex.PulseAll();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("EXIT : ");
                }
                // MTMW_Open returning -1 is treated as failure.
                return !(this.handle == -1);
            }
        }

        public void Close()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ENTER : ");
            }
            using (MonitorEx mutex = new MonitorEx(this))
            {
                if (this.handle == -1)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("EXIT : ");
                    }
                    return;
                }
                // The result of MTMW_Close is not checked; the handle is reset to -1 in every
                // case.
                MTMW_Close(this.handle);
                this.handle = -1;
                mutex.PulseAll();
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("EXIT : ");
            }
        }

        public bool IsOpen()
        {
            return !(this.handle == -1);
        }

        public void Terminate()
        {
            this.Close();
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    int h = this.WaitAndGetHandle();
                    // With no open handle the loop simply goes around again, so an idle reader
                    // wakes about once a minute.
                    if (h == -1)
                    {
                        continue;
                    }
                    // Passes a wait of -1 and fills the 256-byte data buffer, with dataLen set to
                    // the length of the event.
                    int rc = MTMW_ReceiveEvent(h, data, data.Length, ref dataLen, -1);
                    if (rc == -1)
                    {
                        // A failed receive pauses for 5 seconds, so a driver that keeps failing
                        // does not make the loop spin.
                        this.Wait5();
                        continue;
                    }
                    // Only return codes 0 and 1 are decoded into a call; any other code is
                    // ignored.
                    if (rc == 0 || rc == 1)
                    {
                        // The number gets a 26-byte buffer, and null is passed for the station,
                        // sub-address and destination.
                        byte[] number = new byte[26];
                        if (-1 == MTMW_EventLine(h, this.data, this.dataLen, null, this.line, number, null, null))
                        {
                            logger.Warn("EventLine failed : " + BitConverter.ToString(this.data, 0, this.dataLen));
                        }
                        else
                        {
                            // Zero bytes become spaces so the ASCII string can be trimmed. For
                            // example, digits followed by 16 zero bytes end up as just the digits,
                            // while zeros inside the text stay as spaces.
                            for (int i = 0; i < number.Length; i++)
                            {
                                if (number[i] == 0)
                                {
                                    number[i] = 32;  // space
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("OnCalled : " + this.line[0] + ", " + BitConverter.ToString(number));
                            }
                            // The first element of the line array, as text, identifies the line.
                            // The extension is always empty.
                            this.onCalled(this.line[0].ToString(), Encoding.ASCII.GetString(number).Trim(), "");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and followed by a 5-second pause; the loop never
                    // ends.
                    logger.Warn("error in BpSaxaReceive", e);
                    this.Wait5();
                }
            }
        }

        private int WaitAndGetHandle() 
        {
            using (MonitorEx mutex = new MonitorEx(this))
            {
                if (this.handle == -1)
                {
                    // The handle may still be -1 after the timeout, and the caller checks for
                    // that.
                    mutex.Wait(60 * 1000);
                }
                return this.handle;
            }
        }

        private void Wait5()
        {
            Thread.Sleep(5 * 1000);
        }   

    }

}
