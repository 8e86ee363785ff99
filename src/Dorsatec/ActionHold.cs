/*
 * Ends a run of actions. execute hides the working dialog, then shows, raises and focuses the
 * panel's active screen, and returns STOP so the flow pauses there. The other Action members give
 * fixed empty answers and store nothing.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    public class ActionHold: Action
    {
        private JaltaRio.MainForm parent;
        public string name;
        public AppPanel appPanel;
        public ActionScreen screen;

        public ActionHold(JaltaRio.MainForm context)
        {
            parent = context;
        }

        /// <summary>
        /// appPanel and its activeScreen must be assigned before this runs, or these calls throw
        /// NullReferenceException.
        /// </summary>
        public int execute()
        {
            appPanel.parent.hideWorkingDialog();
            appPanel.activeScreen.Visible = true;
            appPanel.activeScreen.BringToFront();
            appPanel.activeScreen.Focus();
            return ActionFlow.STOP;
        }

        public string getName()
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

        public String validate() {
            return "";
        }
    }
}
