/*
 * Drives CanReaderWriter against a CanPort that reads events appended to the file CID1 and appends
 * sent frames to CID1.tx, then checks what is traced. Each test starts with no CanReaderWriter
 * instance and no device files.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using etray_core;

namespace etray_smartdevice.Tests {
	public class CanTests : IDisposable {
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets a fresh link, and the
		/// second test finds CID1 missing.
		/// </summary>
		public CanTests() {
			Unit.NewCanUnit();
			File.Delete("CID1");
			File.Delete("CID1.tx");
		}

		public void Dispose() {
			File.Delete("CID1");
			File.Delete("CID1.tx");
		}

		/// <summary>
		/// Appends one line as a received event, then returns what was traced after it, waiting
		/// until the trace holds traced.
		/// </summary>
		static string Receive(string line, string traced) {
			long mark = Unit.TraceMark();
			File.AppendAllText("CID1", line + "\n");
			return Unit.TraceSince(mark, traced);
		}

		[Fact]
		public void Frames_go_in_and_out_and_bus_errors_and_baud_rate_changes_reopen_the_port() {
			// An empty device file lets the port open, and only lines appended after that are
			// read.
			File.WriteAllText("CID1", "");
			SettingsSingleton.getInstance().LogCANMessages = true;
			CanReaderWriter can = CanReaderWriter.getInstance();
			// Before startupInterface a send returns -1, and after done it returns -1 again.
			Assert.Equal(-1, can.writeMessage(0x123, new byte[] { 1 }));
			can.startupInterface();
			// Waits up to 5 s for the reader to reach RUNNING before the first send.
			for (int waited = 0; waited < 5000 && can.getReaderWriterState() != BackendConnector.ReaderWriterStates.RUNNING; waited += 10) {
				Thread.Sleep(10);
			}

			Assert.Equal(0, can.writeMessage(0x123, new byte[] { 0x01, 0x02, 0xAB }));
			// The frame with ID 0x123 and bytes 01 02 AB is written to CID1.tx in the same ID#DATA
			// form the port reads.
			Assert.Equal("123#0102AB\n", File.ReadAllText("CID1.tx"));
			// With LogCANMessages on, 321#DEAD is traced as 0x321 with data DE-AD, the
			// dash-separated hex of BitConverter.
			Assert.Contains("CAN rx 0x321: DE-AD", Receive("321#DEAD", "CAN rx"));

			// the port has opened again once openCANPort traces the timeouts
			string reopened = Receive("BUS_OFF", "WriteTotalTimeoutMultiplier");
			Assert.Contains("BUS_ERROR", reopened);
			Assert.Contains("Reinit can interface", reopened);
			// A reopen that works is traced without the failed suffix.
			Assert.DoesNotContain("Reinit can interface failed", reopened);
			Assert.Contains("CAN rx 0x7FF: 42", Receive("7FF#42", "CAN rx"));

			long mark = Unit.TraceMark();
			can.changeBaudRate(BridgeConnector.CANBaudRate.Baud1M);
			Assert.Contains("Reinit can interface", Unit.TraceSince(mark, "WriteTotalTimeoutMultiplier"));
			// A frame with no data gives dlc 0, so its data part is traced empty.
			Assert.Contains("CAN rx 0x100: ", Receive("100#", "CAN rx"));

			mark = Unit.TraceMark();
			// done sets DONE, which ends the reader's loop, and the end of the thread is traced.
			can.done();
			Assert.Contains("CanReaderWriter Thread done", Unit.TraceSince(mark, "Thread done"));
			Assert.Equal(BackendConnector.ReaderWriterStates.DONE, can.getReaderWriterState());
			Assert.Equal(-1, can.writeMessage(0x123, new byte[] { 1 }));
		}

		[Fact]
		public void Without_the_device_the_state_is_FAIL_and_no_reader_starts() {
			// CID1 was deleted in the constructor, so opening the port throws and the state is
			// FAIL right after the call.
			CanReaderWriter can = CanReaderWriter.getInstance();
			can.startupInterface();
			Assert.Equal(BackendConnector.ReaderWriterStates.FAIL, can.getReaderWriterState());
			// After 200 ms the state is still FAIL, so no reader has set RUNNING.
			Thread.Sleep(200);
			Assert.Equal(BackendConnector.ReaderWriterStates.FAIL, can.getReaderWriterState());
		}
	}
}
