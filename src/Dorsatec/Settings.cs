/*
 * Holds the device's server address, activation key, app identity, expiry and font preference, and
 * persists them as XML at fileName. Set fileName first, then call Load to replace the defaults
 * with saved values, and call Save after changes. Both report errors in a message box rather than
 * throwing, and Save writes through a fresh copy that carries no fileName.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Dorsatec {

    [Serializable]
	public class Settings {
        public string fileName;
        private string server = "http://server1.appserver.example";
        private string key = "Demo";
        private string app = "";
        private string appID = "";
        private string deviceName = "";
        private string expiry = "";
		private bool decreaseFonts = false;

        public string Server {
            get {
                return this.server;
            }
            set {
                this.server = value;
            }
        }

        /// <summary>
        /// A plain http address without a port gets /Apps/AppServer.dll appended, and the scheme
        /// check ignores case. Addresses with a port, or with any other scheme, are returned as
        /// stored.
        /// </summary>
        public string getServer() {
            string serverAux = this.server;

            if(serverAux.ToLower().StartsWith("http://")) {
                if(!DorsatecUtils.hasPort(serverAux)) {
                    serverAux += "/Apps/AppServer.dll";
                }
            }

            return serverAux;
        }
		
		public string ActivationKey
		{
			get
			{
				return this.key;
			}
			set
			{
                this.key = value;
			}
		}
		
		public string App {
			get {
				return this.app;
			}
			set {
				this.app = value;
			}
		}

		public string AppID {
			get {
				return this.appID;
			}
			set {
				this.appID = value;
			}
		}
		
		public string DeviceName {
			get {
				return this.deviceName;
			}
			set {
				this.deviceName = value;
			}
		}
        
		public string Expiry {
			get {
				return this.expiry;
			}
			set {
				this.expiry = value;
			}
		}

		public bool DecreaseFonts {
			get {
				return this.decreaseFonts;
			}
			set {
				this.decreaseFonts = value;
			}
		}


        public void Save()
        {
            try
            {
                Settings s = new Settings();
                s.server = this.server;
                s.ActivationKey = this.ActivationKey;
                s.App = this.App;
                s.AppID = this.AppID;
                s.DeviceName = this.DeviceName;
                s.Expiry = this.Expiry;
                s.DecreaseFonts = this.DecreaseFonts;

                XmlSerializer mySerializer = new XmlSerializer(typeof(Settings));
                // StreamWriter replaces any existing file content.
                TextWriter writer = new StreamWriter(this.fileName);
                mySerializer.Serialize(writer, s);
                writer.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        public void Load()
        {
            try
            {
                // When the file is missing, the constructor defaults stay in place; elements
                // missing from the file also keep the defaults the deserialized copy was built
                // with.
                if (File.Exists(this.fileName))
                {
                    XmlSerializer mySerializer = new XmlSerializer(typeof(Settings));
                    FileStream myFileStream = new FileStream(this.fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    Settings s = (Settings)mySerializer.Deserialize(myFileStream);
                    myFileStream.Close();
                    this.server = s.server; 
                    this.ActivationKey = s.ActivationKey;
                    this.App = s.App;
                    this.AppID = s.AppID;
                    this.DeviceName = s.DeviceName;
                    this.Expiry = s.Expiry;
                    this.DecreaseFonts = s.DecreaseFonts;
                }
            }
            catch (Exception e)
            {
                // After a failed read the current values are left as they were, because they are
                // assigned only once deserialization succeeds.
                MessageBox.Show(e.Message);
            }
        }
	}
}
