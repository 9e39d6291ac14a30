/*
 * Connects the bridge to a CAN port through the CanPort class. startupInterface opens and
 * configures the port, then starts a high-priority thread running run. That thread reads events
 * while the state stays RUNNING and passes received frames to handleCanMessage. writeMessage sends
 * standard-format frames under write_Lock. The reinitCan flag is shared between threads:
 * reinitCanInterface, changeBaudRate, bus error events and caught exceptions all set it, and the
 * reader loop then closes and reopens the port at the current baudrate.
 */
using System;
using System.Threading;

using etray_core;
using FS.NetDCU;

namespace etray_smartdevice
{
    public class CanReaderWriter : BridgeConnector
    {
        /// <summary>
        /// This single port handle serves both reading in run and writing in writeMessage, and it
        /// is replaced on every reinit.
        /// </summary>
        private CanPort pCAN_Read = null;

        private string devname = "CID1:";
        /// <summary>
        /// changeBaudRate changes this field. The new rate takes effect only when openCANPort next
        /// runs.
        /// </summary>
        private UInt32 baudrate = 250000;

        private static readonly object m_Lock = new object();
        private static readonly object write_Lock = new object();
        private static CanReaderWriter m_Instance = null;
        private static Thread readerThread = null;
        private Settings settings;


        /// <summary>
        /// Set by the event handling, writeMessage's callers' control methods, and caught
        /// exceptions. Cleared only after a successful reopen in run.
        /// </summary>
        private bool reinitCan = false;

        public CanReaderWriter()
        {
            settings = SettingsSingleton.getInstance();
        }

        /// <summary>
        /// Opens the device for exclusive access and applies each setting in turn. It returns false
        /// at the first step whose return code is not CAN_NO_ERROR, or when any call throws. On
        /// failure pCAN_Read may still reference a half-configured port, so both callers follow a
        /// false result with closeCANPort.
        /// </summary>
        private bool openCANPort()
        {
            int ret;

            CanPort.CanAcceptanceFilter filter;
            CanPort.CommTimeouts timeouts = new CanPort.CommTimeouts();

            try
            {
                pCAN_Read = new CanPort(devname, CanPort.CanAccess.EXCLUSIVE7E);

                // Tells the port to report errors as return codes, which the checks after each
                // call below depend on.
                pCAN_Read.HandleErrorsViaReturn(true);

                ret = pCAN_Read.SetBaudrate(baudrate);

                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: SetBaudrate failed {0}", ret));
                    return false;
                }

                ret = pCAN_Read.SetCanMode(CanPort.CanMode.NORMAL);

                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: SetCanMode failed {0}", ret));
                    return false;
                }
                filter.code = 0;
                filter.mask = 0xFFFFFFFF;

                ret = pCAN_Read.WriteAcceptanceFilter(ref filter);
                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: WriteAcceptanceFilter failed {0}", ret));
                    return false;
                }
                ret = pCAN_Read.SetCommand(CanPort.CanCommand.VIRTUALIZE_OFF);

                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: SetCommand(CanPort.CanCommand.VIRTUALIZE_OFF) failed {0}", ret));
                    return false;
                }

                ret = pCAN_Read.SetCommand(CanPort.CanCommand.CLEAR_OVERRUN);

                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: SetCommand(CanPort.CanCommand.CLEAR_OVERRUN) failed {0}", ret));
                    return false;
                }
                ret = pCAN_Read.SetCommand(CanPort.CanCommand.ABORT_TRANSMISSION);

                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: SetCommand(CanPort.CanCommand.ABORT_TRANSMISSION) failed {0}", ret));
                    return false;
                }
                ret = pCAN_Read.SetCommMask(CanPort.CanEventFlags.CANBUS_ALL);

                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: SetCommMask(CanPort.CanEventFlags.CANBUS_ALL) failed {0}", ret));
                    return false;
                }
                // The current timeouts are read first, so that writing them back changes only the
                // read constant set below.
                ret = pCAN_Read.GetCommTimeouts(ref timeouts);
                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: GetCommTimeouts() failed {0}", ret));
                    return false;
                }
                // write only items will be left unchanged
                timeouts.ReadTotalTimeoutConstant = 100;

                TraceMonitor.Write(string.Format("timeouts.ReadIntervalTimeout = {0}", timeouts.ReadIntervalTimeout));
                TraceMonitor.Write(string.Format("timeouts.ReadTotalTimeoutConstant = {0}", timeouts.ReadTotalTimeoutConstant));
                TraceMonitor.Write(string.Format("timeouts.ReadTotalTimeoutMultiplier = {0}", timeouts.ReadTotalTimeoutMultiplier));
                TraceMonitor.Write(string.Format("timeouts.WriteTotalTimeoutConstant = {0}", timeouts.WriteTotalTimeoutConstant));
                TraceMonitor.Write(string.Format("timeouts.WriteTotalTimeoutMultiplier = {0}", timeouts.WriteTotalTimeoutMultiplier));

                ret = pCAN_Read.SetCommTimeouts(ref timeouts);
                if (ret != CanPort.CAN_NO_ERROR)
                {
                    TraceMonitor.Write(string.Format("CanReaderWriter.openCANPort: SetCommTimeouts() failed {0}", ret));
                    return false;
                }

            }
            catch (Exception e)
            {
                TraceMonitor.LogException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the port and drops the reference, so the next openCANPort can open the same
        /// device again.
        /// </summary>
        private void closeCANPort()
        {
            if (pCAN_Read != null)
                pCAN_Read.Close();
            pCAN_Read = null;
        }

        /// <summary>
        /// Uses double-checked locking, so only one instance is created even when first called from
        /// several threads. startupInterface starts its thread on m_Instance, so the object it runs
        /// on must come from here.
        /// </summary>
        public static CanReaderWriter getInstance()
        {
            if (m_Instance == null)
            {
                lock (m_Lock)
                {
                    if (m_Instance == null)
                    {
                        m_Instance = new CanReaderWriter();
                    }
                }
            }
            return m_Instance;
        }

        /// <summary>
        /// Runs the base shutdown first. It then aborts any pending transmission, but only if a
        /// port is open.
        /// </summary>
        public override void done()
        {
            base.done();
            if (pCAN_Read == null) return;
            pCAN_Read.SetCommand(CanPort.CanCommand.ABORT_TRANSMISSION);
        }

        /// <summary>
        /// Acts only in the INIT state. If the port cannot be opened, it is closed, the state
        /// becomes FAIL and no thread starts. On success the state is OK until run sets it to
        /// RUNNING.
        /// </summary>
        public override void startupInterface()
        {
            if (state != ReaderWriterStates.INIT) return;
            if (!openCANPort())
            {
                closeCANPort();
                state = ReaderWriterStates.FAIL;
                return;
            }

            state = ReaderWriterStates.OK;
            readerThread = new Thread(m_Instance.run);
            readerThread.Priority = ThreadPriority.Highest;
            readerThread.Start();
        }

        /// <summary>
        /// The outer loop lasts while the state is RUNNING and handles reopening. The inner loop
        /// drains events until a read fails or a reopen is requested.
        /// </summary>
        public void run()
        {
            CanPort.CanEvent message_event = new CanPort.CanEvent();
            CanPort.CanEventFlags event_type;

            state = BackendConnector.ReaderWriterStates.RUNNING;
            while (state == ReaderWriterStates.RUNNING)
            {
                // A reopen uses the current devname and baudrate. If it fails, the state becomes
                // FAIL and the loop exits. The 100 ms pause follows a successful reopen.
                if (reinitCan == true)
                {
                    TraceMonitor.Write("Reinit can interface");
                    TraceMonitor.Flush();

                    closeCANPort();
                    if (!openCANPort())
                    {
                        closeCANPort();
                        state = ReaderWriterStates.FAIL;
                        TraceMonitor.Write("Reinit can interface failed");
                        break;
                    }
                    reinitCan = false;
                    Thread.Sleep(100);
                }
                try
                {
                    // A read returning anything but CAN_NO_ERROR ends the inner loop. The outer
                    // loop then rechecks the state and reinitCan and reads again. Setting
                    // reinitCan inside the switch ends the inner loop at the next condition check.
                    while ((pCAN_Read.ReadEventData(ref message_event) == CanPort.CAN_NO_ERROR) && !reinitCan)
                    {
                        event_type = (CanPort.CanEventFlags)message_event.event_type;
                        // BUS_OFF, ARBITRATION_LOST and CANBUS_ERRORS trigger a reopen. OVERRUN
                        // only clears the overrun condition and keeps reading. WARNING is only
                        // logged. Transmit events and any unlisted event type are ignored.
                        switch (event_type)
                        {
                            case CanPort.CanEventFlags.RECEIVE_DATA:
                                handleCanMessage(message_event);
                                continue;
                            case CanPort.CanEventFlags.TRANSMIT_COMPLETE:
                                continue;
                            case CanPort.CanEventFlags.TRANSMIT_ERROR:
                                continue;
                            case CanPort.CanEventFlags.BUS_OFF:
                                TraceMonitor.Write("BUS_ERROR");
                                TraceMonitor.Flush();
                                reinitCan = true;
                                continue;
                            case CanPort.CanEventFlags.ARBITRATION_LOST:
                                TraceMonitor.Write("ARBITRATION_LOST");
                                TraceMonitor.Flush();
                                reinitCan = true;
                                continue;
                            case CanPort.CanEventFlags.CANBUS_ERRORS:
                                TraceMonitor.Write("CANBUS_ERRORS");
                                TraceMonitor.Flush();
                                reinitCan = true;
                                continue;
                            case CanPort.CanEventFlags.OVERRUN:
                                TraceMonitor.Write(string.Format("OVERRUN, lost: {0}, abr: {1}", 
                                   message_event.lost, message_event.arbitration));
                                TraceMonitor.Flush();
                                pCAN_Read.SetCommand(CanPort.CanCommand.CLEAR_OVERRUN);
                                continue;
                            case CanPort.CanEventFlags.WARNING:
                                TraceMonitor.Write(string.Format("WARNING, lost: {0}, abr: {1}",
                                   message_event.lost, message_event.arbitration));
                                TraceMonitor.Flush();
                                continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading or handling a frame causes a reopen after a 100
                    // ms pause, rather than ending the thread.
                    TraceMonitor.LogException(ex);
                    reinitCan = true;
                    Thread.Sleep(100);
                }
            }

            TraceMonitor.Write("CanReaderWriter Thread done");
            TraceMonitor.Flush();
            // DONE is also set when the loop ends through a failed reopen, replacing FAIL.
            state = ReaderWriterStates.DONE;
        }

        /// <summary>
        /// Returns -1 when no port is open, when the state is not RUNNING, when remote is set, or
        /// when the send throws. Otherwise it returns the CanPort result code. write_Lock
        /// serialises concurrent callers of this method.
        /// </summary>
        public override int writeMessage(int messageID, byte[] data)
        {
            if (pCAN_Read == null)
                return -1;

            if (state != BackendConnector.ReaderWriterStates.RUNNING)
                return -1;

            if (remote == true)
                return -1;

            CanPort.CanTransmitData transmit_data = new CanPort.CanTransmitData();

            int ret;

            lock (write_Lock)
            {
                try
                {
                    // unchecked keeps the bit pattern, so a messageID of -1 becomes 0xFFFFFFFF.
                    // dlc takes the low byte of the array length, so a 256-byte array gives 0. A
                    // null data array throws here and is returned as -1.
                    transmit_data.id = unchecked((UInt32)messageID);
                    transmit_data.rtr = 0;
                    transmit_data.dlc = unchecked((byte)data.Length);
                    transmit_data.msg = data;

                    ret = pCAN_Read.WriteTransmitData(CanPort.CanTransmitFormat.FORMAT_STANDARD, ref transmit_data);
                }
                catch (Exception ex)
                {
                    TraceMonitor.LogException(ex);
                    ret = -1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Only sets the flag. The reader thread performs the reopen at its next loop check.
        /// </summary>
        public override void reinitCanInterface()
        {
            reinitCan = true;
        }
        
        /// <summary>
        /// Only 250K and 1M map to a rate. Any other value leaves baudrate unchanged but still
        /// triggers a reopen.
        /// </summary>
        public override void changeBaudRate(BridgeConnector.CANBaudRate newBaudRate)
        {
            switch (newBaudRate)
            {
                case BridgeConnector.CANBaudRate.Baud250K:
                    baudrate = 250000;
                    break;
                case BridgeConnector.CANBaudRate.Baud1M:
                    baudrate = 1000000;
                    break;
            }
            reinitCan = true;
        }
    }
}
