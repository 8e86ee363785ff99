/*
 * Shows a message or input dialog and branches on the answer. init reads the dialog type, the text
 * source and two jump targets. execute picks the text, shows the modal dialog chosen by dialogType
 * and calls appPanel.goToAction with goToTrue or goToFalse. Type 5 collects typed input, which
 * other actions read back through getValue.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using JaltaRio;

namespace Dorsatec
{
    /// <summary>
    /// Message Box Action.
    /// </summary>
    class ActionDialog : Action
    {
        private MainForm parent;

        public string name;
        public AppPanel appPanel;
        public ActionScreen screen;

        private bool useActionValue;
        private string goToTrue;
        private string goToFalse;
        private int dialogType;
        private string actionValue = "";
        private string staticValue = "";
        /// <summary>
        /// Holds the last input-box entry. Only type 5 writes it, so other types leave the previous
        /// value in place.
        /// </summary>
        string value = "";

        public ActionDialog(MainForm context)
        {
            parent = context;
        }

        public void init(List<string> properties)
        {
            dialogType = DorsatecUtils.asInteger("$0257", properties);

            useActionValue = DorsatecUtils.asBoolean("$0045", properties);
            actionValue = DorsatecUtils.asString("$0047", properties);
            staticValue = DorsatecUtils.asString("$0046", properties);

            goToTrue = DorsatecUtils.asString("$0055", properties);
            goToFalse = DorsatecUtils.asString("$0056", properties);
        }

        public int execute()
        {
            // This runs before the modal box so the prompt does not appear with the working dialog
            // still up.
            parent.hideWorkingDialog();
            string sText;
            // The text is resolved at run time, from the named action's current value or from the
            // fixed string read in init.
            if (useActionValue)
                sText = appPanel.getActionValue(actionValue);
            else
                sText = staticValue;

            // Types 1 and 2 branch on the answer. Types 3 and 4 and any unknown type show a single
            // OK box and always take goToTrue.
            switch (dialogType)
            {
                case 1:
                    if (MessageBox.Show(sText, "Question", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                        appPanel.goToAction(goToTrue);
                    else
                        appPanel.goToAction(goToFalse);
                    break;
                case 2:
                    if (MessageBox.Show(sText, "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        appPanel.goToAction(goToTrue);
                    else
                        appPanel.goToAction(goToFalse);
                    break;
                case 3:
                    MessageBox.Show(sText, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    appPanel.goToAction(goToTrue);
                    break;
                case 4:
                    MessageBox.Show(sText, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    appPanel.goToAction(goToTrue);
                    break;
                case 5:
                    // The value is reset first, so a cancelled input leaves getValue returning an
                    // empty string.
                    value = "";
                    InputBoxForm form = new InputBoxForm();
                    form.setText(sText);
                    if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        value = form.getValue();
						appPanel.goToAction(goToTrue);
					}
					else
                        appPanel.goToAction(goToFalse);
                    // The form is disposed on both paths, after the jump target has been chosen.
                    form.Dispose();

                    break;
                default:
                    MessageBox.Show(sText, "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    appPanel.goToAction(goToTrue);
                    break;
            }

            return ActionFlow.CONTINUE ;
        }

        // Action interface

        public string getName()
        {
            return name;
        }

        public string getValue(string name)
        {
            // Returns the stored input, whatever name is passed.
            return value;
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
