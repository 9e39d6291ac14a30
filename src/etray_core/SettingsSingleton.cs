using System;
using System.IO;
using System.Xml.Serialization;

namespace etray_core {
	/// <summary>
	/// Holds the one Settings, read from settings.xml the first time it is asked for; the
	/// defaults when the file is missing.
	/// </summary>
	public class SettingsSingleton {
		private static readonly object m_Lock = new object();
		private static Settings m_Instance = null;

		public static Settings getInstance() {
			if (m_Instance == null) {
				lock (m_Lock) {
					if (m_Instance == null) {
						m_Instance = load();
					}
				}
			}
			return m_Instance;
		}

		private static Settings load() {
			if (!File.Exists(Settings.FileName)) {
				return new Settings();
			}
			XmlSerializer serializer = new XmlSerializer(typeof(Settings));
			using (StreamReader reader = new StreamReader(Settings.FileName)) {
				return (Settings)serializer.Deserialize(reader);
			}
		}
	}
}
