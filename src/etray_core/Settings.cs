using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace etray_core {
	/// <summary>
	/// The program's settings, stored with XmlSerializer in settings.xml beside the .exe.
	/// </summary>
	public class Settings {
		public enum Loglevel { NONE, DEBUG }

		public enum PicoComType { ThermometerSpecial, AW121114Special, Winter, PCcom, PicoCom3_16k, PicoCom2_24k }

		/// <summary>
		/// The .exe's folder, ending in a separator.
		/// </summary>
		internal static readonly string Folder = Path.GetDirectoryName(typeof(Settings).Assembly.Location) + Path.DirectorySeparatorChar;
		internal static readonly string FileName = Folder + "settings.xml";

		public string FontPath = Folder;
		public bool SimulateBackend = false;
		public Loglevel LogLevel = Loglevel.NONE;
		public bool LogCANMessages = false;
		public Size DisplaySize = new Size(640, 480);
		public bool TouchScreen = false;
		public bool NavigationEnabled = false;
		// The module whose pin layout the form uses when the Ident key names none.
		public PicoComType PicoComModuleType = PicoComType.PicoCom3_16k;
		public string InstructionsPath = "";
		public string SelectedInstructionFile = "";
		public string DefaultInstructionFile = "";

		public void store() {
			XmlSerializer serializer = new XmlSerializer(typeof(Settings));
			using (StreamWriter writer = new StreamWriter(FileName)) {
				serializer.Serialize(writer, this);
			}
		}
	}
}
