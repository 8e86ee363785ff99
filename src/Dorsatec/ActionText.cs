/*
 * Draws a static text label on an app screen, configured from the screen definition's properties,
 * with an optional stretched background image and optional transparency. init sizes, colours and
 * aligns the label, while setValue and notify change its text, visibility and colours at run time.
 * OnPaint and OnPaintBackground do all the drawing, so the control shows only what they paint. The
 * background image comes either from a fixed file name or from another action's current value,
 * looked up through appPanel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Dorsatec;
using JaltaRio;
using System.Data.SQLite;


namespace Dorsatec {
    public class ActionText : Control, Action {
        private MainForm parent;
        public string name;
        public AppPanel appPanel;
        public ActionScreen screen;
        private string backgroundImage;
        private ContentAlignment textAlign;

        public virtual ContentAlignment TextAlign {
            get { return textAlign; }
            set { textAlign = value; }
        }

        private bool useBackgroundImageAction = false;
        private string backgroundImageAction = "";
        private bool transparent = false;

        public ActionText(MainForm context) {
            parent = context;
        }

        public void init(List<string> properties) {
            parent.positionControl(this, properties);
            this.Width = parent.hPx(DorsatecUtils.asInteger("$0004", properties));
            this.Height = parent.vPx(DorsatecUtils.asInteger("$0003", properties));
            this.Width = this.Width;
            this.Height = this.Height;
            this.ForeColor = DorsatecUtils.asColor("$0008", properties);
            this.BackColor = DorsatecUtils.asColor("$0005", properties);
            transparent = DorsatecUtils.asBoolean("$0127", properties);

            // The font size comes from parent.vPFont for this control and is then multiplied by
            // the global DorsatecUtils.fontResize factor.
            float pixelFont = parent.vPFont(this, DorsatecUtils.asInteger("$0006", properties)) * DorsatecUtils.fontResize;
            FontStyle style = FontStyle.Regular;
            if(DorsatecUtils.asBoolean("$0007", properties)) { style = FontStyle.Bold; }
            this.Font = new Font("Arial", pixelFont, style);
            // Alignment codes are 1 for right and 2 for centre, with anything else meaning left;
            // OnPaint handles only these three Top values.
            switch(DorsatecUtils.asInteger("$0080", properties)) {
            case 1: this.TextAlign = ContentAlignment.TopRight; break;
            case 2: this.TextAlign = ContentAlignment.TopCenter; break;
            default: this.TextAlign = ContentAlignment.TopLeft; break;
            }
            this.Text = DorsatecUtils.asString("$0018", properties);
            backgroundImage = DorsatecUtils.asString("$0128", properties);

            useBackgroundImageAction = DorsatecUtils.asBoolean("$0226", properties);
            backgroundImageAction = DorsatecUtils.asString("$0227", properties);
        }

        public int execute() {
            return ActionFlow.NEXT;
        }

        public string getName() {
            return name;
        }

        /// <summary>
        /// The text is display-only: reads return empty, and setValue replaces the text and forces
        /// a repaint.
        /// </summary>
        public string getValue(string name) {
            return "";
        }

        public void setValue(string name, string value) {
            this.Text = value;
            this.Invalidate();
        }

        public ActionScreen getScreen() {
            return screen;
        }

        public bool isMultiSearch() {
            return false;
        }

        public MemoryDataset getDataset() {
            return null;
        }

        /// <summary>
        /// Type 4 shows the label, 5 hides it, and 9 and 10 set the back and fore colours from a
        /// decimal integer in parameters. Convert.ToInt32 throws on non-numeric text, and all other
        /// types are ignored.
        /// </summary>
        public void notify(int type, string parameters) {
            switch(type) {
            case Notify.NOTIFY_TYPE_SHOW : this.Visible = true; break;
            case Notify.NOTIFY_TYPE_HIDE : this.Visible = false; break;
            case Notify.NOTIFY_TYPE_COLOR : this.BackColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters)); break;
            case Notify.NOTIFY_TYPE_TEXTCOLOR : this.ForeColor = DorsatecUtils.intToColor(Convert.ToInt32(parameters)); break;
            }
        }

        public void addCallStack(JObject stackItem) {
        }

        public string validate() {
            return "";
        }

        protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			
			Graphics g = e.Graphics;

            // When useBackgroundImageAction is set, the file name is the current value of the
            // action named by backgroundImageAction, so it can change between repaints; otherwise
            // the fixed name is used.
            String image = "";
            if(useBackgroundImageAction) {
                image = appPanel.getActionValue(backgroundImageAction);
            }
            else if(!backgroundImage.Equals("")){
                image = backgroundImage;
            }

			if(!image.Equals("")) {
                // Names are relative to the Images folder, and a missing file skips the image
                // while the text is still drawn. The bitmap is stretched to the whole control and
                // released right after drawing.
                image = parent.getFolder("Images") + image;
                if(File.Exists(image)) {
				    Bitmap bitmap = new Bitmap(image);
				    g.DrawImage(bitmap, new Rectangle(0, 0, this.Width, this.Height), new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);
				    bitmap.Dispose();
			    }
			}

			Rectangle boundsRect = this.ClientRectangle;
			StringFormat stringFormat = new StringFormat();
			SolidBrush brush = new SolidBrush(this.ForeColor);
			// Left-aligned text is vertically centred only when it fits on one line; wider text is
			// drawn from the top so wrapped lines stay inside the bounds.
			if (this.TextAlign == ContentAlignment.TopLeft) {
				SizeF textSize = g.MeasureString(this.Text, this.Font);
				
				stringFormat.Alignment = StringAlignment.Near;
				
				if (textSize.Width <= boundsRect.Width) {
					stringFormat.LineAlignment = StringAlignment.Center;
				}
				g.DrawString(this.Text, this.Font, brush, boundsRect, stringFormat);
			}
			else if (this.TextAlign == ContentAlignment.TopCenter) {
				SizeF textSize = g.MeasureString(this.Text, this.Font);
				// Text that fits is placed in a rectangle of its own size, centred in the control;
				// for example, width 100 and text width 40 give px = 50 - 20 = 30. Otherwise the
				// text is centred horizontally in the full bounds and wraps from the top.
				if (textSize.Width < this.Width) {
					int px = this.Width / 2 - (int)textSize.Width / 2;
					int py = this.Height / 2 - (int)textSize.Height / 2;

					Rectangle centerTextRect = new Rectangle(this.ClientRectangle.Left + px, this.ClientRectangle.Top + py, (int)textSize.Width, (int)textSize.Height);
					g.DrawString(this.Text, this.Font, brush, centerTextRect, stringFormat);
				}
				else {
					stringFormat.Alignment = StringAlignment.Center;
					g.DrawString(this.Text, this.Font, brush, boundsRect, stringFormat);
				}
			}
			else if (this.TextAlign == ContentAlignment.TopRight)
			{
				stringFormat.Alignment = StringAlignment.Far;
				stringFormat.LineAlignment = StringAlignment.Center;

				g.DrawString(this.Text, this.Font, brush, boundsRect, stringFormat);
			}
			brush.Dispose();
			stringFormat.Dispose();
		}

		protected override void OnPaintBackground(PaintEventArgs e) {
			// For a transparent label, a parent that implements IControlBackground paints its own
			// background behind this control's location. If the parent lacks that interface or
			// reports false, the normal background is painted instead.
			if(this.transparent) {
				IControlBackground controlBackground = this.Parent as IControlBackground;
				if (controlBackground != null)
				{
					if (!controlBackground.PaintTransparentBackground(e, this.Location)) {
						base.OnPaintBackground(e);
					}
				}
				else {
					base.OnPaintBackground(e);
				}
			}
			else {
				base.OnPaintBackground(e);
			}
		}
	}
}
