/*
 * Jumps the owning panel's action flow to another action, whose name is either stored as is or,
 * when a flag is set, read at run time as the current value of the named action. init must run
 * before execute, and appPanel must be assigned first, since execute dereferences it. With loop
 * on, execute first resolves the same target and, if it is an ActionSearch, sets its loopNext
 * flag, then makes the jump and returns CONTINUE.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    public class ActionGoTo : Action
    {
        public string name;
        public AppPanel appPanel;
        public ActionScreen screen;

        private JaltaRio.MainForm parent;

        private string gotoAction;
        private bool goToActionValue;
        private bool loop;

        public ActionGoTo(JaltaRio.MainForm context)
        {
        this.parent = context;
        }

        public void init(List<string> properties)
            {
            // The target is taken by position, not by key, so a property list with fewer than
            // three entries throws here.
            this.gotoAction = properties[2];
            this.goToActionValue = DorsatecUtils.asBoolean("$0162", properties);
            this.loop = DorsatecUtils.asBoolean("$0214", properties);
            }
    
        public int execute()
            {
            if (loop)
            {
                Action action = null;
                // This resolution of the target repeats the one used for the jump below; change
                // both together so the flagged action and the jump target stay the same.
                if (goToActionValue)
                {
                    action = appPanel.findAction(appPanel.getActionValue(gotoAction));
                }
                else
                {
                    action = appPanel.findAction(gotoAction);
                }

                // Only an ActionSearch target is flagged; an unknown name or any other action type
                // is passed over without error.
                if (action != null && action is ActionSearch)
                {
                    ((ActionSearch)action).loopNext = true;
                }
            }
            if (goToActionValue)
            {
                appPanel.goToAction(appPanel.getActionValue(gotoAction));
            }
            else
            {
                appPanel.goToAction(gotoAction);
            }
            // CONTINUE is also what ActionSave returns after its own goToAction call, while
            // ordinary completion elsewhere returns NEXT.
            return ActionFlow.CONTINUE;
            }

        public string getName()
            {
            return this.name;
            }
   
        public string getValue(String name)
            {
            return "";
            }
    
        public void setValue(String name, String value)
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
    
        public void notify(int type, String parameters)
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
