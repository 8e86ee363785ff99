/*
 * Draws a configurable, optionally transparent button and, on a click, can validate every action
 * on its own screen, write a fixed value into another action, and then move the panel to a target
 * and run it. init reads all settings from the property list through DorsatecUtils and the parent
 * form's scaling helpers, so it must run before the control is painted or clicked, and appPanel
 * must be assigned before any click. The button sits in the panel's action list as an Action, but
 * execute, getValue and validate do no work of their own. OnPaint draws an image from the Images
 * folder first and then the text in the configured alignment.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;

namespace Dorsatec
{
    public class ActionButton : Control, Action
    {
        /// <summary>
        /// Form that supplies positioning, pixel and font scaling, the image folder path and the
        /// warning dialog.
        /// </summary>
        private JaltaRio.MainForm parent;
        public string name;
        public AppPanel appPanel;
        /// <summary>
        /// Compared by reference in button_Click to decide which actions belong to the same screen.
        /// </summary>
        public ActionScreen screen;

        /// <summary>
        /// When goToActionValue is set, gotoAction is the name of an action whose current value
        /// gives the target; otherwise it is the target itself.
        /// </summary>
        string gotoAction, backgroundImage, value, sendTo;
        bool transparent = false, goToActionValue, doValidate,
             useBackgroundImageAction = false;
        private string backgroundImageAction = "";
        private ContentAlignment textAlign;

        public virtual ContentAlignment TextAlign
        {
            get { return textAlign; }
            set { textAlign = value; }
        }

        public ActionButton(JaltaRio.MainForm context)
        {
            parent = context;
        }

        public void init(List<string> properties)
        {
            parent.positionControl(this, properties);

            // Sizes go through the form's hPx and vPx, so configured numbers are not used as raw
            // pixels.
            Width = parent.hPx(DorsatecUtils.asInteger("$0004", properties));
            Height = parent.vPx(DorsatecUtils.asInteger("$0003", properties));
            ForeColor = DorsatecUtils.asColor("$0008", properties);
            BackColor = DorsatecUtils.asColor("$0005", properties);
            transparent = DorsatecUtils.asBoolean("$0127", properties);
            // The font size is the form's vPFont result multiplied by the global
            // DorsatecUtils.fontResize factor.
            float size = parent.vPFont(this, DorsatecUtils.asInteger("$0006", properties)) * DorsatecUtils.fontResize;
            // A style of 0 is regular, so the only style option is bold.
            FontStyle style = FontStyle.Regular;
            if (DorsatecUtils.asBoolean("$0007", properties))
                style = FontStyle.Bold;
            Font = new Font("Arial", size, style);
            // Code 1 gives right and 2 gives center; any other value, including a missing one,
            // falls back to left. The Top* values only act as tags, because OnPaint centres the
            // text vertically itself.
            switch (DorsatecUtils.asInteger("$0080", properties))
            {
                case 1: TextAlign = ContentAlignment.TopRight; break;
                case 2: TextAlign = ContentAlignment.TopCenter; break;
                default: TextAlign = ContentAlignment.TopLeft; break;
            }
            gotoAction = DorsatecUtils.asString("$0019", properties);
            goToActionValue = DorsatecUtils.asBoolean("$0161", properties);
            doValidate = DorsatecUtils.asBoolean("$0140", properties);
            value = DorsatecUtils.asString("$0270", properties);
            sendTo = DorsatecUtils.asString("$0271", properties);
            backgroundImage = DorsatecUtils.asString("$0128", properties);
            useBackgroundImageAction = DorsatecUtils.asBoolean("$0226", properties);
            backgroundImageAction = DorsatecUtils.asString("$0227", properties);
            Text = DorsatecUtils.asString("$0018", properties);
        }

        /// <summary>
        /// Produces no side effect and always lets the flow go on to the next step.
        /// </summary>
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
            return "";
        }

        /// <summary>
        /// The name argument is ignored, so any setValue call replaces the caption.
        /// </summary>
        public void setValue(string name, string value)
        {
            Text = value;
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

        /// <summary>
        /// Types 4 and 5 show and hide the button, 6 and 7 enable and disable it, and other types
        /// are ignored. For 9 and 10, parameters must be an integer string, or Convert.ToInt32
        /// throws.
        /// </summary>
        public void notify(int type, string parameters)
        {
            switch (type)
            {
                case Notify.NOTIFY_TYPE_SHOW: Visible = true; break;
                case Notify.NOTIFY_TYPE_HIDE: Visible = false; break;
                case Notify.NOTIFY_TYPE_ENABLE: Enabled = true; break;
                case Notify.NOTIFY_TYPE_DISABLE: Enabled = false; break;
                case Notify.NOTIFY_TYPE_COLOR: BackColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters)); break;
                case Notify.NOTIFY_TYPE_TEXTCOLOR: ForeColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters)); break;
            }
        }

        public void addCallStack(JObject stackItem)
        {
        }

        public void button_Click(object sender, EventArgs e)
        {
            if (doValidate)
            {
                // Only actions whose screen is the same object as this button's screen are
                // checked. The first non-empty error shows a warning and returns, so no value is
                // written and no navigation happens.
                for (int i = 0; i < appPanel.actions.Count; i++)
                {
                    if (appPanel.actions[i].getScreen() == getScreen())
                    {
                        string err = appPanel.actions[i].validate();
                        if (!err.Equals(""))
                        {
                            parent.warning("Validation errors\n" + err, "");
                            return;
                        }
                    }
                }
            }


            // The fixed value is written before navigation, so the target step can already read it
            // from the action named by sendTo.
            if (!value.Equals(""))
            {
                appPanel.setActionValue(sendTo, value);
            }

            if (goToActionValue)
            {
                // For example, if gotoAction names an action holding the text of another step's
                // name, that step becomes the target.
                appPanel.goToAction(appPanel.getActionValue(gotoAction));
            }
            else
            {
                appPanel.goToAction(gotoAction);
            }
            // Only run makes the navigation selected by goToAction take effect.
            appPanel.run();
        }

        public string validate()
        {
            return "";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            string file = "";
            // An image name taken from an action value wins over the static backgroundImage
            // setting.
            if (useBackgroundImageAction)
            {
                file = appPanel.getActionValue(backgroundImageAction);
            }
            else if (!backgroundImage.Equals(""))
            {
                file = backgroundImage;
            }

            if (!file.Equals(""))
            {
                // The name is appended directly to the folder path. A missing file is skipped
                // without error, and only the text is drawn.
                file = parent.getFolder("Images") + file;
                if (File.Exists(file))
                {
                    // The bitmap is loaded on every paint, stretched over the whole control and
                    // disposed right after drawing.
                    Bitmap bmp = new Bitmap(file);
                    graphics.DrawImage(bmp, new Rectangle(0, 0, Width, Height),
                        new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                    bmp.Dispose();
                }
            }

            Rectangle r = ClientRectangle;
            StringFormat format = new StringFormat();
            SolidBrush brush = new SolidBrush(ForeColor);
            if (TextAlign == ContentAlignment.TopLeft)
            {
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Center;
                graphics.DrawString(Text, Font, brush, r, format);
            }
            else if (TextAlign == ContentAlignment.TopCenter)
            {
                // When the text fits, a centred rectangle is computed by hand. For example, Width
                // 100 and a text width of 40 give left = 50 - 20 = 30.
                SizeF size = graphics.MeasureString(Text, Font);
                if (size.Width < Width)
                {
                    int left = (Width / 2) - ((int)size.Width / 2);
                    int top = (Height / 2) - ((int)size.Height / 2);
                    Rectangle rr = new Rectangle(ClientRectangle.Left + left, ClientRectangle.Top + top, (int)size.Width, (int)size.Height);
                    graphics.DrawString(Text, Font, brush, rr, format);
                }
                else
                {
                    // Text wider than the control is centred horizontally in the full rectangle.
                    // LineAlignment keeps its default here, so the text starts at the top.
                    format.Alignment = StringAlignment.Center;
                    graphics.DrawString(Text, Font, brush, r, format);
                }
            }
            else if (TextAlign == ContentAlignment.TopRight)
            {
                format.Alignment = StringAlignment.Far;
                format.LineAlignment = StringAlignment.Center;
                graphics.DrawString(Text, Font, brush, r, format);
            }
            brush.Dispose();
            format.Dispose();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Transparency works only when the parent implements IControlBackground and reports
            // that it painted; otherwise the normal background is drawn.
            if (transparent)
            {
                IControlBackground ibg = Parent as IControlBackground;
                if (ibg != null)
                {
                    if (!ibg.PaintTransparentBackground(e, Location))
                    {
                        base.OnPaintBackground(e);
                    }
                }
                else
                {
                    base.OnPaintBackground(e);
                }
            }
            else
            {
                base.OnPaintBackground(e);
            }
        }
    }
}
