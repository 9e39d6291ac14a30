using System;

namespace etray_core {
	/// <summary>
	/// A link to the machine whose reader runs while the state is RUNNING.
	/// </summary>
	public abstract class BackendConnector {
		public enum ReaderWriterStates { INIT, OK, FAIL, RUNNING, DONE }

		protected volatile ReaderWriterStates state = ReaderWriterStates.INIT;

		public ReaderWriterStates getReaderWriterState() {
			return state;
		}

		public abstract void startupInterface();

		/// <summary>
		/// DONE ends the reader's loop.
		/// </summary>
		public virtual void done() {
			state = ReaderWriterStates.DONE;
		}
	}
}
