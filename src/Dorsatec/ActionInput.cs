/*
 * Text box that acts as one step in an action flow. init reads layout, limits and flags from a
 * property list and hooks the key, focus and text events. execute stops the flow and hands the box
 * to the user. Pressing Enter runs validate, then either resumes the panel at the following action
 * or jumps to a mismatch action. The value field caches the last validated, trimmed text that
 * getValue and addCallStack hand out, and focus changes switch the shared barcode reader on or
 * off.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Drawing;
using Newtonsoft.Json.Linq;
using Datalogic.API;
using System.Globalization;


namespace Dorsatec
{
    public class ActionInput : TextBox, Action
    {
        public String name;
        private JaltaRio.MainForm parent;
        private Boolean clearData;
        private int minCharacters;
        private int maxCharacters;
        private Boolean checkInput = false;
        private Boolean missmatchGotoEnabled;
        private String missmatchGoto;
        private String requiredPrefix;
        private String requiredPostfix;
        /// <summary>
        /// Counts of characters that validate strips from the front and the back of the text; zero
        /// or less strips nothing.
        /// </summary>
        private int deleteBegin;
        private int deleteEnd;
        private Boolean scan;
        private Boolean useSystemFormat = false;
        private Boolean upperCase = false;
        /// <summary>
        /// This is the configured read-only flag, and execute skips a box that has it. It is
        /// separate from the TextBox ReadOnly property, which notify and the Enter handler toggle.
        /// </summary>
        private Boolean readOnly = false;
        private Boolean transparent = false;
        /// <summary>
        /// Only decides whether a typed line feed is accepted. The control itself is created
        /// multiline, and only the password flag switches that off.
        /// </summary>
        private Boolean isMultiLine = false;
        private Boolean isVisible = true;
        private InputType inputType;
        /// <summary>
        /// Raised by setValue so that a programmatic Text change does not fire the change jump.
        /// </summary>
        private Boolean ignoreOnChange = false;
        public AppPanel appPanel;
        public ActionScreen screen;
        private Boolean changeGotoEnabled;
        private String changeGoto;

        /// <summary>
        /// Last text accepted past the type check, after trimming; it stays unchanged when the type
        /// check fails.
        /// </summary>
        String value = "";

        public ActionInput(JaltaRio.MainForm context)
        {
            parent = context;
            this.TabStop = false;
            this.BorderStyle = BorderStyle.None;
            this.Multiline = true;
            this.WordWrap = false;            
        }
        
        /// <summary>
        /// screen, parent and appPanel must be set first, because screen.freeEdits is read at the
        /// end and the handlers hooked here use appPanel. Calling init twice hooks each handler
        /// twice.
        /// </summary>
        public void init(List<String> properties)
        {
            parent.positionControl(this, properties);
            Width = parent.hPx(DorsatecUtils.asInteger("$0004", properties));
            Height = parent.vPx(DorsatecUtils.asInteger("$0003", properties));
            this.BackColor = DorsatecUtils.asColor("$0005", properties);
            transparent = DorsatecUtils.asBoolean("$0127", properties);
            minCharacters = DorsatecUtils.asInteger("$0013", properties);
            maxCharacters = DorsatecUtils.asInteger("$0012", properties);
            checkInput = DorsatecUtils.asBoolean("$0116", properties);
            missmatchGotoEnabled = DorsatecUtils.asBoolean("$0117", properties);
            missmatchGoto = DorsatecUtils.asString("$0118", properties);
            requiredPrefix = DorsatecUtils.asString("$0014", properties);
            requiredPostfix = DorsatecUtils.asString("$0015", properties);
            deleteBegin = DorsatecUtils.asInteger("$0016", properties);
            deleteEnd = DorsatecUtils.asInteger("$0017", properties);
            readOnly = DorsatecUtils.asBoolean("$0250", properties);
            clearData = DorsatecUtils.asBoolean("$0070", properties);
            scan = DorsatecUtils.asBoolean("$0123", properties);
            useSystemFormat = DorsatecUtils.asBoolean("$0159", properties);
            upperCase = DorsatecUtils.asBoolean("$0191", properties);
            changeGotoEnabled = DorsatecUtils.asBoolean("$0164", properties);
            changeGoto = DorsatecUtils.asString("$0165", properties);

            MaxLength = maxCharacters;
            if (DorsatecUtils.asBoolean("$0145", properties)) isMultiLine = true;
            KeyPress += new KeyPressEventHandler(ActionInput_KeyPress);
            GotFocus += new EventHandler(ActionInput_GotFocus);
            LostFocus += new EventHandler(ActionInput_LostFocus);
            TextChanged += new EventHandler(ActionInput_TextChanged);

            ForeColor = DorsatecUtils.asColor("$0008", properties);
            float f = parent.vPFont(this, DorsatecUtils.asInteger("$0006", properties));
            FontStyle fs = FontStyle.Regular;
            if (DorsatecUtils.asBoolean("$0007", properties)) fs = FontStyle.Bold;
            Font = new System.Drawing.Font("Arial", f, fs);

            switch (DorsatecUtils.asInteger("$0080", properties))
            {
                case 1: TextAlign = HorizontalAlignment.Right; break;
                case 2: TextAlign = HorizontalAlignment.Center; break;
                default: TextAlign = HorizontalAlignment.Left; break;
            }

            // The Alpha flag wins when both type flags are set; with neither, typing is not
            // filtered by type.
            if (DorsatecUtils.asBoolean("$0011", properties)) inputType = InputType.Alpha;
            else if (DorsatecUtils.asBoolean("$0010", properties)) inputType = InputType.Number;
            else inputType = InputType.AlphaNum;

            if (DorsatecUtils.asBoolean("$0124", properties))
            {
                Multiline = false;
                PasswordChar = '*';
            }

            // Outside free-edit screens the box stays locked until execute unlocks it, so the user
            // can type only when the flow reaches this step.
            if (!screen.freeEdits || readOnly) ReadOnly = true;
        }

        /// <summary>
        /// Fires on every text change, including each keystroke, the clear done in execute and a
        /// reset notification. It does not fire when setValue is the source or when no target is
        /// named.
        /// </summary>
        private void ActionInput_TextChanged(object sender, EventArgs e)
        {
            if (changeGotoEnabled && !ignoreOnChange && !changeGoto.Equals(""))
            {
                appPanel.goToAction(changeGoto);
                appPanel.run();
            }
        }

        /// <summary>
        /// A locked box passes focus back to the input that last took the flow, so the user cannot
        /// land on it. Otherwise the reader is enabled for scan boxes and disabled for all others.
        /// </summary>
        private void ActionInput_GotFocus(Object sender, EventArgs e)
        {
            if (ReadOnly)
            {
                if (DorsatecUtils.lastInput != null) DorsatecUtils.lastInput.Focus();
            }
            else if (scan)
            {
                DorsatecUtils.barcodeReader.enable_reader();
            }
            else
            {
                DorsatecUtils.barcodeReader.disable_reader();
            }
        }

        private void ActionInput_LostFocus(Object sender, EventArgs e)
        {
            if (!ReadOnly && scan)
            {
                DorsatecUtils.barcodeReader.disable_reader();
            }
        }


        /// <summary>
        /// A configured read-only or hidden box returns NEXT so the flow moves on. Otherwise the
        /// box is unlocked, recorded as lastInput, optionally cleared and selected, and STOP makes
        /// the flow wait for Enter in the key handler.
        /// </summary>
        public int execute()
        {
            appPanel.parent.hideWorkingDialog();
            if (readOnly || !isVisible) return ActionFlow.NEXT;
            if (!screen.freeEdits) this.ReadOnly = false;
            DorsatecUtils.lastInput = this;
            if (clearData) Text = "";
            Focus();
            SelectAll();

            return ActionFlow.STOP;
        }

        public string getName()
        {
            return name;
        }

        /// <summary>
        /// Calls validate only to refresh value and discards its message. The caller therefore gets
        /// the trimmed text even when a later check fails, or the previous value when the type
        /// check fails; the name argument is ignored.
        /// </summary>
        public string getValue(string name)
        {
            validate();
            return value;
        }

        /// <summary>
        /// Stores the value untrimmed and shows it without the change jump. The finally block
        /// clears the flag even if the assignment throws.
        /// </summary>
        public void setValue(string name, string value)
        {
            this.value = value;
            ignoreOnChange = true;
            try {
                Text = value;
            }
            finally
            {
                ignoreOnChange = false;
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
        /// ENABLE and DISABLE change only the TextBox ReadOnly property, not the readOnly field
        /// that execute checks. COLOR and TEXTCOLOR parse parameters as an integer, so non-numeric
        /// text throws FormatException. Unknown types are ignored.
        /// </summary>
        public void notify(int type, string parameters)
        {
            switch (type)
            {
                case Notify.NOTIFY_TYPE_RESET:
                    value = "";
                    Text = "";
                    break;
                case Notify.NOTIFY_TYPE_SHOW:
                    Visible = true;
                    isVisible = true;
                    break;
                case Notify.NOTIFY_TYPE_HIDE:
                    Visible = false;
                    isVisible = false;
                    break;
                case Notify.NOTIFY_TYPE_ENABLE:
                    ReadOnly = false;
                    break;
                case Notify.NOTIFY_TYPE_DISABLE:
                    ReadOnly = true;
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
        /// Adds the cached value under the key value without revalidating. JObject.Add throws if
        /// the item already has that key.
        /// </summary>
        public void addCallStack(Newtonsoft.Json.Linq.JObject stackItem)
        {
            stackItem.Add("value", value);
        }

        /// <summary>
        /// Returns an empty string on success, or the message of the first failed check. The order
        /// is type, then trimming, then the empty check, then length, prefix and postfix when
        /// checkInput is set. The length limits apply to the trimmed text.
        /// </summary>
        public string validate()
        {
            switch (inputType)
            {
                // Digits, the culture's decimal separator, comma, period and minus pass, and
                // anything else clears the box. The scan runs only when minCharacters is positive.
                case InputType.Number: if (minCharacters > 0)
                {
                    for (int i = 0; i < Text.Length; i++)
                        if (!char.IsDigit(this.Text[i]) && this.Text[i] != Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) && ",.-".IndexOf(this.Text[i]) == -1)
                        {
                            Text = "";
                            return "Insert number";
                        }
                }
                    break;
                case InputType.Alpha:
                    for (int i = 0; i < Text.Length; i++)
                        if (char.IsDigit(Text[i]))
                        {
                            return "No numbers allowed.";
                        }
                    break;
            }

            // value is set before the remaining checks, so a later failure still leaves the
            // trimmed text here.
            value = Text;

            // Trimming needs the text to be strictly longer than the count. Example: ABC12345X
            // with deleteBegin 3 and deleteEnd 1 gives 12345, while ABC with deleteBegin 3 stays
            // ABC.
            if (deleteBegin > 0)
            {
                if (value.Length > deleteBegin) value = value.Substring(deleteBegin);
            }
            if (deleteEnd > 0)
            {
                if (value.Length > deleteEnd) value = value.Substring(0, value.Length - deleteEnd);
            }

            if (value.Length == 0 && minCharacters > 0)
            {
                return "Insert something";
            }

            if (checkInput)
            {
                if (value.Length < minCharacters)
                    return "Insert at least " + Convert.ToString(minCharacters) + " characters.";
                if (value.Length > maxCharacters)
                    return "You can only insert " + Convert.ToString(maxCharacters) + " characters.";
                if (!requiredPrefix.Equals(""))
                {
                    if (!value.StartsWith(requiredPrefix))
                        return "Must start with " + requiredPrefix + ".";
                }
                if (!requiredPostfix.Equals(""))
                {
                    if (!value.EndsWith(requiredPostfix))
                        return "Must end with " + requiredPostfix + ".";
                }
            }

            return "";
        }

        private enum InputType
        {
            AlphaNum,
            Alpha,
            Number
        }


        private void ActionInput_KeyPress(object sender, KeyPressEventArgs e)
        {

            if (Text.Equals(Environment.NewLine))
                Text = "";

            // On a failed check the message is dropped. Without a mismatch target nothing happens,
            // and the key stays unhandled.
            if (e.KeyChar == (char)Keys.Enter)
            {
                String res = validate();
                if (!res.Equals(""))
                {
                    if (missmatchGotoEnabled)
                    {
                        appPanel.goToAction(missmatchGoto);
                        appPanel.run();
                    }
                }
                else
                {
                    // Success: the reader goes off, the box is relocked outside free-edit screens
                    // and focus moves to the main form. The panel is then placed on this action
                    // and advanced one step before running, so the flow resumes right after this
                    // input.
                    if (scan) DorsatecUtils.barcodeReader.disable_reader();
                    if (!screen.freeEdits) ReadOnly = true;
                    parent.Focus();
                    appPanel.goToAction(name);
                    appPanel.goToNextAction();
                    appPanel.run();
                    e.Handled = true;
                }
            }
            else
            {
                if (e.KeyChar == (char)29) return;

                if (e.KeyChar == '\n' && !isMultiLine)
                {
                    e.Handled = true;
                    return;
                }

                // The caret is captured before any selection is removed. The removal starts at
                // that same index, so pos stays valid for the insert.
                int pos = SelectionStart;

                if (e.KeyChar == (char)Keys.Back)
                {
                    e.Handled = false;
                    return;
                }

                switch (inputType)
                {
                    case InputType.Alpha:
                        if (!Char.IsControl(e.KeyChar) & !Char.IsLetter(e.KeyChar)) e.Handled = true;
                        if (upperCase && !e.Handled)
                        {
                            // Example: in the text abcd with b and c selected, pressing x gives
                            // aXd with the caret at 2.
                            if (SelectionLength > 0) Text = Text.Remove(SelectionStart, SelectionLength);
                            Text = Text.Insert(pos, ("" + Char.ToUpper(e.KeyChar)));
                            SelectionStart = pos + 1;
                            e.Handled = true;
                        }
                        break;
                    case InputType.AlphaNum:
                        // AlphaNum applies no filter. With upperCase, every key, control
                        // characters included, goes through the manual upper-case insert.
                        if (upperCase)
                        {
                            if (SelectionLength > 0) Text = Text.Remove(SelectionStart, SelectionLength);
                            Text = Text.Insert(pos, ("" + Char.ToUpper(e.KeyChar)));                            
                            SelectionStart = pos + 1;
                            e.Handled = true;
                        }
                        break;
                    case InputType.Number:
                        if (e.KeyChar == ',' | e.KeyChar == '.' | e.KeyChar == '-')
                        {
                            e.Handled = false;
                            break;
                        }
                        if (!Char.IsControl(e.KeyChar) & !Char.IsDigit(e.KeyChar)) e.Handled = true;
                        break;
                }
            }
        }

    }
}
