using System;
using FS.NetDCU;

namespace etray_core {
	/// <summary>
	/// A backend reached over CAN.
	/// </summary>
	public abstract class BridgeConnector : BackendConnector {
		public enum CANBaudRate { Baud125K, Baud250K, Baud500K, Baud1M }

		protected bool remote = false;

		public abstract int writeMessage(int messageID, byte[] data);

		public abstract void reinitCanInterface();

		public abstract void changeBaudRate(CANBaudRate newBaudRate);

		/// <summary>
		/// A received frame; it is traced while LogCANMessages is on.
		/// </summary>
		protected void handleCanMessage(CanPort.CanEvent message) {
			if (SettingsSingleton.getInstance().LogCANMessages) {
				TraceMonitor.Write(string.Format("CAN rx 0x{0:X3}: {1}", message.id, BitConverter.ToString(message.data, 0, message.dlc)));
			}
		}
	}
}
