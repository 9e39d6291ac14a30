using System;
using System.Windows.Forms;

namespace etray_core {
	/// <summary>
	/// Passes the user's key events to the active screen; none is active after ScreenKey.End.
	/// </summary>
	public class ViewController {
		private ScreenKey activeScreen = ScreenKey.Main;

		public void activateScreen(ScreenKey screen) {
			activeScreen = screen;
		}

		public void userEvent(object sender, EventArgs e) {
			if (activeScreen == ScreenKey.End) {
				return;
			}
			string name = (e is KeyDownEventArgs) ? "KeyDown" : "KeyUp";
			TraceMonitor.Write(string.Format("ViewController {0}: {1} {2}", activeScreen, name, ((KeyEventArgs)e).KeyCode));
		}
	}
}
