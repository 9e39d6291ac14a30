using System;
using System.Windows.Forms;
using etray_core;
using System.IO;

namespace etray_smartdevice {
    static class Program {

        [System.MTAThread]
		static void Main() {
			// A pending font update replaces the installed font before anything loads it. If the old
			// file cannot be deleted or the update cannot be moved in its place, the exception is
			// traced and the update is tried again at the next start.
			if (System.IO.File.Exists(SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF_UPDATE")) {
				try {
					if (System.IO.File.Exists(SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF")) {
						System.IO.File.Delete(SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF");
						if (System.IO.File.Exists(SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF")) {
							TraceMonitor.Write("Deleting HDWETRAY.TTF failed");
						} else {
							TraceMonitor.Write("Deleting HDWETRAY.TTF successfull");
						}
					}
					System.IO.File.Move(SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF_UPDATE", SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF");
				} catch (Exception ex) {
					TraceMonitor.LogException(ex);
				}
				TraceMonitor.Flush();
			}

			uint lastError = 0; // ErrorCode
			int result;
			if (System.IO.File.Exists(SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF")) {
				// The font is registered before any form is built, so controls created later can
				// use it.
				result = InteropServicesWrapper.AddFontResource(SettingsSingleton.getInstance().FontPath + "HDWETRAY.TTF", ref lastError);
				TraceMonitor.Write(string.Format("AddFontFesource ret ={0}, lastError=0x{1:X2}", result, lastError));
			}

			// SimulateBackend
			Settings settings = SettingsSingleton.getInstance();
			// These values are overwritten and stored on every start, whatever was saved before.
			settings.SimulateBackend = false;
			settings.LogLevel = Settings.Loglevel.NONE;
			settings.LogCANMessages = true;
            settings.DisplaySize = SettingsSingleton.getInstance().DisplaySize;
            settings.TouchScreen = false;
            settings.NavigationEnabled = true;
			settings.store();
			TraceMonitor.loglevelChanged();

			// mainForm with specified size -> Open application
			EtrayForm window = new EtrayForm();
			window.ClientSize = SettingsSingleton.getInstance().DisplaySize;

			AppDomain currentDomain = AppDomain.CurrentDomain;
			// The handler only logs the exception; it does not stop the process from ending.
			currentDomain.UnhandledException += new UnhandledExceptionEventHandler(catchUnhandledExceptions);

			Application.Run(window);
		}

		public static void catchUnhandledExceptions(object sender, UnhandledExceptionEventArgs ea) {
			TraceMonitor.Write("Error: " + ea.ExceptionObject.ToString() + " " + ((Exception)ea.ExceptionObject).StackTrace);
			TraceMonitor.Flush();
		}
	}
}
