using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using etray_core;

namespace etray_smartdevice.Tests {
	/// <summary>
	/// Runs the program's parts as the unit does and reads what they trace.
	/// </summary>
	static class Unit {
		static readonly string tracePath = Settings.Folder + "trace.txt";

		public static long TraceMark() {
			return File.Exists(tracePath) ? new FileInfo(tracePath).Length : 0;
		}

		/// <summary>
		/// What was traced since mark, once it holds text or after 10 s.
		/// </summary>
		public static string TraceSince(long mark, string text) {
			string trace = "";
			for (int waited = 0; waited < 10000 && !trace.Contains(text); waited += 50) {
				Thread.Sleep(50);
				using (FileStream file = new FileStream(tracePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					file.Seek(mark, SeekOrigin.Begin);
					trace = new StreamReader(file).ReadToEnd();
				}
			}
			return trace;
		}

		/// <summary>
		/// Starts the program on its own thread, calls whileOpen once its window is shown, closes
		/// the window as a user would, calls whileClosing, and waits for the program to end.
		/// </summary>
		public static void Run(ThreadStart program, Action<EtrayForm> whileOpen, Action<EtrayForm> whileClosing) {
			Thread ui = new Thread(program);
			ui.Start();
			EtrayForm form = null;
			for (int waited = 0; waited < 10000 && form == null; waited += 50) {
				Thread.Sleep(50);
				form = Application.OpenForms.Count > 0 ? (EtrayForm)Application.OpenForms[0] : null;
			}
			Assert.NotNull(form);
			bool ended;
			try {
				whileOpen(form);
			} finally {
				form.Invoke(new MethodInvoker(form.Close));
				whileClosing(form);
				ended = ui.Join(15000);
			}
			Assert.True(ended, "the program did not end after its window was closed");
		}

		public static void RunForm(Action<EtrayForm> whileOpen, Action<EtrayForm> whileClosing) {
			Run(delegate() { Application.Run(new EtrayForm()); }, whileOpen, whileClosing);
		}

		public static void Nothing(EtrayForm form) {
		}

		/// <summary>
		/// The CAN link as on a unit that has not opened its port yet.
		/// </summary>
		public static void NewCanUnit() {
			typeof(CanReaderWriter).GetField("m_Instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		/// <summary>
		/// Raises a key event of the window on its own thread, as a key press in it does.
		/// </summary>
		public static void Key(EtrayForm form, string onEvent, Keys key) {
			MethodInfo raise = typeof(Control).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance);
			form.Invoke(new MethodInvoker(delegate() { raise.Invoke(form, new object[] { new KeyEventArgs(key) }); }));
		}
	}
}
