/*
 * Gates closing the application behind a password on a borderless, maximized dialog. OK sets
 * DialogResult.OK only when the typed text matches DorsatecUtils.exitPassword, while Cancel always
 * sets DialogResult.Cancel; either value ends a modal ShowDialog call. Load fills the info labels
 * from MainForm and DorsatecUtils.
 */
namespace JaltaRio
{
    using Dorsatec;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class ExitForm : Form
    {
        private IContainer components = null;
        private Label label1;
        private TextBox eExitPassword;
        private Button btnCancel;
        private Button btnOk;
        private Label label2;
        private Label lblDeviceName;
        private Label label3;
        private Label lblAppVersion;
        private Label label4;
        private Label lblClientVersion;
        private Label label5;
        private Label lblDeviceId;

        public ExitForm()
        {
            this.InitializeComponent();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.Cancel;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Case-sensitive ordinal match; a wrong entry leaves DialogResult unset, so the dialog
            // stays open without any message.
            if (this.eExitPassword.Text.Equals(DorsatecUtils.exitPassword))
            {
                base.DialogResult = DialogResult.OK;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void ExitForm_Load(object sender, EventArgs e)
        {
            this.lblClientVersion.Text = MainForm.VERSION;
            // For appVersion "2.1" and buildNumber 7 this shows "2.1 (build 7)".
            this.lblAppVersion.Text = DorsatecUtils.appVersion + " (build " + DorsatecUtils.buildNumber + ")";
            this.lblDeviceName.Text = DorsatecUtils.setting.DeviceName;
            this.lblDeviceId.Text = DorsatecUtils.setting.AppID;
        }

        /// <summary>
        /// No control box, no border and a maximized window leave OK and Cancel as the only ways to
        /// close the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.eExitPassword = new TextBox();
            this.btnCancel = new Button();
            this.btnOk = new Button();
            this.label2 = new Label();
            this.lblDeviceName = new Label();
            this.label5 = new Label();
            this.lblDeviceId = new Label();
            this.lblClientVersion = new Label();
            this.label4 = new Label();
            this.lblAppVersion = new Label();
            this.label3 = new Label();
            base.SuspendLayout();
            this.label1.Font = new Font("Tahoma", 12f, FontStyle.Regular);
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(8, 0x21);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0xe0, 0x15);
            this.label1.Text = "Enter Password";
            this.label1.TextAlign = ContentAlignment.TopCenter;
            this.eExitPassword.Font = new Font("Tahoma", 12f, FontStyle.Regular);
            this.eExitPassword.Location = new Point(0x2d, 0x39);
            this.eExitPassword.Name = "eExitPassword";
            this.eExitPassword.Size = new Size(150, 26);
            this.eExitPassword.TabIndex = 1;
            this.btnCancel.BackColor = Color.FromArgb(0x7f, 0, 110);
            this.btnCancel.ForeColor = Color.White;
            this.btnCancel.Location = new Point(0x7b, 0x63);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(0x48, 0x19);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "CANCEL";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.btnOk.BackColor = Color.FromArgb(0x7f, 0, 110);
            this.btnOk.ForeColor = Color.White;
            this.btnOk.Location = new Point(0x2d, 0x63);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(0x48, 0x19);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.label2.ForeColor = Color.White;
            this.label2.Location = new Point(8, 0xe1);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0xe0, 0x10);
            this.label2.Text = "Device name:";
            this.label2.TextAlign = ContentAlignment.TopCenter;
            this.lblDeviceName.Font = new Font("Tahoma", 8f, FontStyle.Regular);
            this.lblDeviceName.ForeColor = Color.White;
            this.lblDeviceName.Location = new Point(3, 0xf1);
            this.lblDeviceName.Name = "lblDeviceName";
            this.lblDeviceName.Size = new Size(0xe0, 0x10);
            this.lblDeviceName.Text = "devicename";
            this.lblDeviceName.TextAlign = ContentAlignment.TopCenter;
            this.label5.ForeColor = Color.White;
            this.label5.Location = new Point(8, 0x109);
            this.label5.Name = "label5";
            this.label5.Size = new Size(0xe0, 0x10);
            this.label5.Text = "Device id:";
            this.label5.TextAlign = ContentAlignment.TopCenter;
            this.lblDeviceId.Font = new Font("Tahoma", 8f, FontStyle.Regular);
            this.lblDeviceId.ForeColor = Color.White;
            this.lblDeviceId.Location = new Point(8, 0x119);
            this.lblDeviceId.Name = "lblDeviceId";
            this.lblDeviceId.Size = new Size(0xe0, 0x10);
            this.lblDeviceId.Text = "deviceid";
            this.lblDeviceId.TextAlign = ContentAlignment.TopCenter;
            this.lblClientVersion.Font = new Font("Tahoma", 8f, FontStyle.Regular);
            this.lblClientVersion.ForeColor = Color.White;
            this.lblClientVersion.Location = new Point(3, 0xa1);
            this.lblClientVersion.Name = "lblClientVersion";
            this.lblClientVersion.Size = new Size(0xe0, 0x10);
            this.lblClientVersion.Text = "clientVersion";
            this.lblClientVersion.TextAlign = ContentAlignment.TopCenter;
            this.label4.ForeColor = Color.White;
            this.label4.Location = new Point(8, 0x91);
            this.label4.Name = "label4";
            this.label4.Size = new Size(0xe0, 0x10);
            this.label4.Text = "Client version:";
            this.label4.TextAlign = ContentAlignment.TopCenter;
            this.lblAppVersion.Font = new Font("Tahoma", 8f, FontStyle.Regular);
            this.lblAppVersion.ForeColor = Color.White;
            this.lblAppVersion.Location = new Point(8, 0xc9);
            this.lblAppVersion.Name = "lblAppVersion";
            this.lblAppVersion.Size = new Size(0xe0, 0x10);
            this.lblAppVersion.Text = "appVersion";
            this.lblAppVersion.TextAlign = ContentAlignment.TopCenter;
            this.label3.ForeColor = Color.White;
            this.label3.Location = new Point(8, 0xb9);
            this.label3.Name = "label3";
            this.label3.Size = new Size(0xe0, 0x10);
            this.label3.Text = "App version:";
            this.label3.TextAlign = ContentAlignment.TopCenter;
            base.AutoScaleDimensions = new SizeF(96f, 96f);
            base.AutoScaleMode = AutoScaleMode.Dpi;
            base.AutoScroll = true;
            this.BackColor = Color.FromArgb(0x30, 0, 70);
            base.ClientSize = new Size(240, 320);
            base.ControlBox = false;
            base.Controls.Add(this.lblDeviceId);
            base.Controls.Add(this.label5);
            base.Controls.Add(this.lblClientVersion);
            base.Controls.Add(this.label4);
            base.Controls.Add(this.lblAppVersion);
            base.Controls.Add(this.label3);
            base.Controls.Add(this.lblDeviceName);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.btnCancel);
            base.Controls.Add(this.btnOk);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.eExitPassword);
            base.FormBorderStyle = FormBorderStyle.None;
            base.Location = new Point(0, 0);
            base.MinimizeBox = false;
            base.Name = "ExitForm";
            base.WindowState = FormWindowState.Maximized;
            base.Load += new EventHandler(this.ExitForm_Load);
            base.ResumeLayout(false);
        }
    }
}
