/*
 * Captures the current time when its step runs and returns it formatted, either with the system
 * short date/time patterns or with a custom pattern whose letters are converted to .NET format
 * letters. init must run before getValue, and execute sets the value that getValue reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

using Dorsatec;
using JaltaRio;


namespace Dorsatec {
	public class ActionTime : Action {
		private MainForm parent;

		public string name;
		public AppPanel appPanel;
		public ActionScreen screen;
		private string format;
		private DateTime value;

		public ActionTime(MainForm context) {
			parent = context;
		}

		public void init(List<string> properties) {
			format = DorsatecUtils.asString("$0001", properties);
            // The three System formats are left untouched, because the replacements below would
            // change their letters and they would then no longer match in getValue.
            if (format.Equals("SystemDate") || format.Equals("SystemTime") || format.Equals("SystemDateTime")) {
            }
            else if (format.IndexOf("Y") > -1) {
                format = format.Replace("Y", "y");
                format = format.Replace("D", "d");
                format = format.Replace("N", "m");
                format = format.Replace("S", "s");
            }
            else {
                format = format.Replace("N", "m");
                format = format.Replace("M", "m");
                format = format.Replace("S", "s");
            }
		}

		public int execute() {
			value = DateTime.Now;
			return ActionFlow.NEXT;
		}

		public string getName() {
			return name;
		}

        /// <summary>
        /// The name argument is ignored; before execute has run, this formats the default DateTime.
        /// </summary>
        public string getValue(string name) {
            if (format.Equals("SystemDate"))
            {
                return value.ToShortDateString();
            }
            else if (format.Equals("SystemTime"))
            {
                return value.ToShortTimeString();
            }
            else if (format.Equals("SystemDateTime"))
            {
                return value.ToString();
            }
            else {
                return value.ToString(format, CultureInfo.InvariantCulture);
            }
		}

		public void setValue(string name, string value) {
		}

		public ActionScreen getScreen() {
			return screen;
		}
	
		public bool isMultiSearch() {
			return false;
		}

		public MemoryDataset getDataset() {
			return null;
		}

		public void notify(int type, string parameters) {
		}

		public void addCallStack(Newtonsoft.Json.Linq.JObject stackItem) {
		}

        public string validate() {
            return "";
        }
	}
}
