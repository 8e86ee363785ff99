/*
 * Hand-drawn check box that joins an action flow without pausing it: execute returns NEXT at once,
 * and the state is read and written as the strings 1 and 0. init takes size, colours, font, group
 * number and change jump from the property list. A click toggles the state, clears every other
 * check box on the panel with the same positive group number, and can then jump to another action
 * and run the panel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Dorsatec
{
    public class ActionInputCheck : Control, Action
    {
        public string name;
        private JaltaRio.MainForm parent;
        private Boolean _isChecked = false;
        /// <summary>
        /// Zero or less means no group. Positive values link boxes so that a click unchecks the
        /// others in the same group.
        /// </summary>
        private int checkGroup = 0;
        /// <summary>
        /// Set and cleared only by notify; it blocks clicks but not setValue.
        /// </summary>
        private Boolean readOnly = false;
        public AppPanel appPanel;
        public ActionScreen screen;
        private Boolean changeGotoEnabled;
        private String changeGoto;

        public ActionInputCheck(JaltaRio.MainForm context)
        {
            parent = context;
            TabStop = false;
        }

        /// <summary>
        /// Repaints only when the state actually changes.
        /// </summary>
        public Boolean isChecked
        {
            set { if (value != _isChecked) { _isChecked = value; Invalidate(); } }
            get { return _isChecked; }
        }

        public void init(List<String> properties)
        {
            parent.positionControl(this, properties);
            Width = parent.hPx(DorsatecUtils.asInteger("$0004", properties));
            Height = parent.vPx(DorsatecUtils.asInteger("$0003", properties));
            BackColor = DorsatecUtils.asColor("$0005", properties);
            checkGroup = DorsatecUtils.asInteger("$0155", properties);

            ForeColor = DorsatecUtils.asColor("$0008", properties);
            changeGotoEnabled = DorsatecUtils.asBoolean("$0164", properties);
            changeGoto = DorsatecUtils.asString("$0165", properties);
            float f = parent.vPFont(this, DorsatecUtils.asInteger("$0006", properties));
            FontStyle fs = FontStyle.Regular;
            if (DorsatecUtils.asBoolean("$0007", properties)) fs = FontStyle.Bold;
            Font = new System.Drawing.Font("Arial", f, fs);

            if (!screen.freeEdits) return;
        }

        public int execute()
        {
            return ActionFlow.NEXT;
        }

        public string getName()
        {
            return name;
        }

        public string getValue(string name)
        {
            return isChecked ? "1" : "0";
        }
        public ActionScreen getScreen()
        {
            return screen;
        }

        /// <summary>
        /// Only the exact string 1 checks the box; anything else, including 0 or true, unchecks it.
        /// A null value throws NullReferenceException.
        /// </summary>
        public void setValue(string name, string value)
        {
            isChecked = value.Equals("1");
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
            switch (type)
            {
                case Notify.NOTIFY_TYPE_RESET:
                    isChecked = false;
                    break;
                case Notify.NOTIFY_TYPE_SHOW:
                    Visible = true;
                    break;
                case Notify.NOTIFY_TYPE_HIDE:
                    Visible = false;
                    break;
                case Notify.NOTIFY_TYPE_ENABLE:
                    readOnly = false;
                    break;
                case Notify.NOTIFY_TYPE_DISABLE:
                    readOnly = true;
                    break;
                case Notify.NOTIFY_TYPE_COLOR:
                    BackColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters));
                    break;
                case Notify.NOTIFY_TYPE_TEXTCOLOR:
                    ForeColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters));
                    break;
            }
        }

        /// <summary>
        /// Reuses getValue, so the item gets 1 or 0 under the key value.
        /// </summary>
        public void addCallStack(Newtonsoft.Json.Linq.JObject stackItem)
        {
            stackItem.Add("value", getValue(""));
        }

        public string validate()
        {
            return "";
        }

        /// <summary>
        /// Group members are matched by name, so an action sharing this box's name is skipped. The
        /// others are cleared whether this box ended up checked or unchecked.
        /// </summary>
        public void check_Click(Object sender, EventArgs e)
        {
            if (!readOnly)
            {
                isChecked = !isChecked;
                if (checkGroup > 0)
                {
                    for (int i = 0; i < appPanel.actions.Count; i++)
                    {
                        if (!appPanel.actions[i].getName().Equals(getName()))
                            if (appPanel.actions[i] is ActionInputCheck)
                                if (((ActionInputCheck)appPanel.actions[i]).checkGroup == checkGroup)
                                    ((ActionInputCheck)appPanel.actions[i]).setValue("", "0");
                    }
                }
                if (changeGotoEnabled)
                {
                    appPanel.goToAction(changeGoto);
                    appPanel.run();
                }
            }
        }

        /// <summary>
        /// Draws a white check mark three pixels wide from (W/3, H/2) to (W/2, 2H/3) and on to
        /// (2W/3, H/3), using integer division. A 30 by 31 box gives the points (10,15), (15,20)
        /// and (20,10).
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics gfx = e.Graphics;

            if (isChecked)
            {
                Pen myPen = new Pen(Color.White, 3);
                gfx.DrawLine(myPen, Width / 3, Height / 2, Width / 2, Height / 3 * 2);
                gfx.DrawLine(myPen, Width / 2, Height / 3 * 2, Width / 3 * 2, Height / 3);
                myPen.Dispose();
            }
        }

    }
}
