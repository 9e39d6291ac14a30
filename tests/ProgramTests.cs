/*
 * Runs the program's Main on its own thread and checks the start. If HDWETRAY.TTF_UPDATE is
 * present it replaces the font, which is then registered, unless the font cannot be removed, in
 * which case the update waits. Settings are stored with navigation and CAN logging on, and
 * unhandled exceptions are traced. The tests share the trace file, the settings singleton, the
 * registry and the device files, so parallel runs are turned off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using etray_core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace etray_smartdevice.Tests {
	public class ProgramTests {
		/// <summary>
		/// Main is non-public and static, so it is found through reflection and invoked with no
		/// arguments.
		/// </summary>
		static readonly MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

		[Fact]
		public void Start_installs_the_font_update_registers_the_font_and_stores_the_forced_settings() {
			string font = SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF";
			File.WriteAllText(font, "old");
			File.WriteAllText(font + "_UPDATE", "new");
			// Both flags start false, so finding them true in the stored file shows the start set
			// them.
			SettingsSingleton.getInstance().NavigationEnabled = false;
			SettingsSingleton.getInstance().LogCANMessages = false;
			long mark = Unit.TraceMark();
			try {
				Unit.Run(delegate() { main.Invoke(null, null); }, delegate(EtrayForm form) {
					Assert.Equal("new", File.ReadAllText(font));
					Assert.False(File.Exists(font + "_UPDATE"));
					// The font registration is traced with a return value of 1.
					Assert.Contains("AddFontFesource ret =1,", Unit.TraceSince(mark, "AddFontFesource"));
					string stored = File.ReadAllText(Settings.FileName);
					Assert.Contains("<NavigationEnabled>true</NavigationEnabled>", stored);
					Assert.Contains("<LogCANMessages>true</LogCANMessages>", stored);
				}, Unit.Nothing);
			} finally {
				File.Delete(font);
			}
		}

		[Fact]
		public void A_font_that_cannot_be_removed_stays_and_its_update_waits_while_the_program_starts() {
			string font = SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF";
			File.WriteAllText(font, "old");
			File.WriteAllText(font + "_UPDATE", "new");
			// The immutable flag stops the font from being replaced, so the old content and the
			// update file must both remain.
			Chattr("+i", font);
			long mark = Unit.TraceMark();
			try {
				Unit.Run(delegate() { main.Invoke(null, null); }, delegate(EtrayForm form) {
					// The failure is traced as an exception before the font registration.
					Assert.Contains("Exception: ", Unit.TraceSince(mark, "AddFontFesource"));
					Assert.Equal("old", File.ReadAllText(font));
					Assert.True(File.Exists(font + "_UPDATE"));
				}, Unit.Nothing);
			} finally {
				// The flag must be cleared before the file can be deleted.
				Chattr("-i", font);
				File.Delete(font);
				File.Delete(font + "_UPDATE");
			}
		}

		/// <summary>
		/// Sets or clears the immutable flag, which keeps even root from removing the file.
		/// </summary>
		static void Chattr(string flag, string path) {
			ProcessStartInfo start = new ProcessStartInfo("chattr", flag + " \"" + path + "\"");
			start.UseShellExecute = false;
			Process chattr = Process.Start(start);
			chattr.WaitForExit();
			Assert.Equal(0, chattr.ExitCode);
		}

		[Fact]
		public void An_unhandled_exception_is_traced() {
			long mark = Unit.TraceMark();
			// The handler is called directly with a made-up exception and must trace it with an
			// Error: prefix.
			Program.catchUnhandledExceptions(this, new UnhandledExceptionEventArgs(new InvalidOperationException("lost bus"), true));
			Assert.Contains("Error: System.InvalidOperationException: lost bus", Unit.TraceSince(mark, "lost bus"));
		}
	}
}
