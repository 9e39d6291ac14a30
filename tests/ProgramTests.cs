using System;
using System.IO;
using System.Reflection;
using Xunit;
using etray_core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace etray_smartdevice.Tests {
	public class ProgramTests {
		[Fact]
		public void Start_installs_the_font_update_registers_the_font_and_stores_the_forced_settings() {
			string font = SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF";
			File.WriteAllText(font, "old");
			File.WriteAllText(font + "_UPDATE", "new");
			SettingsSingleton.getInstance().NavigationEnabled = false;
			SettingsSingleton.getInstance().LogCANMessages = false;
			long mark = Unit.TraceMark();
			MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			try {
				Unit.Run(delegate() { main.Invoke(null, null); }, delegate(EtrayForm form) {
					Assert.Equal("new", File.ReadAllText(font));
					Assert.False(File.Exists(font + "_UPDATE"));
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
		public void An_unhandled_exception_is_traced() {
			long mark = Unit.TraceMark();
			Program.catchUnhandledExceptions(this, new UnhandledExceptionEventArgs(new InvalidOperationException("lost bus"), true));
			Assert.Contains("Error: System.InvalidOperationException: lost bus", Unit.TraceSince(mark, "lost bus"));
		}
	}
}
