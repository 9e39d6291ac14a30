/*
 * Runs EtrayForm on its own thread through Unit.RunForm and checks what it traces. The tests cover
 * keys reaching the view controller, the jog dial read from the pin bytes of the file DIO1, the
 * registry and font-folder changes made at start, and the order of the shutdown. Unit.Key raises
 * key events on the window's thread, and Unit.TraceSince waits for the expected line.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using etray_core;

namespace etray_smartdevice.Tests {
	public class FormTests {
		[Fact]
		public void Keys_reach_the_view_controller_and_a_held_key_is_passed_on_once() {
			long mark = Unit.TraceMark();
			Unit.RunForm(delegate(EtrayForm form) {
				Unit.Key(form, "OnKeyDown", Keys.Left);
				// A second KeyDown of the key that is still held must not be passed on, so the
				// trace holds only one KeyDown Left.
				Unit.Key(form, "OnKeyDown", Keys.Left);
				Unit.Key(form, "OnKeyUp", Keys.Left);
			}, Unit.Nothing);
			string trace = Unit.TraceSince(mark, "KeyUp Left");
			Assert.Single(Regex.Matches(trace, "KeyDown Left"));
			Assert.Single(Regex.Matches(trace, "KeyUp Left"));
		}

		/// <summary>
		/// Sets one pin of the DIO driver in place and returns the trace once it holds traced.
		/// </summary>
		static string Dio(int offset, byte value, string traced) {
			long mark = Unit.TraceMark();
			// FileShare.ReadWrite lets the byte be written while the program has DIO1 open, and
			// FileMode.Open does not truncate, so the other pins keep their values.
			using (FileStream dio = new FileStream("DIO1", FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) {
				dio.Seek(offset, SeekOrigin.Begin);
				dio.WriteByte(value);
			}
			string trace = Unit.TraceSince(mark, traced);
			Assert.Contains(traced, trace);
			return trace;
		}

		[Fact]
		public void The_jog_dial_gives_Right_Left_and_Enter() {
			// There is one byte per pin offset, and all of them start at 0.
			byte[] pins = new byte[12];
			pins[2] = 1; // the push button is up
			File.WriteAllBytes("DIO1", pins);
			try {
				Unit.RunForm(delegate(EtrayForm form) {
					// encoder A is byte 11, B byte 9: 00, 01, 11, 10, 00 turns right
					long mark = Unit.TraceMark();
					Dio(9, 1, "KeyUp Right");
					Dio(11, 1, "KeyUp Right");
					Dio(9, 0, "KeyUp Right");
					Dio(11, 0, "KeyUp Right");
					// Each of the four transitions gives its own KeyDown Right.
					Assert.Equal(4, Regex.Matches(Unit.TraceSince(mark, "KeyUp Right"), "KeyDown Right").Count);
					// From 00, A rising alone gives 10, the last step of the right-turn sequence
					// run backwards, so it reads as Left.
					Dio(11, 1, "KeyUp Left");
					// Pulling byte 2 to 0 presses the button, and no KeyUp Enter may be traced
					// until it is released.
					Assert.DoesNotContain("KeyUp Enter", Dio(2, 0, "KeyDown Enter"));
					Dio(2, 1, "KeyUp Enter");
				}, Unit.Nothing);
			} finally {
				File.Delete("DIO1");
			}
		}

		[Fact]
		public void The_start_reads_the_module_type_and_sets_the_device_registry() {
			Settings.PicoComType before = SettingsSingleton.getInstance().PicoComModuleType;
			// An Ident name of PicoCom4 must set the module type to PCcom.
			Registry.LocalMachine.CreateSubKey("Ident").SetValue("Name", "PicoCom4");
			Registry.LocalMachine.CreateSubKey("drivers\\display\\LCD\\mode20").SetValue("contrastenable", 0);
			RegistryKey can = Registry.LocalMachine.CreateSubKey("Drivers\\BuiltIn\\CAN1");
			can.SetValue("Baudrate", 125000);
			RegistryKey desktop = Registry.LocalMachine.CreateSubKey("Explorer\\Desktop");
			desktop.SetValue("Default", "");
			// Only Default may remain among the desktop values, so the start must remove Icon1.
			desktop.SetValue("Icon1", "");
			RegistryKey folders = Registry.LocalMachine.CreateSubKey("System\\Explorer\\Shell Folders");
			// On the first start the Fonts value becomes FONTS_NA and ARIALUNI.TTF is kept.
			folders.SetValue("Fonts", @"\FFSDISK\FONTS");
			Directory.CreateDirectory(@"\FFSDISK\FONTS");
			File.WriteAllText(@"\FFSDISK\FONTS\ARIALUNI.TTF", "");
			try {
				Unit.RunForm(Unit.Nothing, Unit.Nothing);
				// the program closes the keys it opened, so they are read through new ones
				can = Registry.LocalMachine.OpenSubKey("Drivers\\BuiltIn\\CAN1");
				desktop = Registry.LocalMachine.OpenSubKey("Explorer\\Desktop");
				folders = Registry.LocalMachine.OpenSubKey("System\\Explorer\\Shell Folders");
				Assert.Equal(Settings.PicoComType.PCcom, SettingsSingleton.getInstance().PicoComModuleType);
				Assert.Equal(1, Registry.LocalMachine.OpenSubKey("drivers\\display\\LCD\\mode20").GetValue("contrastenable"));
				Assert.Equal(250000, can.GetValue("Baudrate"));
				Assert.Equal(1, can.GetValue("TxMode"));
				Assert.Equal(new string[] { "Default" }, desktop.GetValueNames());
				Assert.Equal(@"\FFSDISK\FONTS_NA", folders.GetValue("Fonts"));
				Assert.True(File.Exists(@"\FFSDISK\FONTS\ARIALUNI.TTF"));

				// On a second start the value is back at \FFSDISK\FONTS and ARIALUNI.TTF is gone.
				Unit.RunForm(Unit.Nothing, Unit.Nothing);
				Assert.Equal(@"\FFSDISK\FONTS", Registry.LocalMachine.OpenSubKey("System\\Explorer\\Shell Folders").GetValue("Fonts"));
				Assert.False(File.Exists(@"\FFSDISK\FONTS\ARIALUNI.TTF"));
			} finally {
				SettingsSingleton.getInstance().PicoComModuleType = before;
				foreach (string key in new string[] { "Ident", "drivers", "Explorer", "System" }) {
					// With false, a key that is absent is skipped instead of throwing.
					Registry.LocalMachine.DeleteSubKeyTree(key, false);
				}
				// The file is deleted first, since Directory.Delete without recursion needs an
				// empty folder.
				File.Delete(@"\FFSDISK\FONTS\ARIALUNI.TTF");
				Directory.Delete(@"\FFSDISK\FONTS");
			}
		}

		[Fact]
		public void Closing_deactivates_the_screen_and_ends_the_threads_and_the_program() {
			Unit.NewCanUnit();
			// With a fresh CanReaderWriter instance and an empty device file, the CAN reader runs
			// while the form is open, so its thread's end can be traced.
			File.WriteAllText("CID1", "");
			long mark = Unit.TraceMark();
			try {
				Unit.RunForm(Unit.Nothing, delegate(EtrayForm form) {
					// This key is sent after Close, so it must be dropped once the screen is
					// deactivated, and no KeyDown Right may be traced.
					Unit.Key(form, "OnKeyDown", Keys.Right);
				});
			} finally {
				File.Delete("CID1");
			}
			// The trace is read up to the exit call, and it must hold the close, the end of both
			// threads and the exit.
			string trace = Unit.TraceSince(mark, "calling Application.Exit");
			Assert.Contains("closeApplication", trace);
			Assert.Contains("Encoder Thread done", trace);
			Assert.Contains("CanReaderWriter Thread done", trace);
			Assert.Contains("calling Application.Exit", trace);
			Assert.DoesNotContain("KeyDown Right", trace);
		}
	}
}
