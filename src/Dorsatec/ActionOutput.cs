/*
 * A WinForms control that shows one value in a mode fixed by init: plain text, a loaded image, a
 * battery gauge, a signal bar graph, or, in system mode, a path handed to the operating system's
 * viewer with nothing drawn. init positions, sizes, colors and fonts the control from the property
 * list and picks the mode. execute pulls the current content through appPanel.getActionValue,
 * while setValue pushes content in directly. OnPaint draws from the backBmp, Text and percent
 * fields those two methods update, and OnPaintBackground lets a transparent control ask its parent
 * to paint what lies behind it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    public class ActionOutput : Control, Action
    {
        /// <summary>
        /// Display modes stored in showWhat; init checks the image, system, battery and wifi flags
        /// in that order, so the first true flag wins and normal is the fallback.
        /// </summary>
        public const int SHOW_NORMAL = 0;
        public const int SHOW_IMAGE = 1;
        public const int SHOW_SYSTEM = 3;
        public const int SHOW_BATTERY = 7;
        public const int SHOW_WIFI = 8;

        /// <summary>
        /// Control has no TextAlign of its own, so this field alone holds the alignment that
        /// OnPaint reads to place the text.
        /// </summary>
        private ContentAlignment textAlign;

        public virtual ContentAlignment TextAlign
        {
            set { this.textAlign = value; }
            get { return this.textAlign; }
        }

        private JaltaRio.MainForm parent;
        /// <summary>
        /// Chosen once in init; execute, setValue, notify and OnPaint all branch on it.
        /// </summary>
        private int showWhat = SHOW_NORMAL;
        private string value = "";
        /// <summary>
        /// Owned by this control: execute and setValue dispose it before replacing it, and while it
        /// is null OnPaint draws no image.
        /// </summary>
        private Bitmap backBmp = null;
        /// <summary>
        /// When true, OnPaintBackground asks the parent for the backdrop and the reset notification
        /// makes BackColor transparent.
        /// </summary>
        private bool transparent = false;
        /// <summary>
        /// Fill level for battery and wifi modes, set only through setValue, which caps it at 100.
        /// </summary>
        private double percent = 0;
        private bool keepAspect = false;

        public string name;
        public AppPanel appPanel;
        public ActionScreen screen;

        public ActionOutput(JaltaRio.MainForm context)
        {
            this.parent = context;
            // This style must be on before BackColor can be set to Color.Transparent, which
            // execute and the reset notification do; WinForms rejects that color otherwise.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }


        public void init(List<string> properties)
        {
            // The form places the control first; width and height are then set from the property
            // list and scaled to screen pixels by the form's hPx and vPx.
            this.parent.positionControl(this, properties);
            this.Width = this.parent.hPx(DorsatecUtils.asInteger("$0004", properties));
            this.Height = this.parent.vPx(DorsatecUtils.asInteger("$0003", properties));
            this.ForeColor = DorsatecUtils.asColor("$0008", properties);
            this.BackColor = DorsatecUtils.asColor("$0005", properties);
            this.transparent = DorsatecUtils.asBoolean("$0127", properties);
            int fontSize = DorsatecUtils.asInteger("$0006", properties);
            // The configured size goes through the form's vPFont and is then multiplied by the
            // shared fontResize factor before the Arial font is built.
            float resizedFont = this.parent.vPFont(this, fontSize) * DorsatecUtils.fontResize;
            FontStyle style = FontStyle.Regular;
            if (DorsatecUtils.asBoolean("$0007", properties))
            {
                style = FontStyle.Bold;
            }
            this.Font = new Font("Arial", resizedFont, style);
            // Alignment code: 1 gives right, 2 gives center, and every other value gives left.
            int type = DorsatecUtils.asInteger("$0080", properties);
            if (type == 1)
            {
                this.TextAlign = ContentAlignment.TopRight;
            }
            else if (type == 2)
            {
                this.TextAlign = ContentAlignment.TopCenter;
            }
            else
            {
                this.TextAlign = ContentAlignment.TopLeft;
            }
            // Initial text shown until execute or setValue replaces it.
            this.Text = DorsatecUtils.asString("$0018", properties);
            if (DorsatecUtils.asBoolean("$0141", properties))
            {
                this.showWhat = SHOW_IMAGE;
            }
            else if (DorsatecUtils.asBoolean("$0142", properties))
            {
                this.showWhat = SHOW_SYSTEM;
            }
            else if (DorsatecUtils.asBoolean("$0262", properties))
            {
                this.showWhat = SHOW_BATTERY;
            }
            else if (DorsatecUtils.asBoolean("$0263", properties))
            {
                this.showWhat = SHOW_WIFI;
            }
            else
            {
                this.showWhat = SHOW_NORMAL;
            }
            // value is not shown as it stands; execute passes it to getActionValue, so it names
            // where the content comes from, such as the image path in image mode.
            this.value = DorsatecUtils.asString("$0020", properties);

            this.keepAspect = DorsatecUtils.asBoolean("$0239", properties);
        }

        private void StartSystemViewer(string fn)
        {
            // Mono's shell execute does not hand a document to a viewer, so on Unix the desktop's opener is started.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The path is wrapped in quotes so one with spaces reaches xdg-open as a single
                // argument.
                System.Diagnostics.Process.Start("xdg-open", "\"" + fn + "\"");
            }
            else
            {
                // Elsewhere Process.Start with a bare file name opens it with the program
                // associated with its type.
                System.Diagnostics.Process.Start(fn);
            }
        }

        /// <summary>
        /// Battery and wifi modes do nothing here, since their percent arrives only through
        /// setValue; every mode returns NEXT.
        /// </summary>
        public int execute()
        {
            if (this.showWhat == SHOW_SYSTEM)
            {
                // System mode takes the resolved value as a file to open outside the application
                // and draws nothing.
                String realValue = this.appPanel.getActionValue(this.value);
                StartSystemViewer(realValue);
            }
            else if (this.showWhat == SHOW_IMAGE)
            {
                // With keepAspect the configured BackColor is kept, and it shows in the bars
                // OnPaint leaves beside a letterboxed image; otherwise the background becomes
                // transparent.
                if (this.keepAspect)
                {

                }
                else
                {
                    this.BackColor = Color.Transparent;
                }
                String realValue = this.appPanel.getActionValue(this.value);
                // The old picture is let go first: LoadImage may show a message box, and a paint
                // meanwhile must not draw a disposed bitmap.
                if (backBmp != null) backBmp.Dispose();
                backBmp = null;
                // LoadImage is given the form; whatever it returns becomes backBmp, and Invalidate
                // makes OnPaint draw the new picture.
                backBmp = DorsatecUtils.LoadImage(this.parent, realValue);
                this.Invalidate();
            }
            else if (this.showWhat == SHOW_NORMAL)
            {
                // For the literal value "Client ID" the text comes from the shared setting's AppID
                // rather than from an action.
                if (this.value.Equals("Client ID"))
                {
                    this.Text = DorsatecUtils.setting.AppID;
                }
                else
                {
                    this.Text = this.appPanel.getActionValue(this.value);
                }
                // OnPaint draws Text itself, so a repaint is requested after every change.
                this.Invalidate();
            }
            return ActionFlow.NEXT;
        }

        public string getName()
        {
            return this.name;
        }

        public string getValue(String name)
        {
            return "";
        }

        /// <summary>
        /// Unlike execute, the value here is the content itself, not an action name to resolve.
        /// </summary>
        public void setValue(String name, String value)
        {
            if (showWhat == SHOW_IMAGE)
            {
                if (backBmp != null) backBmp.Dispose();
                backBmp = null;
                // An empty string only clears the picture, leaving backBmp null.
                if (!value.Equals(""))
                {
                    backBmp = DorsatecUtils.LoadImage(this.parent, value);
                }
                this.Invalidate();
            }
            else if (this.showWhat == SHOW_BATTERY || this.showWhat == SHOW_WIFI)
            {
                percent = Convert.ToDouble(value);
                if (percent > 100)
                {
                    percent = 100;
                }
                this.Invalidate();
            }
            else
            {
                // In normal and system modes the value simply becomes the drawn text.
                this.Text = value;
                this.Invalidate();
            }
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
        /// Types other than those listed are ignored.
        /// </summary>
        public void notify(int type, String parameters)
        {
            switch (type)
            {
                // Type 11 registers this control with the form as its battery or wifi output; in
                // other modes it has no effect.
                case 11:
                    if (this.showWhat == SHOW_BATTERY)
                    {
                        appPanel.parent.setBatteryOutput(this);
                    }
                    else if (this.showWhat == SHOW_WIFI)
                    {
                        appPanel.parent.setWifiOutput(this);
                    }
                    break;
                // Reset keeps any loaded image and only makes a transparent control's background
                // transparent in image mode; every other mode empties the text.
                case Notify.NOTIFY_TYPE_RESET:
                    if (showWhat == SHOW_IMAGE)
                    {
                        if (this.transparent)
                        {
                            this.BackColor = Color.Transparent;
                        }
                        else
                        {
                        }
                    }
                    else
                    {
                        this.Text = "";
                        this.Invalidate();
                    }
                    break;
                case Notify.NOTIFY_TYPE_SHOW:
                    this.Visible = true;
                    break;
                case Notify.NOTIFY_TYPE_HIDE:
                    this.Visible = false;
                    break;
                case Notify.NOTIFY_TYPE_COLOR:
                    // parameters carries the color as an integer string converted by intToColor;
                    // non-numeric text throws from Convert.ToInt32.
                    this.BackColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters));
                    break;
                case Notify.NOTIFY_TYPE_TEXTCOLOR:
                    this.ForeColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters));
                    break;
            }
        }

        public void addCallStack(JObject stackItem)
        {
        }

        public string validate()
        {
            return "";
        }

        /// <summary>
        /// The right 15 percent of the width is the terminal nub, the outline takes the rest, and
        /// the body is filled from the left by percent. Example: a 100 by 40 area gives a 15 pixel
        /// nub, an outline 84 wide and 39 high, a nub at y 13 of height 13, and at 50 percent a
        /// fill 42 wide. rect is a struct copy, so reusing it for each shape leaves the caller's
        /// value alone.
        /// </summary>
        private void DrawBattery(Graphics g, Rectangle rect)
        {
            Pen p = new Pen(ForeColor, 1F);
            SolidBrush sb = new SolidBrush(ForeColor);
            int buttonWidth = (int)((15F * rect.Width) / 100F);
            int x1 = rect.X;
            int y1 = rect.Y;
            int x2 = rect.Width - buttonWidth - 1;
            int y2 = rect.Height - 1;

            rect.X = x1;
            rect.Y = y1;
            rect.Width = x2;
            rect.Height = y2;
            g.DrawRectangle(p, rect);

            rect.X = x2;
            rect.Y = y2 / 3;
            rect.Width = buttonWidth;
            rect.Height = y2 - 2 * rect.Y;
            g.FillRectangle(sb, rect);

            rect.X = x1;
            rect.Y = y1;
            rect.Width = (int)(((float)x2 * percent) / 100.0);
            rect.Height = y2;
            g.FillRectangle(sb, rect);
            p.Dispose();
            sb.Dispose();
        }

        /// <summary>
        /// Five bars, each a fifth of the width and a fifth taller than the last, stand on the
        /// bottom edge; bar z is filled once percent reaches (z+1)*20. Example: a 100 by 50 area
        /// gives w 19 and h 9, bar 0 spans y 40 to 49, bar 4 spans y 4 to 49, and at 60 percent
        /// bars 0 to 2 are filled.
        /// </summary>
        private void DrawWifi(Graphics g, Rectangle rect)
        {
            Pen p = new Pen(ForeColor, 1F);
            SolidBrush sb = new SolidBrush(ForeColor);

            int x = rect.X;
            int y = rect.Y;
            int width = rect.Width - 1;
            int height = rect.Height - 1;

            int w = (int)(width / 5F);
            int h = (int)(height / 5F);

            for (int z = 0; z < 5; z++)
            {
                rect.X = z * w;
                rect.Y = (height - z * h) - h;
                rect.Width = w;
                rect.Height = z * h + h;

                g.DrawRectangle(p, rect);
                if (percent >= (z + 1) * 20)
                {
                    g.FillRectangle(sb, rect);
                }
                else
                {
                    g.DrawRectangle(p, rect);
                }
            }
            p.Dispose();
            sb.Dispose();
        }

        /// <summary>
        /// Gauge modes draw only the gauge; every other mode draws the image, if any, and then the
        /// text over it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            if (this.showWhat == SHOW_BATTERY)
            {
                Rectangle r = this.ClientRectangle;
                this.DrawBattery(g, r);
            }
            else if (this.showWhat == SHOW_WIFI)
            {
                Rectangle r = this.ClientRectangle;
                this.DrawWifi(g, r);
            }
            else
            {
                if (backBmp != null)
                {
                    // Fits the whole bitmap inside the control: a control relatively wider than
                    // the image gets full height centered horizontally, otherwise full width
                    // centered vertically. Example: a 200 by 100 bitmap (ratio 2) in a 100 by 100
                    // control (ratio 1) takes the second branch, giving w2 100, h2 50, y2 25.
                    if (keepAspect)
                    {
                        int w1 = this.backBmp.Width;
                        int h1 = this.backBmp.Height;
                        float bmpRatio = ((float)w1) / ((float)h1);
                        float ratio = ((float)this.Width) / ((float)this.Height);
                        int w2, h2, x2, y2;
                        if (ratio > bmpRatio)
                        {
                            h2 = this.Height;
                            w2 = (int)((float)h2 * bmpRatio);
                            y2 = 0;
                            x2 = (this.Width - w2) / 2;
                        }
                        else
                        {
                            w2 = this.Width;
                            h2 = (int)((float)w2 / bmpRatio);
                            x2 = 0;
                            y2 = (this.Height - h2) / 2;
                        }

                        g.DrawImage(this.backBmp, new Rectangle(x2, y2, w2, h2),
                            new Rectangle(0, 0, backBmp.Width, backBmp.Height), GraphicsUnit.Pixel);
                    }
                    else
                    {
                        // Without keepAspect the bitmap is stretched to the full control size.
                        g.DrawImage(this.backBmp, new Rectangle(0, 0, this.Width, this.Height),
                            new Rectangle(0, 0, backBmp.Width, backBmp.Height), GraphicsUnit.Pixel);
                    }
                }

                Rectangle rect = this.ClientRectangle;
                StringFormat sFormat = new StringFormat();
                SolidBrush brush = new SolidBrush(this.ForeColor);
                // Although the stored alignment says Top, LineAlignment Center places left and
                // right text at mid-height of the client area.
                if (this.TextAlign == ContentAlignment.TopLeft)
                {
                    sFormat.Alignment = StringAlignment.Near;
                    sFormat.LineAlignment = StringAlignment.Center;
                    g.DrawString(this.Text, this.Font, brush, (RectangleF)rect, sFormat);
                }
                else if (this.TextAlign == ContentAlignment.TopCenter)
                {
                    // Text narrower than the control is drawn in a rectangle of its measured size
                    // placed at the middle, e.g. 60 by 14 text in a 100 by 30 control lands at
                    // left 20, top 8; wider text is centered horizontally across the client area,
                    // starting at the top.
                    SizeF size = g.MeasureString(this.Text, this.Font);
                    if (size.Width < this.Width)
                    {
                        int left = (this.Width / 2) - ((int)size.Width / 2);
                        int top = (this.Height / 2) - ((int)size.Height / 2);
                        rect = new Rectangle(ClientRectangle.Left + left, ClientRectangle.Top + top, (int)size.Width, (int)size.Height);
                        g.DrawString(this.Text, this.Font, brush, (RectangleF)rect, sFormat);
                    }
                    else
                    {
                        sFormat.Alignment = StringAlignment.Center;
                        g.DrawString(this.Text, this.Font, brush, (RectangleF)rect, sFormat);
                    }
                }
                else if (this.TextAlign == ContentAlignment.TopRight)
                {
                    sFormat.Alignment = StringAlignment.Far;
                    sFormat.LineAlignment = StringAlignment.Center;
                    g.DrawString(this.Text, this.Font, brush, (RectangleF)rect, sFormat);
                }
                brush.Dispose();
                sFormat.Dispose();
            }
        }

        /// <summary>
        /// A transparent control asks a parent that implements IControlBackground to paint the area
        /// behind it at this control's Location; the base background is painted when there is no
        /// such parent, when that call returns false, or when the control is not transparent.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (this.transparent)
            {
                IControlBackground cb = this.Parent as IControlBackground;
                if (cb != null)
                {
                    if (!cb.PaintTransparentBackground(e, this.Location))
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
