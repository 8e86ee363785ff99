/*
 * Runs a step that switches named triggers on and off. init parses the trigger list once from a
 * semicolon-separated property. execute then looks up each name on appPanel, deactivates every
 * flagged trigger before activating any, and turns the outcome into a flow code. appPanel must be
 * set before execute runs. The other Action members return empty values or do nothing.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using JaltaRio;
using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    public class ActionSynce : Action
    {

        MainForm parent;

        public string name;
        public AppPanel appPanel;

        public ActionScreen screen;

        /// <summary>
        /// Built by init and read by execute in list order. Entries whose name appPanel cannot find
        /// are skipped.
        /// </summary>
        private List<TriggerProps> triggersProps = new System.Collections.Generic.List<TriggerProps>();

        private class TriggerProps
        {
            public string name;
            public bool activate;
            public bool deactivate;
        }

        public ActionSynce(MainForm context)
        {
            parent = context;
        }
        public void init(List<string> properties)
        {
            // Entries come in groups of four: name, activate flag, deactivate flag, then a fourth
            // entry that is not read. Integer division drops a trailing partial group, so 9
            // entries give 2 triggers. A flag counts as set only when it is exactly "1".
            List<string> props = DorsatecUtils.getList(DorsatecUtils.asString("$0001", properties), ';');

            for (int i = 0; i < props.Count / 4; i++)
            {
                TriggerProps tp = new TriggerProps();
                tp.name = props[i * 4];
                tp.activate = props[(i * 4) + 1].Equals("1");
                tp.deactivate = props[(i * 4) + 2].Equals("1");
                triggersProps.Add(tp);
            }
        }

        public int execute()
        {
            int res = ActionFlow.NEXT;
            // Recorded so that execute can tell afterwards whether an activated trigger changed
            // the active action.
            int index = appPanel.activeActionIndex;

            for (int i = 0; i < triggersProps.Count; i++)
            {
                Trigger trigg = appPanel.findTrigger(triggersProps[i].name);
                if (trigg != null)
                {
                    if (triggersProps[i].deactivate)
                        trigg.deactivate();
                }
            }
            // Runs after every deactivation, so a trigger flagged for both ends up freshly
            // activated. A single STOP makes the whole result STOP, but the loop still activates
            // the remaining triggers.
            for (int i = 0; i < triggersProps.Count; i++)
            {
                Trigger trigg = appPanel.findTrigger(triggersProps[i].name);
                if (trigg != null)
                {
                    if (triggersProps[i].activate)
                        if (trigg.activate(this) == ActionFlow.STOP)
                            res = ActionFlow.STOP;
                }
            }

            // A trigger that went to another action (a failed sync's error action) goes on from there.
            return res == ActionFlow.NEXT && appPanel.activeActionIndex != index ? ActionFlow.CONTINUE : res;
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

        public string validate()
        {
            return "";
        }



    }
}
