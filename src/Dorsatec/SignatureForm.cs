/*
 * Full-screen form that hosts a Signature control above a bottom bar of three image buttons. The
 * caller sets fileName before showing the form. Save writes the signature there and closes with
 * OK, Close closes with Cancel, and Clear blanks the drawing and its recorded lines.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Dorsatec
{
    /// <summary>
    /// Signature capture form.
    /// </summary>
    public class SignatureForm : Form
    {
        private Panel panel2;
        private PictureBox btnClose;
        private PictureBox btnSave;
        private PictureBox btnClear;
        private Signature cSignature;
        public string fileName;

        private IContainer components = null;

        public SignatureForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SignatureForm));
            this.panel2 = new Panel();
            this.btnSave = new PictureBox();
            this.btnClear = new PictureBox();
            this.btnClose = new PictureBox();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel2
            // 
            this.panel2.BackColor = Color.White;
            this.panel2.Controls.Add(this.btnSave);
            this.panel2.Controls.Add(this.btnClear);
            this.panel2.Controls.Add(this.btnClose);
            this.panel2.Dock = DockStyle.Bottom;
            this.panel2.Location = new Point(0, 272);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(240, 48);
            // 
            // btnSave
            // 
            this.btnSave.Image = (Image)resources.GetObject("btnSave.Image");
            this.btnSave.Location = new Point(96, 0);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(48, 48);
            this.btnSave.SizeMode = PictureBoxSizeMode.CenterImage;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // 
            // btnClear
            // 
            this.btnClear.Image = (Image)resources.GetObject("btnClear.Image");
            this.btnClear.Location = new Point(144, 0);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new Size(48, 48);
            this.btnClear.SizeMode = PictureBoxSizeMode.CenterImage;
            this.btnClear.Click += new EventHandler(this.btnClear_Click);
            // 
            // btnClose
            // 
            this.btnClose.Image = (Image)resources.GetObject("btnClose.Image");
            this.btnClose.Location = new Point(192, 0);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(48, 48);
            this.btnClose.SizeMode = PictureBoxSizeMode.CenterImage;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // SignatureForm
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new Size(240, 320);
            this.Controls.Add(this.panel2);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Location = new Point(0, 0);
            this.MinimizeBox = false;
            this.Name = "SignatureForm";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.SignatureForm_Load);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void SignatureForm_Load(object sender, EventArgs e)
        {
            cSignature = new Signature();
            cSignature.Dock = DockStyle.Fill;
            this.Controls.Add(cSignature);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // If Save throws, DialogResult is never set and the form stays open.
            cSignature.Save(fileName);
            this.DialogResult = DialogResult.OK;
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            cSignature.Clear(true);
        }
    }
}
