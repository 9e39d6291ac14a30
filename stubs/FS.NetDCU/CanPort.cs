// Stand-in for the CAN driver's port (FS.NetDCU.CanPort), written from what CanReaderWriter
// and BridgeConnector call. It is no driver: the device "CID1:" is the file CID1 in the working
// folder. Lines appended to it after the port opened are read as events: "123#0102AB" (hex
// identifier, hex data, as cansend writes them) is a received frame, a line naming an event
// (BUS_OFF, OVERRUN, WARNING, ...) is that event. Sent frames are appended to CID1.tx. An open
// port is exclusive: the device cannot be opened again until it is closed.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace FS.NetDCU {
	public class CanPort {
		public const int CAN_NO_ERROR = 0;
		const int CAN_TIMEOUT = 1;
		const int CAN_BAD_LINE = 2;

		public enum CanAccess { EXCLUSIVE7E }
		public enum CanMode { NORMAL }
		public enum CanCommand { VIRTUALIZE_OFF, CLEAR_OVERRUN, ABORT_TRANSMISSION }
		public enum CanTransmitFormat { FORMAT_STANDARD }

		[Flags]
		public enum CanEventFlags : uint {
			RECEIVE_DATA = 0x01,
			TRANSMIT_COMPLETE = 0x02,
			TRANSMIT_ERROR = 0x04,
			BUS_OFF = 0x08,
			ARBITRATION_LOST = 0x10,
			CANBUS_ERRORS = 0x20,
			OVERRUN = 0x40,
			WARNING = 0x80,
			CANBUS_ALL = 0xFF
		}

		/// <summary>
		/// A mask bit of 1 lets that identifier bit through whatever code holds.
		/// </summary>
		public struct CanAcceptanceFilter {
			public uint code;
			public uint mask;
		}

		public struct CommTimeouts {
			public uint ReadIntervalTimeout;
			public uint ReadTotalTimeoutMultiplier;
			public uint ReadTotalTimeoutConstant;
			public uint WriteTotalTimeoutMultiplier;
			public uint WriteTotalTimeoutConstant;
		}

		public struct CanEvent {
			public uint event_type;
			public uint lost;
			public uint arbitration;
			public uint id;
			public byte dlc;
			public byte[] data;
		}

		public struct CanTransmitData {
			public uint id;
			public byte rtr;
			public byte dlc;
			public byte[] msg;
		}

		private string fileName;
		private FileStream input;
		private string pending = "";
		private bool errorsViaReturn = false;
		private uint baudrate;
		private CanMode mode;
		private CanAcceptanceFilter filter;
		private CanEventFlags commMask = CanEventFlags.CANBUS_ALL;
		private CommTimeouts timeouts;

		/// <summary>
		/// Throws when the device file is missing or already open on a port. Only what is appended
		/// after this point is read.
		/// </summary>
		public CanPort(string devname, CanAccess access) {
			fileName = devname.TrimEnd(':');
			// shares no reads, so a second port cannot open the device while this one is open
			input = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Write);
			input.Seek(0, SeekOrigin.End);
			filter.mask = 0xFFFFFFFF;
		}

		public void Close() {
			input.Close();
		}

		private int result(int code) {
			if (code != CAN_NO_ERROR && !errorsViaReturn) {
				throw new IOException(string.Format("{0}: error {1}", fileName, code));
			}
			return code;
		}

		public void HandleErrorsViaReturn(bool viaReturn) {
			errorsViaReturn = viaReturn;
		}

		public int SetBaudrate(uint baudrate) {
			this.baudrate = baudrate;
			return CAN_NO_ERROR;
		}

		public int SetCanMode(CanMode mode) {
			this.mode = mode;
			return CAN_NO_ERROR;
		}

		public int WriteAcceptanceFilter(ref CanAcceptanceFilter filter) {
			this.filter = filter;
			return CAN_NO_ERROR;
		}

		/// <summary>
		/// Nothing is queued and no overrun is counted, so each command has nothing left to do.
		/// </summary>
		public int SetCommand(CanCommand command) {
			return CAN_NO_ERROR;
		}

		public int SetCommMask(CanEventFlags mask) {
			commMask = mask;
			return CAN_NO_ERROR;
		}

		public int GetCommTimeouts(ref CommTimeouts timeouts) {
			timeouts = this.timeouts;
			return CAN_NO_ERROR;
		}

		public int SetCommTimeouts(ref CommTimeouts timeouts) {
			this.timeouts = timeouts;
			return CAN_NO_ERROR;
		}

		/// <summary>
		/// Returns the next event of the mask that passes the filter; with no whole line appended
		/// it waits ReadTotalTimeoutConstant ms and returns a timeout.
		/// </summary>
		public int ReadEventData(ref CanEvent canEvent) {
			DateTime end = DateTime.Now.AddMilliseconds(timeouts.ReadTotalTimeoutConstant);
			while (true) {
				string line = nextLine();
				if (line == null) {
					if (DateTime.Now >= end) {
						return result(CAN_TIMEOUT);
					}
					Thread.Sleep(10);
					continue;
				}
				if (line == "") {
					continue;
				}
				int hash = line.IndexOf('#');
				try {
					if (hash < 0) {
						canEvent = new CanEvent();
						canEvent.event_type = (uint)(CanEventFlags)Enum.Parse(typeof(CanEventFlags), line);
					} else {
						canEvent = frame(Convert.ToUInt32(line.Substring(0, hash), 16), line.Substring(hash + 1));
						if (((canEvent.id ^ filter.code) & ~filter.mask) != 0) {
							continue;
						}
					}
				} catch (Exception) {
					return result(CAN_BAD_LINE);
				}
				if ((canEvent.event_type & (uint)commMask) != 0) {
					return CAN_NO_ERROR;
				}
			}
		}

		private static CanEvent frame(uint id, string hex) {
			CanEvent canEvent = new CanEvent();
			canEvent.event_type = (uint)CanEventFlags.RECEIVE_DATA;
			canEvent.id = id;
			canEvent.dlc = (byte)(hex.Length / 2);
			canEvent.data = new byte[canEvent.dlc];
			for (int i = 0; i < canEvent.dlc; i++) {
				canEvent.data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			}
			return canEvent;
		}

		private string nextLine() {
			byte[] buffer = new byte[256];
			int count;
			while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
				pending += Encoding.ASCII.GetString(buffer, 0, count);
			}
			int end = pending.IndexOf('\n');
			if (end < 0) {
				return null;
			}
			string line = pending.Substring(0, end).Trim();
			pending = pending.Substring(end + 1);
			return line;
		}

		/// <summary>
		/// Appends the frame to the device's .tx file as ID#DATA with the first dlc bytes of msg.
		/// </summary>
		public int WriteTransmitData(CanTransmitFormat format, ref CanTransmitData data) {
			StringBuilder line = new StringBuilder(data.id.ToString("X3") + "#");
			for (int i = 0; i < data.dlc; i++) {
				line.Append(data.msg[i].ToString("X2"));
			}
			File.AppendAllText(fileName + ".tx", line + "\n");
			return CAN_NO_ERROR;
		}
	}
}
