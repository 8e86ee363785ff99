/*
 * Captures a signature into an image file as one step of an app flow. init reads the file name
 * source, the extension, the target value name and the mode flags. execute builds the file name,
 * shows a signature form for it, and records the name in an action value when the user confirms.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using JaltaRio;

namespace Dorsatec
{
	class ActionImage : Dorsatec.Action
	{
		private MainForm parent;

		public String name;

		public AppPanel appPanel;
		public ActionScreen screen;

		private String actionValue = "";
		private String staticValue = "";

		private bool useActionValue;

		private String extension;

		private bool signature;
		private bool photo;
		private bool selectFile;

		public String fileName;
		public String fileNameTo;

		public int width;

		public ActionImage(MainForm context)
		{
			parent = context;
		}

		public void init(List<String> properties)
		{
			useActionValue = DorsatecUtils.asBoolean("$0303", properties);
			actionValue = DorsatecUtils.asString("$0305", properties);
			staticValue = DorsatecUtils.asString("$0304", properties);
			extension = DorsatecUtils.asString("$0306", properties);
			fileNameTo = DorsatecUtils.asString("$0308", properties);

			signature = DorsatecUtils.asBoolean("$0301", properties);
			photo = DorsatecUtils.asBoolean("$0300", properties);
			selectFile = DorsatecUtils.asBoolean("$0311", properties);
			
			width = DorsatecUtils.asInteger("$0231", properties);
		}


		public int execute()
		{
            appPanel.parent.hideWorkingDialog();
			if (useActionValue)
			{
				fileName = appPanel.getActionValue(actionValue);
			}
			else
			{
				fileName = staticValue;
			}
			// The extension is always appended with a dot, so "order17" and "png" give
			// "order17.png", and an empty extension leaves a trailing dot.
			fileName = fileName + "." + extension;
			// When photo or selectFile is set, no form is shown, even if signature is also set.
			if (photo || selectFile)
			{
			}
			else if (signature)
			{
				SignatureForm f = new SignatureForm();
				f.fileName = parent.getFolder("Capture") + fileName;
				// On OK only the bare file name, not the Capture folder path, is stored. On cancel
				// nothing is stored and the flow still moves on.
				if (f.ShowDialog() == DialogResult.OK) 
				{
					appPanel.setActionValue(fileNameTo, fileName);
				}
				f.Dispose();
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

		public ActionScreen getScreen()
		{
			return screen;
		}

		public void setValue(string name, string value)
		{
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


        public string validate()
        {
            return "";
        }
    }
}
