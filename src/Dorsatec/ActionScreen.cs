/*
 * Acts both as a screen panel and as the action that shows it. With the new-file flag, execute
 * replaces the main panel's active AppPanel with one built from rapFile, reuses a cached panel
 * from DorsatecUtils.screens when one matches, and returns STOP. Otherwise it makes this panel the
 * visible screen of the current AppPanel and returns NEXT. Painting stretches a background image
 * over the panel, and PaintTransparentBackground lets child controls draw the part of that image
 * behind them. The path is resolved in OnPaint, or by the first child that draws before it, and
 * shared through backgroundFile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json.Linq;
using JaltaRio;

namespace Dorsatec
{
    /// <summary>
    /// Screen Action.
    /// </summary>
 
    public class ActionScreen : Panel, Action, IControlBackground
    {
        private MainForm parent ;
        
        public string name ;	
		public AppPanel appPanel ;
        
        private bool newScreen;
		private bool newRap;

		private string rapFile ;
        /// <summary>
        /// Holds the full path resolved during the last OnPaint. PaintTransparentBackground reuses
        /// it, and resolves it while it is empty.
        /// </summary>
        private string backgroundFile = "" ;

		public bool clearData = false;

        public bool hidden = false;

        public string backgroundImage = "";
        public bool useBackgroundImageAction = false;
		public string backgroundImageAction = "";

        public bool freeEdits = false;

        public ActionScreen(MainForm context)
		{
            parent = context;
            this.BackColor = DorsatecUtils.defaultColor ;
        }

        public void init(List<string> properties)
        {
            //////// Screen
            this.Width = parent.displayWidth;
            this.Height = parent.displayHeight;
            // Screens start hidden. execute makes one visible only when it becomes the active
            // screen.
            this.Visible = false ;

            newScreen = DorsatecUtils.asBoolean("$0001", properties);
            newRap = DorsatecUtils.asBoolean("$0002", properties);
            rapFile = DorsatecUtils.asString("$0004", properties);

            clearData = DorsatecUtils.asBoolean("$0006", properties);

            hidden = DorsatecUtils.asBoolean("$0251", properties);

            freeEdits = DorsatecUtils.asBoolean("$0130", properties);

            backgroundImage = DorsatecUtils.asString("$0128", properties);
            useBackgroundImageAction = DorsatecUtils.asBoolean("$0226", properties);
			backgroundImageAction = DorsatecUtils.asString("$0227", properties);
        }

        public int execute()
        {
            if (newRap)
            {
                // rap file has screen.
                parent.showWorkingDialog("Loading screen...");
                bool firstLoad = true ;
				AppPanel panel = null ;
				
                // The loop does not break, so if several cached panels share rapFile the last one
                // found is reused.
                for (int i=0; i<DorsatecUtils.screens.Count; i++) 
				{
				     if (DorsatecUtils.screens[i].rapx.Equals(rapFile))
					 {
					     firstLoad = false ;
					     panel = DorsatecUtils.screens[i] ;
					 }
				}

				if (firstLoad)
					panel = new AppPanel(parent) ;
									
				// previousScreen must be taken from activePanel before activePanel is replaced.
				// The old panel is removed from pMain while it is still referenced.
				panel.previousScreen = parent.activePanel ;
                parent.pMain.Controls.Remove(parent.activePanel);

                parent.activePanel = panel ;
	
				// A new panel is initialised from rapFile. A cached one restarts from its first
				// action, with activeActionIndex set to 0, and runs again.
				if (firstLoad)
					panel.init(rapFile, false);
				else
				{
				    panel.Visible = true ;
				    panel.activeActionIndex = 0 ;
				    panel.run();
				}
				
                // clear data if needed.
                if (clearData)
                    panel.notify(Notify.NOTIFY_TYPE_RESET, "", panel.activeScreen);

                this.Visible = false;
	            // The panel is added to pMain only after init or run. STOP keeps the old flow from
	            // continuing.
	            parent.pMain.Controls.Add(panel);
                parent.hideWorkingDialog();
                return ActionFlow.STOP;
            }
            else
            {
                // the screen if part of the current screen. change screen, show it,
                // then continue to next action.
                if (parent.activePanel.activeScreen != this) {
       				if (hidden == false) {
       					// changeScreen is called while the old screen is still activeScreen,
       					// before that screen is hidden and replaced.
       					parent.activePanel.changeScreen() ;
    					// hide old screen
    					parent.activePanel.activeScreen.Visible = false;
    					parent.activePanel.activeScreen = this ;
    					//show new screen.
    				}			

					if (hidden == false) {
						this.Visible = true;				
						parent.activePanel.notify(11, "", this);
					}
				}
				
                // clear data if needed.
                if (clearData)
                    parent.activePanel.notify(Notify.NOTIFY_TYPE_RESET, "", parent.activePanel.activeScreen);
                    
                // NEXT lets the current panel go on to the action after this one.
                return ActionFlow.NEXT;
            }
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
			return this ;
		}
		
		public bool isMultiSearch()
		{
			return false ;
		}
		
		public MemoryDataset getDataset()
		{
			return null ;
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

        ////// Paint Background and controls

        private void resolveBackgroundFile()
        {
            // The image name is the named action's value if that option is on, otherwise the
            // static image name. Either name is prefixed with the Images folder, and a missing
            // file falls back to background.jpg in that folder.
            if (useBackgroundImageAction)
                backgroundFile = appPanel.getActionValue(backgroundImageAction);
            else if (backgroundImage.Equals("") == false)
                backgroundFile = backgroundImage;

            if (backgroundFile.Equals("") == false)
                backgroundFile = parent.getFolder("Images") + backgroundFile;

            if (File.Exists(backgroundFile) == false)
                backgroundFile = parent.getFolder("Images") + "background.jpg";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            resolveBackgroundFile();

            if (File.Exists(backgroundFile))
            {
                Graphics g = e.Graphics;
                // The image is loaded from disk on every paint, stretched to the panel's size,
                // then disposed.
                Bitmap bmp = new Bitmap(backgroundFile);
                g.DrawImage(bmp,
                            new Rectangle(0, 0, this.Width, this.Height),
                            new Rectangle(0, 0, bmp.Width, bmp.Height),
                            GraphicsUnit.Pixel);

                bmp.Dispose();
            }
            else
                base.OnPaint(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
			Graphics g = e.Graphics ;
			// The background is always filled white first, and OnPaint draws the image on top.
			g.FillRectangle(Brushes.White, this.ClientRectangle) ;    
		}
		
		public virtual bool PaintTransparentBackground(PaintEventArgs e, Point location)
        {	
			if (backgroundFile.Equals(""))
				resolveBackgroundFile() ;
				
            // try image
            if (File.Exists(backgroundFile))
            {
                Graphics g = e.Graphics;

                Bitmap bmp = new Bitmap(backgroundFile);
                // The image is drawn at the panel's full client size, so the scaling matches
                // OnPaint. It is shifted by the child's location so the child's origin meets the
                // same point of the background. For a child at (10, 40), drawing starts at (-10,
                // -40).
                Rectangle resultSize = new Rectangle(-1 * location.X, -1 * location.Y, this.ClientRectangle.Width, this.ClientRectangle.Height);
                Rectangle srcSize = new Rectangle(0, 0, bmp.Width, bmp.Height);
                g.DrawImage(bmp, resultSize, srcSize, GraphicsUnit.Pixel);
                bmp.Dispose();

                return true;
            }
            else
                return false;
        }
    }
}
