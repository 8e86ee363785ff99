/*
 * When activated, copies the current value of a configured action into the active panel's
 * serverMessage, then lets the flow continue.
 */
using System.Collections.Generic;
using JaltaRio;

namespace Dorsatec
{
    class TriggerNetMessage : Trigger
    {
        private JaltaRio.MainForm parent;
        string message;
        public string name;
        public TriggerNetMessage(JaltaRio.MainForm context)
        {
            parent = context;
        }

        public void init(List<string> properties)
        {
            // message holds the name of the action to read, not the message text.
            message = DorsatecUtils.asString("$0002", properties);
        }
        public int activate(ActionSynce sub)
        {
            // The value is read at each activation, so every firing picks up the action's latest
            // value.
            parent.activePanel.serverMessage = parent.activePanel.getActionValue(message);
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
