using System;
using System.Runtime.InteropServices;

namespace etray_core {
	public class InteropServicesWrapper {
		[DllImport("coredll.dll", EntryPoint = "AddFontResource", SetLastError = true)]
		static extern int CEAddFontResource(string lpszFilename);

		/// <summary>
		/// Registers the font file with the system; lastError gets the call's error code.
		/// </summary>
		public static int AddFontResource(string path, ref uint lastError) {
			int result = CEAddFontResource(path);
			lastError = (uint)Marshal.GetLastWin32Error();
			return result;
		}
	}
}
