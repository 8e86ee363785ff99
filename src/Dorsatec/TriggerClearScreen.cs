/*
 * Sends notification type 1 for the active screen to the main form's active panel each time it
 * fires, then lets the flow continue. The only setting is whether that notification carries the
 * scope argument "all" or an empty one.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using JaltaRio;

namespace Dorsatec
{
    public class TriggerClearScreen : Trigger
    {
        private JaltaRio.MainForm parent;
        bool alsoSearch;
        public string name;
        public TriggerClearScreen(JaltaRio.MainForm context)
        {
            parent = context;
        }

        public void init(List<string> properties)
        {
            alsoSearch = DorsatecUtils.asBoolean("$0190", properties);
        }

        public int activate(ActionSynce sub)
        {
            if (alsoSearch)
            {
                // activePanel is looked up at activation time rather than stored, so the trigger
                // acts on whichever panel is active when it fires.
                parent.activePanel.notify(Notify.NOTIFY_TYPE_RESET, "all", parent.activePanel.activeScreen);
            }
            else
            {
                parent.activePanel.notify(Notify.NOTIFY_TYPE_RESET, "", parent.activePanel.activeScreen);
            }
            return ActionFlow.CONTINUE;
        }

        public void deactivate()
        {
        }

        public string getName()
        {
            return name;
        }

        public void notify(int type)
        {
        }
    }
}
