using System;
using System.IO;

namespace etray_core {
	/// <summary>
	/// Writes time-stamped lines to trace.txt beside the .exe. Each line reaches the file at once;
	/// Flush puts what was written on disk. Safe from several threads.
	/// </summary>
	public static class TraceMonitor {
		private static readonly object m_Lock = new object();
		private static FileStream file = null;
		private static StreamWriter writer = null;
		private static Settings.Loglevel level = SettingsSingleton.getInstance().LogLevel;

		public static void Write(string text) {
			lock (m_Lock) {
				if (writer == null) {
					file = new FileStream(Settings.Folder + "trace.txt", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
					writer = new StreamWriter(file);
					writer.AutoFlush = true;
				}
				writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text);
			}
		}

		public static void Debug(string text) {
			if (level == Settings.Loglevel.DEBUG) {
				Write(text);
			}
		}

		public static void loglevelChanged() {
			level = SettingsSingleton.getInstance().LogLevel;
		}

		public static void LogException(Exception e) {
			Write("Exception: " + e.ToString());
		}

		public static void Flush() {
			lock (m_Lock) {
				if (file != null) {
					file.Flush(true);
				}
			}
		}
	}
}
