/*
 * Provides a small modal text-entry dialog and the client call that packs record searches and
 * saves into JSON for the central data service. Callers show InputBoxForm modally, set the prompt
 * with setText, and read the entry with getValue after it closes with OK. CDSServer.execute turns
 * CDSLine/CDSField rows and the search and save options into one request object. It posts that
 * request through DorsatecUtils.HttpRequest and returns the service's reply string, or an error
 * JSON string when anything throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing;
using System.Data.SQLite;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using datalogic.device;
using datalogic.pdc;
using datalogic.datacapture;

using Dorsatec;

namespace JaltaRio {
    public class InputBoxForm : System.Windows.Forms.Form {
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.IContainer components = null;

        public InputBoxForm() {
            InitializeComponent();
            this.MaximizeBox = false;
        }

        private void InputBoxForm_Activated(object sender, System.EventArgs e) {
            // Recentres on every activation so the dialog sits in the middle of the working area;
            // for example, a 240x294 area and a form 220 wide and 92 high give the location (10,
            // 101).
            this.Location = new Point(((System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / 2) - (this.Width / 2)), (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / 2) - (this.Height / 2));
        }

        public void setText(string text) {
            label1.Text = text;
        }

        public string getValue() {
            return textBox1.Text;
        }

        /// <summary>
        /// KeyPreview is set in InitializeComponent, so Escape (27) and Enter (13) typed in the
        /// text box reach this handler. Setting DialogResult ends ShowDialog with Cancel or OK,
        /// just as the two buttons do.
        /// </summary>
        private void InputBoxForm_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == 27) {
                this.DialogResult = DialogResult.Cancel;
            }
            else if(e.KeyChar == 13) {
                this.DialogResult = DialogResult.OK;
            }
        }

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent() {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(8, 31);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(204, 21);
            this.textBox1.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.Location = new System.Drawing.Point(62, 62);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(72, 20);
            this.button1.TabIndex = 2;
            this.button1.Text = "OK";
            // 
            // button2
            // 
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button2.Location = new System.Drawing.Point(140, 62);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(72, 20);
            this.button2.TabIndex = 3;
            this.button2.Text = "Cancel";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(204, 20);
            this.label1.Text = "Enter";
            // 
            // InputBoxForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(220, 92);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.textBox1);
            this.KeyPreview = true;
            this.MinimizeBox = false;
            this.Name = "InputBoxForm";
            this.Text = "Input";
            this.Activated += new System.EventHandler(this.InputBoxForm_Activated);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.InputBoxForm_KeyPress);
            this.ResumeLayout(false);

        }
        #endregion
    }

    /// <summary>
    /// Holds one column value; execute copies its four fields into JSON under the same names.
    /// </summary>
    public class CDSField {
        public string DbInternalName;
        public string DbPublicName;
        public string CDSInternalName;
        public string DataValue;
    }

    /// <summary>
    /// Holds one record row, which execute wraps as an object with a "columns" array.
    /// </summary>
    public class CDSLine {
        public List<CDSField> fields = new List<CDSField>();
    }

    internal class CDSServer {
        public string execute(AppPanel appPanel, string type, string actionName, string functionName, string databaseId, string searchPhrase, string searchColumn, string searchType, List<CDSLine> cdsLines, bool updateRow, string updateRecord, bool useScript, string script, bool useIntegrationServer) {
            try {
                // The integration server is the default target; when useIntegrationServer is
                // false, the request goes to CdsApiServer instead.
                string integrationServer = DorsatecUtils.IntegrationServer;

                if(!useIntegrationServer) {
                    integrationServer = DorsatecUtils.CdsApiServer;
                }

                JArray lines = new JArray();

                // Each CDSLine becomes {"columns":[...]}, with one object per field, kept in list
                // order.
                if (cdsLines != null) {
                    for (int i = 0; i < cdsLines.Count; i++) {
                        JArray line = new JArray();
                        for (int j = 0; j < cdsLines[i].fields.Count; j++) {
                            JObject cdsField = new JObject();
                            cdsField.Add("DbInternalName", cdsLines[i].fields[j].DbInternalName);
                            cdsField.Add("DbPublicName", cdsLines[i].fields[j].DbPublicName);
                            cdsField.Add("CDSInternalName", cdsLines[i].fields[j].CDSInternalName);
                            cdsField.Add("DataValue", cdsLines[i].fields[j].DataValue);
                            line.Add(cdsField);
                        }
                        JObject item = new JObject();
                        item.Add("columns", line);
                        lines.Add(item);
                    }
                }
                else {
                    // A null list still yields one line with an empty columns array, while an
                    // empty non-null list yields an empty Lines array.
                    JArray line = new JArray();
                    JObject item = new JObject();
                    item.Add("columns", line);
                    lines.Add(item);
                }
                
                JObject cdsCall = new JObject();
                cdsCall.Add("Type", type);
                cdsCall.Add("Action_name", actionName);
                cdsCall.Add("Function_name", functionName);
                cdsCall.Add("CDS_server_name", DorsatecUtils.CdsServer);
                cdsCall.Add("CDS_user_name", DorsatecUtils.CdsUserName);
                cdsCall.Add("CDS_password", DorsatecUtils.CdsPassword);
                cdsCall.Add("CDS_database_id", databaseId);
                cdsCall.Add("Message", "");
                cdsCall.Add("Save_UpdateRow", updateRow);
                cdsCall.Add("Save_update_Row_string", updateRecord);
                cdsCall.Add("Search_type", searchType);
                cdsCall.Add("Search_Phrase", searchPhrase);
                cdsCall.Add("Search_ColumnID", searchColumn);
                cdsCall.Add("Search_Script", useScript);
                cdsCall.Add("Search_ScriptString", script);
                cdsCall.Add("Lines", lines);
                
                // The soap entry is added only when DorsatecUtils.SOAPServer is non-empty.
                if(!DorsatecUtils.SOAPServer.Equals("")) {
                    cdsCall.Add("soap", DorsatecUtils.SOAPServer);
                }
                
                // The request is serialized to text and sent as the string value of Object, so it
                // is JSON inside JSON; the reply is unwrapped the same way below.
                JObject arguments = new JObject();
                arguments.Add("Object", cdsCall.ToString());

                JObject response = JObject.Parse(DorsatecUtils.HttpRequest(integrationServer, arguments.ToString()));

                // Returns the reply's Object member as a string for the caller to parse; a reply
                // without that member gives null.
                return (string)response["Object"];
            }catch(Exception e) {
                JObject response = new JObject();
                response.Add("Error", true);
                response.Add("Message", e.Message);
                return response.ToString();
            }
        }
    }
}
