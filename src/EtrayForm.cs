/*
 * Runs the device's full-screen main window and turns a rotary jog dial and its push button into
 * key events for the ViewController. The constructor adjusts registry and font settings, works out
 * the module type, creates the controller and, unless the backend is simulated, starts the CAN
 * interface. It then opens the DIO driver and starts a background thread that reads the button and
 * the dial lines every 5 ms. That thread raises left, right, pressed and released; each handler
 * uses Invoke to replay the change on the UI thread as a fake Left, Right or Enter key. The
 * volatile state field is shared by the UI thread and the polling thread, and shutdown relies on
 * it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using etray_core;
using System.Data;
using System.Threading;
using System.IO;
using System.Text;

using Microsoft.Win32;


namespace etray_smartdevice {
	public class EtrayForm : System.Windows.Forms.Form {
		private static object mutial = "";
		/// <summary>
		/// These three constants feed CTL_CODE to build every DIO driver control code used below.
		/// </summary>
		private const uint FILE_DEVICE_DIO = 0x00008007;
		private const uint METHOD_BUFFERED = 0;
		private const uint FILE_ANY_ACCESS = 0;

		/// <summary>
		/// The constructor sets INIT, the polling thread sets RUNNING and later DONE, and
		/// closeApplication sets SHUTDOWN to make that thread stop.
		/// </summary>
		private enum States { UNDEFINED = 0, INIT, RUNNING, SHUTDOWN, DONE };

		private etray_core.ViewController controller;

		/// <summary>
		/// When true, each left/right decision in readState is swapped; the default false keeps the
		/// decoded direction.
		/// </summary>
		private bool jogdialReverse = false;

		/// <summary>
		/// Set only when the Ident name is PICOCOM4; readState then reads the dial byte at offset 0
		/// and pin 3 instead of offset 1 and pin 9.
		/// </summary>
		bool PicoCom4 = false;
		private CanReaderWriter canReaderWriter;

		/// <summary>
		/// Besides driving finishShutDown once a second, a non-null timer tells EtrayForm_Closing
		/// that shutdown has already begun.
		/// </summary>
		System.Windows.Forms.Timer shutdownTimer;
		/// <summary>
		/// Set once both the polling thread and the CAN reader/writer report DONE; the next timer
		/// tick then exits.
		/// </summary>
		bool shutDownFinalWait = false;

		/// <summary>
		/// Holds the last key passed to the controller as KeyDown, so auto-repeated KeyDowns of a
		/// held key are dropped until KeyUp resets it to None.
		/// </summary>
		private Keys currentlyPressed = Keys.None;

		public delegate void Event();

		/// <summary>
		/// These events are raised on the polling thread, so their subscribers must not touch
		/// controls directly.
		/// </summary>
		public event Event left = null;
		public event Event right = null;
		public event Event pressed = null;
		public event Event released = null;

		public delegate void EventCallback ();

		[DllImport("coredll.dll", EntryPoint = "GetSystemMemoryDivision", SetLastError = true)]
		public static extern bool GetSystemMemoryDivision(ref int lpdwStorePages, ref int lpdwRamPages, ref int lpdwPageSize);

		[DllImport("coredll.dll", EntryPoint = "SetSystemMemoryDivision", SetLastError = true)]
		public static extern bool SetSystemMemoryDivision(int dwStorePages);

		[DllImport("coredll.dll", EntryPoint = "CreateFile", SetLastError = true)]
		public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("coredll.dll", EntryPoint = "CreateFileW", SetLastError = true)]
		public static extern IntPtr CECreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("coredll.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		public static extern uint CECloseHandle(IntPtr hObject);

		[DllImport("coredll.dll", EntryPoint = "ReadFile", SetLastError = true)]
		public static extern unsafe uint CEReadFile(IntPtr hObject, void* lpBuffer, uint NumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("coredll.dll", EntryPoint = "SetFilePointer", SetLastError = true)]
		public static extern uint CESetFilePointer(IntPtr hObject, uint lDistanceToMove, IntPtr lpDistanceToMoveHigh, uint dwMoveMethod);

		[DllImport("coredll.dll", EntryPoint = "GetLastError", SetLastError = true)]
		public static extern uint CEGetLastError();

		[DllImport("coredll.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
		internal static extern uint DeviceIoControlCE(IntPtr hDevice, uint dwIoControlCode, byte[] lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped);

		/// <summary>
		/// Packs the fields of a Windows CE control code, e.g. DeviceType 0x8007, Function 0x3D,
		/// Method 0, Access 0 gives 0x80070000 | 0xF4 = 0x800700F4.
		/// </summary>
		public static uint CTL_CODE (uint DeviceType, uint Function, uint Method, uint Access) {
            return (((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method));
		}

		/// <summary>
		/// Registry and font fixes and the module type are settled before the controller and CAN
		/// interface are created; the handlers are attached before the polling thread starts, so
		/// its first events have subscribers.
		/// </summary>
		public EtrayForm() {
			InitializeComponent();
			determinePicocomType();
			checkRegistry();
			getArialUniOutOfStandardFolder();
			new BacklightCtrlSmartDevice();
			controller = new ViewController();
			if (!SettingsSingleton.getInstance().SimulateBackend) {
				canReaderWriter = CanReaderWriter.getInstance();
				canReaderWriter.startupInterface();
			}
			// GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING; INVALID_HANDLE_VALUE means no DIO driver
			DIOhandle = CECreateFileW("DIO1:", 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
			// A failed open is normalized to IntPtr.Zero, so readState and every DIO helper only
			// test for Zero; without a driver the polling thread still runs but reads nothing.
			if (DIOhandle == new IntPtr(-1)) {
				DIOhandle = IntPtr.Zero;
			}
			left += new Event(OnLeft);
			right += new Event(OnRight);
			pressed += new Event(OnPressed);
			released += new Event(OnReleased);
			state = States.INIT;
			encoderThread = new Thread(new ThreadStart(rotaryEncoder));
			encoderThread.Start();
			// Closing is routed to EtrayForm_Closing so a close request starts the orderly
			// shutdown.
			this.Closing += new CancelEventHandler(EtrayForm_Closing);
		}

		/// <summary>
		/// The first close starts the orderly shutdown instead; its Application.Exit closes the form.
		/// </summary>
		private void EtrayForm_Closing(object sender, CancelEventArgs e) {
			// A later close, including the one Application.Exit causes, finds the timer set and is
			// not cancelled, so a repeated close does not restart shutdown.
			if (shutdownTimer == null) {
				e.Cancel = true;
				closeApplication(sender, e);
			}
		}

		/// <summary>
		/// Does nothing if the file is absent; if the removed file is the selected one (compared
		/// case-insensitively), the selection falls back to the default before deletion.
		/// </summary>
		private void removeObsoleteInstructionFile(string fileName) {
			string FilePath = SettingsSingleton.getInstance().InstructionsPath + fileName;
			if (System.IO.File.Exists(FilePath) == true) {
				if (SettingsSingleton.getInstance().SelectedInstructionFile.ToLower() == fileName.ToLower()) {
					SettingsSingleton.getInstance().SelectedInstructionFile = SettingsSingleton.getInstance().DefaultInstructionFile;
				}
				System.IO.File.Delete(FilePath);
			}
		}

		/// <summary>
		/// With the font file present, the outcome alternates between starts: if the Fonts shell
		/// folder points at \FFSDISK\FONTS it is redirected to FONTS_NA and the file kept;
		/// otherwise the file is deleted and the value restored.
		/// </summary>
		private void getArialUniOutOfStandardFolder() {
			if (System.IO.File.Exists(@"\FFSDISK\FONTS\ARIALUNI.TTF") == false) {
				return;
			}
			TraceMonitor.Write(@"\FFSDISK\FONTS\ARIALUNI.TTF found");

			RegistryKey fontPath = Registry.LocalMachine.OpenSubKey(@"System\Explorer\Shell Folders", true);
			if (fontPath == null) {
				TraceMonitor.Write(@"Registry key \System\Explorer\Shell Folders can not be opened");
			} else {
				string strValue = (string)fontPath.GetValue("Fonts");
				string strFolderLocation = @"\FFSDISK\FONTS";
				TraceMonitor.Write(strValue);
				TraceMonitor.Write(strFolderLocation);

				// strFolderLocation is only traced; the comparison uses the literal, and it is
				// case-sensitive.
				if (strValue == @"\FFSDISK\FONTS") {
					TraceMonitor.Write(@"renaming registry value \System\Explorer\Shell Folders\Fonts to \FFSDISK\FONTS_NA");
					fontPath.SetValue("Fonts", @"\FFSDISK\FONTS_NA");
					fontPath.Flush();
				} else {
					TraceMonitor.Write(@"Deleting \FFSDISK\FONTS\ARIALUNI.TTF");
					try {
						System.IO.File.Delete(@"\FFSDISK\FONTS\ARIALUNI.TTF");
					} catch (Exception) {
						TraceMonitor.Write(@"Deleting \FFSDISK\FONTS\ARIALUNI.TTF FAILED");
					}
					TraceMonitor.Write(@"restoring registry value System\Explorer\ShellFolder\Fonts to \FFSDISK\FONTS");
					fontPath.SetValue("Fonts", @"\FFSDISK\FONTS");
					fontPath.Flush();
				}
				fontPath.Close();
			}
			TraceMonitor.Flush();
		}

		// read the device ident from the registry to see if it's a PicoCom2, PicoCom3, PicoCom4 or Vybrid module
		private void determinePicocomType() {
			// An exception here, or an unknown name, leaves PicoComModuleType as it was; only the
			// trace records it.
			TraceMonitor.Write("Entering determinePicocomType ...");
			TraceMonitor.Flush();
			try {
				RegistryKey identKey;
				identKey = Registry.LocalMachine.OpenSubKey(@"Ident", false);
				if (identKey != null) {
					// A missing Name value makes str null, so ToUpper throws and the catch below
					// traces the error.
					string str = (string)identKey.GetValue("Name");
					identKey.Close();
					TraceMonitor.Write(string.Format("DeterminePicocomType from history, str == {0}", str));
					TraceMonitor.Flush();
					// Matching is case-insensitive through ToUpper; FSVYBRID leaves PicoCom4
					// false, so readState uses the offset 1 and pin 9 path for it.
					if (str.ToUpper() == "FSVYBRID") {
	                    SettingsSingleton.getInstance().PicoComModuleType = Settings.PicoComType.Winter;
					} else if (str.ToUpper() == "PICOCOM4") {
						PicoCom4 = true;
						SettingsSingleton.getInstance().PicoComModuleType = Settings.PicoComType.PCcom;
					} else if (str.ToUpper() == "PICOCOM3") {
						SettingsSingleton.getInstance().PicoComModuleType = Settings.PicoComType.PicoCom3_16k;
					} else if (str.ToUpper() == "PICOCOM2") {
						SettingsSingleton.getInstance().PicoComModuleType = Settings.PicoComType.PicoCom2_24k;
					} else { //unknown 
						TraceMonitor.Write(string.Format("DeterminePicocomType from history failed, str == {0}", str));
						TraceMonitor.Flush();
					}
				} else {
					TraceMonitor.Write("determinePicocomType failed from history falied, tcpkey == null");
					TraceMonitor.Flush();
				}
			} catch (System.Exception ex) {
				TraceMonitor.Write(string.Format("DeterminePicocomType from history failed, {0}", ex.Message));
				TraceMonitor.Flush();
			}
			TraceMonitor.Write(string.Format("Leaving determinePicocomType, PicoComModuleType == {0}", SettingsSingleton.getInstance().PicoComModuleType));
			TraceMonitor.Flush();
		}

		/// <summary>
		/// Each of the three blocks has its own try, so a failure in one still lets the later ones
		/// run.
		/// </summary>
		private void checkRegistry() {
            RegistryKey key;
            try {
                key = Registry.LocalMachine.OpenSubKey("drivers\\display\\LCD\\mode20", true);
                if (key != null) {
                    // A missing or non-integer value makes this cast throw, which skips the write
                    // and only traces the error.
                    int i = (int)key.GetValue("contrastenable");
                    if (i != 1) {
                        i = 1;
                        key.SetValue("contrastenable", i);
                        i = (int)key.GetValue("contrastenable");
                        key.Flush();
                    }
                    key.Close();
                }
            } catch (System.Exception ex) {
                TraceMonitor.Write(string.Format("Set contrastenable in history failed {0}", ex.Message));
                TraceMonitor.Flush();
            }

            try {
                key = Registry.LocalMachine.OpenSubKey("Drivers\\BuiltIn\\CAN1", true);
                if (key != null) {
                    // Both flags start true and are cleared only if the value exists with the
                    // wanted setting, so a missing Baudrate or TxMode is also written.
                    bool changed250000 = true, changedTxMode1 = true;
                    string[] names = key.GetValueNames();
                    int cur;
                    foreach (string s in names) {
                        if (s == "Baudrate") {
                            cur = (int)key.GetValue("Baudrate");
                            if (cur == 250000) {
                                changed250000 = false;
                            }
                        }
                        if (s == "TxMode") {
                            cur = (int)key.GetValue("TxMode");
                            if (cur == 1) {
                                changedTxMode1 = false;
                            }
                        }
                    }
                    if (changed250000) {
                        cur = 250000;
                        key.SetValue("Baudrate", cur);
                        key.Flush();
                        TraceMonitor.Write(string.Format("Set CAN-Baudrate={0} in history", cur));
                    }
                    if (changedTxMode1) {
                        cur = 1;
                        key.SetValue("TxMode", cur);
                        key.Flush();
                        TraceMonitor.Write(string.Format("Set TxMode={0} in history", cur));
                    }
                    key.Close();
                }
            } catch (System.Exception ex) {
                TraceMonitor.Write(string.Format("Set CAN-Baudrate in history failed {0}", ex.Message));
                TraceMonitor.Flush();
            }

            try {
                key = Registry.LocalMachine.OpenSubKey("Explorer\\Desktop", true);
                if (key != null) {
                    string[] names = key.GetValueNames();
                    bool flush = false;
                    // GetValueNames returns a snapshot array, so deleting values inside the loop
                    // is sound; every value except Default is removed.
                    foreach (string s in names) {
                        if (s != "Default") {
                            key.DeleteValue(s);
                            flush = true;
                        }
                        if (flush) {
                            key.Flush();
                        }
                    }
                    key.Close();
                }
            } catch (System.Exception ex) {
                TraceMonitor.Write(string.Format("Remove icons in history failed {0}", ex.Message));
                TraceMonitor.Flush();
            }
        }

		/// <summary>
		/// Order matters: the screen is deactivated first, SHUTDOWN makes the polling loop end, the
		/// CAN interface is told to finish, and the timer then waits for both.
		/// </summary>
		private void closeApplication(object sender, EventArgs e) {
			TraceMonitor.Write("closeApplication");
			TraceMonitor.Flush();
			controller.activateScreen(ScreenKey.End); // deactivate screen
			state = States.SHUTDOWN;
			if (canReaderWriter != null) {
				canReaderWriter.done();
			}
			shutdownTimer = new System.Windows.Forms.Timer();
			shutdownTimer.Interval = 1000;
			shutdownTimer.Tick += new EventHandler(this.finishShutDown);
			shutdownTimer.Enabled = true;
		}

		/// <summary>
		/// Exit takes at least two ticks: one that sees the polling thread DONE and the CAN side
		/// DONE or absent, then one more, about 2 s after closeApplication.
		/// </summary>
		private void finishShutDown(object myObject, EventArgs myEventArgs) {
			TraceMonitor.Write("finishShutDown");
			TraceMonitor.Flush();
			if (shutDownFinalWait) {
				TraceMonitor.Write("calling Application.Exit");
				TraceMonitor.Flush();
				Application.Exit();
				return;
			}
			if (state == States.DONE) {
				if ((canReaderWriter == null) || (canReaderWriter.getReaderWriterState() == BackendConnector.ReaderWriterStates.DONE)) {
					TraceMonitor.Write("shutDownFinalWait");
					TraceMonitor.Flush();
					shutDownFinalWait = true; // and come back next time
				}
			}
			TraceMonitor.Write("finishShutDown not done jet");
			TraceMonitor.Flush();
		}

		/// <summary>
		/// Bit flags kept in rotaryFlags: 1 marks that the previous poll saw a dial change, 2 and 4
		/// record which direction was reported during that streak.
		/// </summary>
		private int LAST_RUN_CHANGES = 1;
		private int LAST_RUN_MOVE_RIGHT = 2;
		private int LAST_RUN_MOVE_LEFT = 4;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// EtrayForm
			//
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = SystemColors.ActiveCaption;
			this.ClientSize = new System.Drawing.Size(640, 480);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EtrayForm";
			this.Text = "EtrayForm";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(EtrayForm_MouseDown);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(EtrayForm_KeyUp);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(EtrayForm_KeyDown);
			this.ResumeLayout(false);
		}
		#endregion

		
		/// <summary>
		/// The default background erase is skipped, so OnPaint alone paints the window.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
			// do nothing
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
            System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(Color.White);
			// Only the DisplaySize rectangle is filled white, and the brush is disposed right
			// after.
			g.FillRectangle(backgroundBrush, new Rectangle(0, 0, SettingsSingleton.getInstance().DisplaySize.Width, SettingsSingleton.getInstance().DisplaySize.Height));
			backgroundBrush.Dispose();
		}


		/// <summary>
		/// Fake jog dial keys pass KeyDown and KeyUp in pairs, so each detent reaches the
		/// controller even though repeats of a held key are filtered.
		/// </summary>
		private void EtrayForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			// only if different from last time
			if (currentlyPressed == e.KeyCode) {
				return;
			}
			currentlyPressed = e.KeyCode;
			controller.userEvent(sender, new KeyDownEventArgs(e));
		}

		private void EtrayForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			System.Windows.Forms.MessageBox.Show(e.X + ":" + e.Y);
		}

		/// <summary>
		/// Resetting to None lets the next KeyDown of the same key through.
		/// </summary>
		private void EtrayForm_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
			currentlyPressed = Keys.None;
			controller.userEvent(sender, new KeyUpEventArgs(e));
		}

		/// <summary>
		/// Zero means no DIO driver; set once in the constructor and read from the polling thread.
		/// </summary>
		private IntPtr DIOhandle;

		private Thread encoderThread;
		/// <summary>
		/// Volatile because the UI thread writes SHUTDOWN and the polling thread writes RUNNING and
		/// DONE; each side reads the other's writes.
		/// </summary>
		volatile private States state = States.UNDEFINED;

		// jogdial value holders
		private bool jogdialA = false;
		/// <summary>
		/// Last dial line levels; both start false, so lines already high at the first poll count
		/// as a change.
		/// </summary>
		private bool jogdialB = false;

		// push button values
		private bool buttonState = false;
		/// <summary>
		/// buttonState is the last level seen; buttonPressed keeps a held button from raising
		/// pressed twice.
		/// </summary>
		private bool buttonPressed = false;

		// jogdial helper flags
		private int rotaryFlags = 0;

		/// <summary>
		/// Invoke blocks the polling thread until the handler has run on the UI thread, keeping key
		/// events in poll order.
		/// </summary>
		public void OnLeft () {
			Invoke(new EventCallback(OnLeftDlgt));
		}

		public void OnLeftDlgt () {
			// Fake Left keydown/keyup
			EtrayForm_KeyDown (this, new System.Windows.Forms.KeyEventArgs (System.Windows.Forms.Keys.Left));
			EtrayForm_KeyUp (this, new System.Windows.Forms.KeyEventArgs (System.Windows.Forms.Keys.Left));
		}

		public void OnRight () {
			Invoke(new EventCallback(OnRightDlgt));
		}

		public void OnRightDlgt () {
			// Fake Right keydown/keyup
			EtrayForm_KeyDown (this, new System.Windows.Forms.KeyEventArgs (System.Windows.Forms.Keys.Right));
			EtrayForm_KeyUp (this, new System.Windows.Forms.KeyEventArgs (System.Windows.Forms.Keys.Right));
		}

		public void OnPressed () {
			Invoke(new EventCallback(OnPressedDlgt));
		}

		/// <summary>
		/// Only KeyDown is sent, so Enter stays down for the controller until the button is
		/// released.
		/// </summary>
		public void OnPressedDlgt () {
			// Fake Enter keydown
			EtrayForm_KeyDown (this, new System.Windows.Forms.KeyEventArgs (System.Windows.Forms.Keys.Enter));
		}

		public void OnReleased () {
			Invoke(new EventCallback(OnReleasedDlgt));
		}

		public void OnReleasedDlgt () {
			// Fake Enter keyup
			EtrayForm_KeyUp (this, new System.Windows.Forms.KeyEventArgs (System.Windows.Forms.Keys.Enter));
		}
		
		/// <summary>
		/// Returns false if no driver is open or the IOCTL (0x800700FC) fails; it sends no input.
		/// </summary>
		private bool reInitFromRegistry ()
				{
			if (DIOhandle == IntPtr.Zero)
				return false;
			uint result;
			uint lpBytesReturned = 0;
			uint IOCTL_SDPCPCIIO_DBG_REREGISTRY_TO_DRIVER = CTL_CODE (FILE_DEVICE_DIO, 0x3F, METHOD_BUFFERED, FILE_ANY_ACCESS);

			result = DeviceIoControlCE (DIOhandle, IOCTL_SDPCPCIIO_DBG_REREGISTRY_TO_DRIVER, null, 0, null, 1, ref lpBytesReturned, IntPtr.Zero);
			if(result == 0)
				return false;
			return true;
		}

		/// <summary>
		/// Reads one pin with IOCTL 0x800700F4; value is assigned from the output byte even when
		/// the call fails, and nonzero counts as true.
		/// </summary>
		private bool getPin (byte pin, ref bool value)
		{
			if (DIOhandle == IntPtr.Zero)
				return false;
			uint result;
			byte[] pinBuffer;
			byte[] valueBuffer;
            uint lpBytesReturned;
			uint IOCTL_SDPCPCIIO_DBG_READ_PIN = CTL_CODE (FILE_DEVICE_DIO, 0x3D, METHOD_BUFFERED, FILE_ANY_ACCESS);
			pinBuffer = new byte[1];
			valueBuffer = new byte[1];
			lpBytesReturned = 0;

			pinBuffer[0] = pin;
			result = DeviceIoControlCE (DIOhandle, IOCTL_SDPCPCIIO_DBG_READ_PIN, pinBuffer, 1, valueBuffer, 1, ref lpBytesReturned, IntPtr.Zero);

			value = (valueBuffer[0] > 0);

			if(result == 0)
				return false;
			return true;
		}

		/// <summary>
		/// The pin number goes to the driver widened to a 4-byte uint.
		/// </summary>
		private bool requestIRQ (byte pin, byte[] sysIntr)
		{
			if (DIOhandle == IntPtr.Zero)
				return false;
			uint result;
			byte[] pinBuffer;
			uint lpBytesReturned;
			uint IOCTL_SDPCPCIIO_DBG_REQUEST_INTERRUPT = CTL_CODE (FILE_DEVICE_DIO, 0x29, METHOD_BUFFERED, FILE_ANY_ACCESS);

			lpBytesReturned = 0;
			uint u = pin;

			// alternative as proposed by TechNet
			// http://technet.microsoft.com/en-us/library/bb596242.aspx
			pinBuffer = BitConverter.GetBytes(u);

			result = DeviceIoControlCE (DIOhandle, IOCTL_SDPCPCIIO_DBG_REQUEST_INTERRUPT, pinBuffer, 4, null, 0, ref lpBytesReturned, System.IntPtr.Zero);
			CEGetLastError ();

			if(result == 0)
				return false;
			return true;
		}

		private bool waitIRQ (byte pin)
		{
			if (DIOhandle == IntPtr.Zero)
				return false;
			byte[] eventBuffer;
			int timeout;
			byte[] timeoutBuffer;
			uint timeoutBufferLength;
			uint lpBytesReturned;
			uint IOCTL_SDPCPCIIO_DBG_WAIT_FOR_INTERRUPT = CTL_CODE (FILE_DEVICE_DIO, 0x2A, METHOD_BUFFERED, FILE_ANY_ACCESS);
			eventBuffer = new byte[12];
			timeout = -1;
			// The timeout -1 is sent as four bytes; the driver writes its result back into the
			// same buffer.
			timeoutBuffer = BitConverter.GetBytes(timeout);
			timeoutBufferLength = (uint)timeoutBuffer.Length;
			lpBytesReturned = 0;


			eventBuffer[8] = 0xFF;	// dwWaitMask0 
			eventBuffer[9] = 0x1F;	// dwWaitMask1
			eventBuffer[10] = 0x00; // dwWaitMask2

			eventBuffer[4]  = 0x1;  // bIntrThread

			eventBuffer[0]  = pin;  // Pin


			uint result;
			result = DeviceIoControlCE (DIOhandle, IOCTL_SDPCPCIIO_DBG_WAIT_FOR_INTERRUPT, eventBuffer, 12, timeoutBuffer, timeoutBufferLength, ref lpBytesReturned, System.IntPtr.Zero);

			// Success needs both a nonzero IOCTL result and a zero first byte returned in
			// timeoutBuffer.
			if(result > 0)
				if(timeoutBuffer[0] == 0)
					return true;
			
			return false;
		}

		/// <summary>
		/// Reports the handled interrupt for the pin through a 4-byte buffer with the pin in byte
		/// 0.
		/// </summary>
		private bool intdoneIRQ (byte pin)
		{
			if (DIOhandle == IntPtr.Zero)
				return false;
			byte[] ieBuffer;
			uint lpBytesReturned;
			uint IOCTL_SDPCPCIIO_DBG_INTERRUPT_DONE = CTL_CODE (FILE_DEVICE_DIO, 0x2B, METHOD_BUFFERED, FILE_ANY_ACCESS);
			ieBuffer = new byte[4];
			lpBytesReturned = 0;

			ieBuffer[0] = pin;
			uint result;

			result = DeviceIoControlCE (DIOhandle, IOCTL_SDPCPCIIO_DBG_INTERRUPT_DONE, ieBuffer, 4, null, 0, ref lpBytesReturned, System.IntPtr.Zero);
			if(result == 0)
				return false;
			return true;
		}

		/// <summary>
		/// Like requestIRQ, it sends the pin as a 4-byte uint, here with control code 0x800700A0.
		/// </summary>
		private bool releaseIRQ (byte pin)
		{
			if (DIOhandle == IntPtr.Zero)
				return false;
			uint result;
			byte[] pinBuffer;
			uint lpBytesReturned;
			uint IOCTL_SDPCPCIIO_DBG_RELEASE_INTERRUPT = CTL_CODE (FILE_DEVICE_DIO, 0x28, METHOD_BUFFERED, FILE_ANY_ACCESS);

			lpBytesReturned = 0;
			uint u = pin;
			pinBuffer = BitConverter.GetBytes (u);

			uint pinBufferLength = (uint)pinBuffer.Length;
			result = DeviceIoControlCE (DIOhandle, IOCTL_SDPCPCIIO_DBG_RELEASE_INTERRUPT, pinBuffer, pinBufferLength, null, 0, ref lpBytesReturned, IntPtr.Zero);
			CEGetLastError ();

			if(result == 0)
				return false;
			return true;
		}

        // maintain the shared state variable
        // if the button state switches to true -> OnPress
        // if the button state switches to false -> OnRelease
        // A and B determines Left or Right
		private void rotaryEncoder ()
		{

			// RUNNING is set here rather than in the constructor, and polling waits 2 s before its
			// first read.
			state = States.RUNNING;
			Thread.Sleep(2000); // give the application time to switch to a good display window
			while (state == States.RUNNING) {
				Thread.Sleep(5);
				readState();
			}			
			TraceMonitor.Write("Encoder Thread done");
			TraceMonitor.Flush();
			// DONE is what finishShutDown waits for before it lets the application exit.
			state = States.DONE;
		}

		private void callingLeft ()
		{
			// While consecutive polls keep changing after a right move (flags 1 and 2), a decoded
			// left is reported as right, e.g. flags 3 plus left yields right.
			if ((rotaryFlags & (LAST_RUN_CHANGES | LAST_RUN_MOVE_RIGHT)) == (LAST_RUN_CHANGES | LAST_RUN_MOVE_RIGHT))
			{
				callingRight ();
				return;
			}

			if (left != null)
				left ();

			rotaryFlags |= LAST_RUN_MOVE_LEFT;
		}

		private void callingRight ()
		{
			// The mirror rule: in a streak that began with left (flags 1 and 4), a decoded right
			// is reported as left.
			if ((rotaryFlags & (LAST_RUN_CHANGES | LAST_RUN_MOVE_LEFT)) == (LAST_RUN_CHANGES | LAST_RUN_MOVE_LEFT))
			{
				callingLeft ();
				return;
			}

			if (right != null)
				right ();

			rotaryFlags |= LAST_RUN_MOVE_RIGHT;
		}

		/// <summary>
		/// Reads the button and the two dial lines, raises pressed/released on button edges and at
		/// most one left/right per poll, then stores the levels for the next comparison.
		/// </summary>
		private unsafe void readState()
		{
			if (DIOhandle != IntPtr.Zero) { // may happen that it is not connected on that device
				byte[] encoderBuffer = new byte[1];
				byte[] buttonBuffer = new byte[1];
				uint bytesRead = 0;
				// The file pointer picks the port byte read next; offset 2 holds the button.
				CESetFilePointer (DIOhandle, 2, System.IntPtr.Zero, 0); // 2: Middle, 1 on PCcom
				
				fixed(byte *buff = buttonBuffer)
				{
					CEReadFile(DIOhandle, buff, 1, ref bytesRead, System.IntPtr.Zero);
				}
				
				CEGetLastError();

				// The button is active low: a zero byte means pressed.
				bool buttonNow = (buttonBuffer[0] == 0);
				bool currentA, currentB;
				if (PicoCom4) { //picocom4 or later
					CESetFilePointer (DIOhandle, 0, System.IntPtr.Zero, 0);

					fixed(byte *buff = encoderBuffer) {
						CEReadFile(DIOhandle, buff, 1, ref bytesRead, System.IntPtr.Zero);
					}
					CEGetLastError();
					currentA = ((encoderBuffer[0] & 0x08) == 0x08);
					currentB = ((encoderBuffer[0] & 0x02) == 0x02);
					// These single-pin reads replace the bits decoded from the port byte, so A and
					// B finally come from pins 11 and 3.
					getPin (11, ref currentA);
					getPin (3, ref currentB);
				} else {  //picocom3
					CESetFilePointer (DIOhandle, 1, System.IntPtr.Zero, 0);
					
					fixed(byte *buff = encoderBuffer) {
						CEReadFile(DIOhandle, buff, 1, ref bytesRead, System.IntPtr.Zero);
					}
					CEGetLastError();
					currentA = ((encoderBuffer[0] & 0x08) == 0x08);
					currentB = ((encoderBuffer[0] & 0x02) == 0x02);
					getPin (11, ref currentA);
					getPin (9, ref currentB);
				}
				
				// pressed fires on a change to down only if not already pressed; released fires on
				// every change to up.
				if (buttonState != buttonNow)
				{
					if (buttonNow)
					{
						if (!buttonPressed)
						{
							buttonPressed = true;
							if (pressed != null)
								pressed ();
						}
					}
					else
					{
						buttonPressed = false;
						if (released != null)
							released ();
					}
				}

				// When A changes and its new level differs from B, it is a left step: A going 0 to
				// 1 with B at 0 gives left, and with B at 1 gives right.
				if (jogdialA != currentA) {  // on the left
					if (!currentA && jogdialB || currentA && !jogdialB)
					{
						if (jogdialReverse)
							callingRight();
						else
							callingLeft();
					}
					else
					{
						if (jogdialReverse)
							callingLeft();
						else
							callingRight();
					}

					rotaryFlags |= LAST_RUN_CHANGES;
				} else if (jogdialB != currentB) {  // on the right
					// When B changes and its new level equals A, it is a left step: B going 0 to 1
					// with A at 1 gives left; if A and B change in one poll, only the A branch
					// runs.
					if (!currentB && !jogdialA || currentB && jogdialA)
					{
						if (jogdialReverse)
							callingRight ();
						else
							callingLeft ();
					}
					else
					{
						if (jogdialReverse)
							callingLeft ();
						else
							callingRight ();
					}

					rotaryFlags |= LAST_RUN_CHANGES;
				} else {  // nothing new
					// A quiet poll ends the streak, so the next change is reported in its decoded
					// direction.
					rotaryFlags = 0;
				}
				// Storing the levels after decoding makes the next poll compare against this one,
				// so a change is counted once.
				jogdialA = currentA;
				jogdialB = currentB;
				buttonState = buttonNow;
			}
		}
	}
}
