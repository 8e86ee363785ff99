/*
 * Plays a sound as one step of an app flow and always lets the flow continue. init reads the sound
 * choice and the file source from the property list. execute maps types 0 to 3 to built-in files
 * in the Media folder and type 5 to a chosen file in the Sounds folder; any other value plays
 * nothing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using JaltaRio;

namespace Dorsatec
{
    public class ActionSound : Dorsatec.Action
    {
		private MainForm parent;

		private int soundType;

		private String actionValue = "";
		private String staticValue = "";

		public String name;

		public AppPanel appPanel;
		public ActionScreen screen;

		private String textAction;
		private bool useActionValue;

		public ActionSound(MainForm context)
		{
			parent = context;
		}

		public void init(List<String> properties)
		{
			soundType = DorsatecUtils.asInteger("$0028", properties);

			textAction = DorsatecUtils.asString("$0143", properties);
			useActionValue = DorsatecUtils.asBoolean("$0246", properties);

			actionValue = DorsatecUtils.asString("$0143", properties);
			staticValue = DorsatecUtils.asString("$0247", properties);
		}

		public int execute()
		{
			switch (soundType)
			{
			case 0:
				Play("Media", "ok.wav");
                break;
			case 1:
				Play("Media", "done.wav");
                break;
			case 2:
				Play("Media", "error.wav");
                break;
			case 3:
				Play("Media", "warning.wav");
                break;
			case 4:
				break;
			case 5:
				String soundFile;
				// The file name comes either from the current value of the named action value,
				// which needs appPanel assigned, or from the fixed configured name.
				if (useActionValue)
				{
					soundFile = appPanel.getActionValue(actionValue);
				}
				else
				{
					soundFile = staticValue;
				}
				Play("Sounds", soundFile);
				break;
			}
			return ActionFlow.NEXT;
		}

		public String getName()
		{
			return name;
		}

		public string getValue(string name)
		{
			return "";
		}

		public void setValue(string name, string value)
		{
		}

		public ActionScreen getScreen()
		{
			return screen;
		}

		public bool isMultiSearch()
		{
			return false;
		}

		public MemoryDataset getDataset()
		{
			return null;
		}

		public void notify(int type, string parameters)
		{
		}

        public void addCallStack(JObject stackItem)
        {
        }

		/// <summary>
		/// Null or empty names are skipped. The name is appended to the folder path with no
		/// separator added, and the asynchronous flag lets execute return before playback ends.
		/// </summary>
		private void Play(String folder, String fn)
		{
			try
			{
				if (!String.IsNullOrEmpty(fn))
				{
					try
					{
						DorsatecUtils.PlaySound(parent.getFolder(folder) + fn, IntPtr.Zero, (int)(DorsatecUtils.SND.FILENAME | DorsatecUtils.SND.ASYNC));
					}
					catch (Exception e)
					{
						// A playback failure is only written to debug output, so a missing file
						// does not halt the flow.
						System.Diagnostics.Debug.WriteLine(e.Message);
					}
				}
			}
			catch (Exception e)
			{
				parent.reportError("Error in action " + this.getName(), e.Message);
			}
		}


        public string validate()
        {
            return "";
        }
    }
}
