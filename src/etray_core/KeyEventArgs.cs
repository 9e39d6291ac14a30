/*
 * Two key event types that copy a key event's KeyData, so ViewController.userEvent can tell a
 * press from a release by type.
 */
using System.Windows.Forms;

namespace etray_core {
	public class KeyDownEventArgs : KeyEventArgs {
		public KeyDownEventArgs(KeyEventArgs e) : base(e.KeyData) {
		}
	}

	public class KeyUpEventArgs : KeyEventArgs {
		public KeyUpEventArgs(KeyEventArgs e) : base(e.KeyData) {
		}
	}
}
