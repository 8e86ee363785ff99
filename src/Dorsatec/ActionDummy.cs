/*
 * Defines an action that does nothing: execute always returns NEXT, so the flow simply moves on.
 * The value and dataset methods return empty or null, and the notify and call-stack hooks ignore
 * their input.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using JaltaRio;

namespace Dorsatec
{
	public class ActionDummy : Dorsatec.Action
	{
		private MainForm parent;
		public String name;
		public AppPanel appPanel;
		public ActionScreen screen;

		public ActionDummy(MainForm context)
		{
			parent = context;
		}

		public int execute()
		{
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


        public string validate()
        {
            return "";
        }
    }
}
