/*
 * Checks that building a BacklightCtrlSmartDevice writes the contrast to HKCU ControlPanel\Keybd
 * when it differs from the 1000 already stored there: 4095 for a PicoCom3_16k module and 0 for
 * ThermometerSpecial.
 */
using System;
using Microsoft.Win32;
using Xunit;
using etray_core;

namespace etray_smartdevice.Tests {
	public class BacklightTests {
		[Theory]
		[InlineData(Settings.PicoComType.PicoCom3_16k, 4095)]
		[InlineData(Settings.PicoComType.ThermometerSpecial, 0)]
		public void A_new_backlight_stores_the_contrast_when_it_differs(Settings.PicoComType module, int stored) {
			Settings.PicoComType before = SettingsSingleton.getInstance().PicoComModuleType;
			RegistryKey keybd = Registry.CurrentUser.CreateSubKey("ControlPanel\\Keybd");
			keybd.SetValue("Contrast", 1000);
			try {
				SettingsSingleton.getInstance().PicoComModuleType = module;
				new BacklightCtrlSmartDevice();
				Assert.Equal(stored, Registry.CurrentUser.OpenSubKey("ControlPanel\\Keybd").GetValue("Contrast"));
			} finally {
				// The module type and the registry key are put back, so later tests, which run one
				// at a time, start as before.
				SettingsSingleton.getInstance().PicoComModuleType = before;
				Registry.CurrentUser.DeleteSubKeyTree("ControlPanel");
			}
		}
	}
}
