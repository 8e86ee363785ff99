/*
 * A trigger that, when activated, asks the main form to check for a newer version and returns
 * STOP; it holds only the form and its name, and init, deactivate and notify do nothing.
 */
using System.Collections.Generic;
using Dorsatec;


namespace JaltaRio
{
    internal class TriggerCheckVersion : Trigger
    {
        private MainForm parent;
        public string name;

        public TriggerCheckVersion(MainForm context)
        {
            this.parent = context;
        }

        public void init(List<string> properties)
        {
        }

        public int activate(ActionSynce sub)
        {
            parent.checkForNewVersion();
            return ActionFlow.STOP;
        }

        public void deactivate()
        {
        }

        public string getName()
        {
            return this.name;
        }

        public void notify(int type)
        {
        }
    }
}
