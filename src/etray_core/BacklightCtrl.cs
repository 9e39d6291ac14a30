using System;

namespace etray_core {
	/// <summary>
	/// The display backlight; a device-specific subclass sends the contrast to the driver.
	/// </summary>
	public abstract class BacklightCtrl {
		private static BacklightCtrl m_Instance = null;
		private bool backlightOn = false;

		public static void setInstance(BacklightCtrl instance) {
			m_Instance = instance;
		}

		/// <summary>
		/// 4095, the top of the 12-bit contrast scale, while the backlight is on; 0 while it is off.
		/// </summary>
		public int Contrast {
			get { return backlightOn ? 4095 : 0; }
		}

		public void on(bool value) {
			backlightOn = value;
			ApplyNewValue();
		}

		protected abstract void ApplyNewValue();

		public abstract void safeRegistry(bool force);
	}
}
