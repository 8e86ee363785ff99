/*
 * Captures a hand-drawn signature on an offscreen bitmap. Mouse down starts a stroke, each move
 * draws a segment from the last point straight into the bitmap and records it in Points, and mouse
 * up ends the stroke. OnPaint only copies the bitmap to the screen. The bitmap is recreated blank
 * whenever the control's size no longer matches it, which wipes any strokes. Save writes the
 * bitmap, Clear blanks it and LoadImage replaces it with a picture scaled to the control.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging ;

namespace Dorsatec
{
    public class Signature : Control
    {
        struct LineToDraw
        {
            public int StartX;
            public int StartY;
            public int EndX;
            public int EndY;
        }
 
        Bitmap BackGroundImage;
        Graphics GraphicsHandle;
 
        /// <summary>
        /// Recorded segments. Painting reads only the bitmap, so clearing this list does not change
        /// the picture.
        /// </summary>
        System.Collections.ArrayList Points = new System.Collections.ArrayList();

        Pen SignaturePen = new Pen(Color.Black);
        Point LastMouseCoordinates = new Point(0, 0);
        bool CaptureMouseCoordinates = false;

        public Signature()
        {
            LoadBackgroundImage();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
			LoadBackgroundImageIfInvalid() ;
            e.Graphics.DrawImage(BackGroundImage, 0, 0);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            //Do not do anything. This is done to prevent flickering
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Only the first press sets the start point. A second press without a release keeps
            // the current stroke.
            if (CaptureMouseCoordinates == false)
            {
                CaptureMouseCoordinates = true;
                LastMouseCoordinates.X = e.X;
                LastMouseCoordinates.Y = e.Y;
            }
        }
        
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            CaptureMouseCoordinates = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (CaptureMouseCoordinates == false)
                return;
        
            LineToDraw LineToAdd;

            LineToAdd.StartX = LastMouseCoordinates.X;
            LineToAdd.StartY = LastMouseCoordinates.Y;
            LineToAdd.EndX = e.X;
            LineToAdd.EndY = e.Y;
     
            Points.Add(LineToAdd);
            // Drawing each segment four times, offset by one pixel right, down and diagonally,
            // thickens the one-pixel pen to about two pixels.
            GraphicsHandle.DrawLine(SignaturePen, LineToAdd.StartX+1, LineToAdd.StartY, LineToAdd.EndX+1, LineToAdd.EndY);
            GraphicsHandle.DrawLine(SignaturePen, LineToAdd.StartX, LineToAdd.StartY+1, LineToAdd.EndX, LineToAdd.EndY+1);
            GraphicsHandle.DrawLine(SignaturePen, LineToAdd.StartX+1, LineToAdd.StartY+1, LineToAdd.EndX+1, LineToAdd.EndY+1);
            GraphicsHandle.DrawLine(SignaturePen, LineToAdd.StartX, LineToAdd.StartY, LineToAdd.EndX, LineToAdd.EndY);

            LastMouseCoordinates.X = LineToAdd.EndX;
            LastMouseCoordinates.Y = LineToAdd.EndY;

            // Invalidate makes OnPaint copy the updated bitmap to the screen.
            base.Invalidate();
        }

        public void Save(String FileName)
        {
            try
            {
                SaveToFile(this, FileName);
            }
            catch 
            {
                throw ;
            }
        }

		public void Clear(bool ClearCapturedLines) 
		{
            try
            {
                LoadBackgroundImage();
                base.Invalidate();
                // Clear(false) blanks the picture but keeps the recorded segments.
                if (ClearCapturedLines == false)
                    return;
                Points.Clear();
            }
            catch
            {
                throw ;
            }
		}


        private void LoadBackgroundImageIfInvalid()
        {
            try
            {
                if (BackGroundImage == null || BackGroundImage.Width != this.Width || BackGroundImage.Height != this.Height)
                    LoadBackgroundImage();
            }
            catch
            {
                throw ;
            }
        }

        private void LoadBackgroundImage()
        {
            try
            {
                if (GraphicsHandle != null) GraphicsHandle.Dispose();
                if (BackGroundImage != null) BackGroundImage.Dispose();
                BackGroundImage = new Bitmap(Math.Max(this.Width, 1), Math.Max(this.Height, 1));
                GraphicsHandle = Graphics.FromImage(BackGroundImage);
                GraphicsHandle.Clear(Color.White);
            }
            catch
            {
                throw ;
            }
        }

        private void SaveToFile(Control ctl, String FileName)
        {
            string ext = Path.GetExtension(FileName).ToLower();
            // Only a '.jpg' extension, in any letter case, gives JPEG. '.jpeg', '.bmp' and every
            // other extension are saved as PNG.
            if (ext.Equals(".jpg"))
                BackGroundImage.Save(FileName, ImageFormat.Jpeg);
            else
                BackGroundImage.Save(FileName, ImageFormat.Png);
        }

        public void SetPenColor(Color penColour)
        {
            SignaturePen = new Pen(penColour);
        }

        public void LoadImage(String ImageFileName)
        {
            try
            {
                // The image is scaled to the control, so the next paint keeps it, and GraphicsHandle
                // is rebound to it, so later strokes draw onto it.
                using (Bitmap loaded = new Bitmap(ImageFileName))
                    BackGroundImage = new Bitmap(loaded, Math.Max(this.Width, 1), Math.Max(this.Height, 1));
                GraphicsHandle = Graphics.FromImage(BackGroundImage);
                base.Invalidate();
            }
            catch
            {
                throw ;
            }
        }

    }
}
