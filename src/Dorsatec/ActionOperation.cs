/*
 * Runs one configurable step of an action flow: it copies, measures, edits or computes text and
 * numbers, queries or changes tables, looks up values, signals other actions, exports data or
 * waits for a barcode, and then stores the result under a named target. `init` reads the property
 * list once and picks an operation code plus only the settings that operation needs. `execute`
 * then branches on that code, builds a result string and writes it either into this action's own
 * `value` or into another action through `appPanel`. Remote tables go through `makeCdsRequest`,
 * which writes its result itself, and a scan pauses the flow until `onScanned` resumes it. `name`,
 * `appPanel` and `init` must all be set before `execute` runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.SQLite;
using Dorsatec;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Data;
using RPNExpression;
using Datalogic.PowerScan;

namespace Dorsatec {
    /// <summary>
    /// Acts both as a flow action and as the receiver of scanner input. Its own `value` changes
    /// only through `setValue` and the reset notification. Every other result goes to the action
    /// named by `sendResultTo`.
    /// </summary>
    public class ActionOperation:Dorsatec.Action, ScanInterface {

        /// <summary>
        /// Operation codes stored in `operation`. Codes 13, 14, 15, 26 and 99 are never chosen by
        /// the name or flag fallbacks in `init`, so a configuration reaches them only through the
        /// numeric operation property.
        /// </summary>
        public const int OPERATION_NONE = 0;
        public const int OPERATION_TEXT_SIZE = 1;
        public const int OPERATION_MATH = 2; // + - * /
        public const int OPERATION_TEXT = 3; // Add, Delete
        public const int OPERATION_TEXT_COPY = 4;
        public const int OPERATION_TABLE = 5; // Export, Delete
        public const int OPERATION_ROW = 6; // Delete, Nom rows
        public const int OPERATION_COLUMN = 7; // Sum, Min, Max, Avg
        public const int OPERATION_SETTING = 8;
        public const int OPERATION_EXPRESSION = 9; // Expression evaluation
        public const int OPERATION_TRANSLATE = 10;
        public const int OPERATION_BARCODE = 11;
        public const int OPERATION_PARAMETER = 12; //Get parameter from startup.json
        public const int OPERATION_SPEECH_TO_TEXT = 13;
        public const int OPERATION_OCR = 14;
        public const int OPERATION_DOWNLOAD = 15;
        public const int OPERATION_SCAN = 16;
        public const int OPERATION_REGEX = 17;
        public const int OPERATION_CLEAR = 18;
        public const int OPERATION_SHOW = 19;
        public const int OPERATION_HIDE = 20;
        public const int OPERATION_ENABLE = 21;
        public const int OPERATION_DISABLE = 22;
        public const int OPERATION_COLOR = 23;
        public const int OPERATION_TEXTCOLOR = 24;
        public const int OPERATION_SETVALUES = 25;
        public const int OPERATION_EXPORT = 26;
        public const int OPERATION_REFRESH = 27;
        public  const int OPERATION_CHANGE_CDS = 99;

        /// <summary>
        /// Choose how `textStart` and `textEnd` are counted: 1-based and inclusive, either from the
        /// first character or from the last one.
        /// </summary>
        public const int TEXT_FROM_BEGINING = 0;
        public const int TEXT_FROM_END = 1;

        /// <summary>
        /// Returned by `getName`. `execute` compares it with `sendResultTo`, the old CDS request
        /// passes it along, and `onScanned` uses it to move the flow back to this action.
        /// </summary>
        public string name;
        /// <summary>
        /// Gives access to other actions' values, tables and variables, and to flow navigation. It
        /// must be assigned before `execute` or `onScanned` runs.
        /// </summary>
        public AppPanel appPanel;
        public ActionScreen screen;
        /// <summary>
        /// Main form that supplies the SQLite connection, folder paths, error reporting and the
        /// working dialog.
        /// </summary>
        private JaltaRio.MainForm parent;
        //
        private string columnName = "";
        /// <summary>
        /// Each flag decides whether the matching `getValueN` reads the current value of the action
        /// named in `actionValueN` (true) or returns the literal `staticValueN` (false).
        /// </summary>
        private bool useActionValue1 = false;
        private bool useActionValue2 = false;
        private bool useActionValue3 = false;
        private string staticValue1 = "";
        private string staticValue2 = "";
        private string staticValue3 = "";
        /// <summary>
        /// Name of the action that receives the result. Empty means the result is dropped, and this
        /// action's own name means the result goes to `value`.
        /// </summary>
        private string sendResultTo = "";
        /// <summary>
        /// Display name of the table used by table, row and column operations. It is resolved
        /// through `appPanel.tableByName` each time it is used.
        /// </summary>
        private string tableName;
        private string actionValue1;
        private string actionValue2;
        private string actionValue3;
        /// <summary>
        /// Stays at -1 when `init` finds neither a numeric code nor a recognised name or flag. No
        /// branch matches -1, so `execute` then does nothing and returns NEXT.
        /// </summary>
        private int operation = OPERATION_NONE;
        /// <summary>
        /// This action's own result. `getValue` returns it, a reset notification with "op" clears
        /// it, and `addCallStack` records it.
        /// </summary>
        private string value = "";
        private string actionOperation = "";
        /// <summary>
        /// Sub-operator whose allowed strings depend on `operation`, e.g. "+" for math, "Delete"
        /// for text or "Sum" for column. `execute` throws on an unknown sub-operator for math,
        /// text, row and column.
        /// </summary>
        private string aoperator;
        private string expression = "";
        private bool useNameToOperateOn = false;
        private bool showDialog = true;
        /// <summary>
        /// `textFrom` selects the direction, and `textStart` and `textEnd` are 1-based inclusive
        /// positions counted in that direction.
        /// </summary>
        private int textFrom;
        private int textStart;
        private int textEnd;
        /// <summary>
        /// Semicolon-separated list of action or variable names, split by `DorsatecUtils.getList2`.
        /// </summary>
        private string actionToOperateOn;
        /// <summary>
        /// Name of another action whose dataset serves as the lookup, copy or export source.
        /// </summary>
        private string search;
        /// <summary>
        /// `exportHeader` writes field names first, but only into a new file. `overwrite` deletes
        /// an existing file before writing instead of appending to it.
        /// </summary>
        private bool exportHeader;
        private bool overwrite;
        /// <summary>
        /// `ignoreError` suppresses the error report, `stopOnError` ends the flow, and `goToError`
        /// names the action to jump to when the flow does not stop.
        /// </summary>
        private bool ignoreError;
        private bool stopOnError;
        private string goToError;

        /// <summary>
        /// Stores only the main form. All configuration comes later from `init`.
        /// </summary>
        public ActionOperation(JaltaRio.MainForm context) {
            parent = context;
        }

        /// <summary>
        /// Each value is looked up by its property key in `properties`. Which settings are read
        /// depends on the operation chosen in the first half of the method.
        /// </summary>
        public void init(List<string> properties) {
            // `showDialog` starts as true and is replaced only when the property is present with a
            // non-empty string.
            if(!DorsatecUtils.asString("$0166", properties).Equals("")) {
                showDialog = DorsatecUtils.asBoolean("$0166", properties);
            }
            ignoreError = DorsatecUtils.asBoolean("$0217", properties);
            // The third argument, true, mirrors the -1 fallback used for the operation code below.
            stopOnError = DorsatecUtils.asBoolean("$0253", properties, true);
            goToError = DorsatecUtils.asString("$0241", properties);
            // A numeric code takes priority. The code treats -1 as "no code given" and falls back
            // to an operation name and then to boolean flags.
            operation = DorsatecUtils.asInteger("$0269", properties, -1);
            if(operation == -1) {
                actionOperation = DorsatecUtils.asString("$0144", properties);
                // Both "Nothing" and an empty name fall through to the flag chain. A name not
                // listed here leaves `operation` at -1.
                if(!actionOperation.Equals("Nothing") && !actionOperation.Equals("")) {
                    if(actionOperation.Equals("Show")) {
                        operation = OPERATION_SHOW;
                    } else if(actionOperation.Equals("Hide")) {
                        operation = OPERATION_HIDE;
                    } else if(actionOperation.Equals("Enable")) {
                        operation = OPERATION_ENABLE;
                    } else if(actionOperation.Equals("Disable")) {
                        operation = OPERATION_DISABLE;
                    } else if(actionOperation.Equals("Color")) {
                        operation = OPERATION_COLOR;
                    } else if(actionOperation.Equals("TextColor")) {
                        operation = OPERATION_TEXTCOLOR;
                    } else if(actionOperation.Equals("Clear")) {
                        operation = OPERATION_CLEAR;
                    } else if(actionOperation.Equals("SetValues")) {
                        operation = OPERATION_SETVALUES;
                    } else if(actionOperation.Equals("Refresh")) {
                        operation = OPERATION_REFRESH;
                    }
                } else {
                    // The first flag that is true wins, in this order. If none is set, `operation`
                    // stays -1; one flag explicitly selects OPERATION_NONE.
                    if(DorsatecUtils.asBoolean("$0038", properties)) {
                        operation = OPERATION_TEXT_SIZE;
                    } else if(DorsatecUtils.asBoolean("$0033", properties)) {
                        operation = OPERATION_MATH;
                    } else if(DorsatecUtils.asBoolean("$0035", properties)) {
                        operation = OPERATION_TEXT;
                    } else if(DorsatecUtils.asBoolean("$0039", properties)) {
                        operation = OPERATION_TEXT_COPY;
                    } else if(DorsatecUtils.asBoolean("$0095", properties)) {
                        operation = OPERATION_TABLE;
                    } else if(DorsatecUtils.asBoolean("$0097", properties)) {
                        operation = OPERATION_ROW;
                    } else if(DorsatecUtils.asBoolean("$0099", properties)) {
                        operation = OPERATION_COLUMN;
                    } else if(DorsatecUtils.asBoolean("$0167", properties)) {
                        operation = OPERATION_EXPRESSION;
                    } else if(DorsatecUtils.asBoolean("$0268", properties)) {
                        operation = OPERATION_REGEX;
                    } else if(DorsatecUtils.asBoolean("$0185", properties)) {
                        operation = OPERATION_SETTING;
                    } else if(DorsatecUtils.asBoolean("$0189", properties)) {
                        operation = OPERATION_PARAMETER;
                    } else if(DorsatecUtils.asBoolean("$0256", properties)) {
                        operation = OPERATION_SCAN;
                    } else if(DorsatecUtils.asBoolean("$0183", properties)) {
                        operation = OPERATION_TRANSLATE;
                    } else if(DorsatecUtils.asBoolean("$0186", properties)) {
                        operation = OPERATION_BARCODE;
                    } else if(DorsatecUtils.asBoolean("$0037", properties)) {
                        operation = OPERATION_NONE;
                    }
                }
            }
            // Each branch reads only the settings for one code. Settings it skips keep their field
            // initialisers: "" for static values and `sendResultTo`, false for the flags, and null
            // for the `actionValueN` names and `tableName`.
            if(operation == OPERATION_NONE) {
                sendResultTo = DorsatecUtils.asString("$0029", properties);
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties);
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties);
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties);
                }
            } else if(operation == OPERATION_TEXT_SIZE) {
                sendResultTo = DorsatecUtils.asString("$0029", properties);
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties);
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties);
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties);
                }
            } else if(operation == OPERATION_MATH) {
                sendResultTo = DorsatecUtils.asString("$0029", properties);
                // For math, `aoperator` holds one of the symbols or words tested in `execute`
                // ("+", "-", "*", "/", "div", "mod", "ceil" and so on).
                aoperator = DorsatecUtils.asString("$0034", properties);
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties); 
                }
                useActionValue2 = DorsatecUtils.asBoolean("$0042", properties); 
                if(useActionValue2) {
                    actionValue2 = DorsatecUtils.asString("$0044", properties);
                } else {
                    staticValue2 = DorsatecUtils.asString("$0043", properties);
                }
            } else if(operation == OPERATION_TEXT) {
                sendResultTo = DorsatecUtils.asString("$0029", properties);
                // Text operations read the second value pair as well, because "Add" joins value 1
                // and value 2.
                aoperator = DorsatecUtils.asString("$0036", properties); 
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties);
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties);
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties);
                }

                useActionValue2 = DorsatecUtils.asBoolean("$0042", properties);
                if(useActionValue2) {
                    actionValue2 = DorsatecUtils.asString("$0044", properties);
                } else {
                    staticValue2 = DorsatecUtils.asString("$0043", properties);
                }
                // A true flag makes `textStart`/`textEnd` count from the end of the text.
                // Otherwise they count from the beginning.
                if(DorsatecUtils.asBoolean("$0115", properties)) { 
                    textFrom = TEXT_FROM_END; 
                } else { 
                    textFrom = TEXT_FROM_BEGINING; 
                }
                textStart = DorsatecUtils.asInteger("$0040", properties); 
                textEnd = DorsatecUtils.asInteger("$0041", properties); 
            } else if(operation == OPERATION_TEXT_COPY) {
                sendResultTo = DorsatecUtils.asString("$0029", properties);
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties);
                }
                // The same direction and position settings as the text operation, used here to
                // copy a range instead of deleting it.
                if(DorsatecUtils.asBoolean("$0115", properties)) { textFrom = TEXT_FROM_END; } else { textFrom = TEXT_FROM_BEGINING; }
                textStart = DorsatecUtils.asInteger("$0040", properties); 
                textEnd = DorsatecUtils.asInteger("$0041", properties); 
            } else if(operation == OPERATION_TABLE) {
                // Table operations use the third value pair as the export file name, together with
                // the header and overwrite flags.
                aoperator = DorsatecUtils.asString("$0096", properties); 
                tableName = DorsatecUtils.asString("$0093", properties); 
                exportHeader = DorsatecUtils.asBoolean("$0240", properties); 
                overwrite = DorsatecUtils.asBoolean("$0258", properties);
                useActionValue3 = DorsatecUtils.asBoolean("$0235", properties);
                if(useActionValue3) {
                    actionValue3 = DorsatecUtils.asString("$0237", properties);
                } else {
                    staticValue3 = DorsatecUtils.asString("$0236", properties);
                }
            } else if(operation == OPERATION_ROW) {
                aoperator = DorsatecUtils.asString("$0098", properties); 
                tableName = DorsatecUtils.asString("$0093", properties); 
                // Unlike the other branches, this one reads both the action name and the static
                // value regardless of the flag, and `getValue1` chooses between them later.
                useActionValue1 = DorsatecUtils.asBoolean("$0102", properties); 
                actionValue1 = DorsatecUtils.asString("$0103", properties); 
                staticValue1 = DorsatecUtils.asString("$0101", properties); 
                // Only "Num of Rows" produces a value. For the delete operators `sendResultTo`
                // stays "", so `execute` writes nothing.
                if(aoperator.Equals("Num of Rows")) {
                    sendResultTo = DorsatecUtils.asString("$0105", properties); 
                }
            } else if(operation == OPERATION_COLUMN) {
                // Column results use a different property key for the target than the general
                // result target used by most operations.
                sendResultTo = DorsatecUtils.asString("$0105", properties); 
                aoperator = DorsatecUtils.asString("$0100", properties); 
                tableName = DorsatecUtils.asString("$0093", properties); 
                columnName = DorsatecUtils.asString("$0104", properties); 
            } else if(operation == OPERATION_SETTING) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
                // For settings, `search` names the action whose dataset acts as a key/value table.
                // Value 1 is the key and value 2 is the default used when the key is not found.
                search = DorsatecUtils.asString("$0184", properties); 
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties); 
                }

                useActionValue2 = DorsatecUtils.asBoolean("$0042", properties); 
                if(useActionValue2) { 
                    actionValue2 = DorsatecUtils.asString("$0044", properties);
                } else {
                    staticValue2 = DorsatecUtils.asString("$0043", properties);
                }
            } else if(operation == OPERATION_EXPRESSION) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
                // For expressions, `expression` is passed to `appPanel.CalcExpression` at run
                // time.
                expression = DorsatecUtils.asString("$0168", properties); 
            } else if(operation == OPERATION_TRANSLATE) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
                search = DorsatecUtils.asString("$0184", properties); 
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties); 
                }
            } else if(operation == OPERATION_BARCODE) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties); 
                }
            } else if(operation == OPERATION_PARAMETER) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties); 
                }
            } else if(operation == OPERATION_SPEECH_TO_TEXT) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
            } else if(operation == OPERATION_OCR) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
            } else if(operation == OPERATION_DOWNLOAD) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties); 
                }
            } else if(operation == OPERATION_SCAN) {
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
            } else if(operation == OPERATION_REGEX) { 
                sendResultTo = DorsatecUtils.asString("$0029", properties); 
                // For regex, `expression` holds the pattern, and only the second value pair
                // supplies the text to test.
                expression = DorsatecUtils.asString("$0168", properties); 
                useActionValue2 = DorsatecUtils.asBoolean("$0042", properties); 
                if(useActionValue2) {
                    actionValue2 = DorsatecUtils.asString("$0044", properties); 
                } else {
                    staticValue2 = DorsatecUtils.asString("$0043", properties); 
                }
            } else if(operation == OPERATION_CLEAR) { 
                // Show, hide, enable, disable, clear and refresh all read the same two settings:
                // the name list and whether each entry is an indirection.
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
            } else if(operation == OPERATION_SHOW) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
            } else if(operation == OPERATION_HIDE) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
            } else if(operation == OPERATION_ENABLE) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
            } else if(operation == OPERATION_DISABLE) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
            } else if(operation == OPERATION_COLOR) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
                // For color, the static value is stored as the decimal string of an integer
                // property. The action-value path may instead hold a "#..." string, which
                // `getColor` converts.
                useActionValue1 = DorsatecUtils.asBoolean("$0169", properties);
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0170", properties);
                } else {
                    staticValue1 = Convert.ToString(DorsatecUtils.asInteger("$0005", properties));
                }
            } else if(operation == OPERATION_TEXTCOLOR) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
                useActionValue1 = DorsatecUtils.asBoolean("$0169", properties);
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0170", properties);
                } else {
                    staticValue1 = Convert.ToString(DorsatecUtils.asInteger("$0005", properties));
                }
            } else if(operation == OPERATION_SETVALUES) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                // For set values, `actionToOperateOn` holds the list of parameters to fill and
                // `search` names the action whose current record supplies them.
                search = DorsatecUtils.asString("$0184", properties);
            } else if(operation == OPERATION_EXPORT) {
                // Export reads a result target because `execute` stores the export file name in
                // `result`, so that name is written to `sendResultTo`.
                sendResultTo = DorsatecUtils.asString("$0029", properties);
                search = DorsatecUtils.asString("$0184", properties);
                exportHeader = DorsatecUtils.asBoolean("$0240", properties);
                overwrite = DorsatecUtils.asBoolean("$0258", properties);
                useActionValue3 = DorsatecUtils.asBoolean("$0235", properties);
                if(useActionValue3) {
                    actionValue3 = DorsatecUtils.asString("$0237", properties);
                } else {
                    staticValue3 = DorsatecUtils.asString("$0236", properties);
                }
            } else if(operation == OPERATION_REFRESH) { 
                actionToOperateOn = DorsatecUtils.asString("$0143", properties);
                useNameToOperateOn = DorsatecUtils.asBoolean("$0172", properties);
            } else if(operation == OPERATION_CHANGE_CDS) { 
                // Reads all three value pairs.
                useActionValue1 = DorsatecUtils.asBoolean("$0030", properties); 
                if(useActionValue1) {
                    actionValue1 = DorsatecUtils.asString("$0032", properties); 
                } else {
                    staticValue1 = DorsatecUtils.asString("$0031", properties); 
                }
                useActionValue2 = DorsatecUtils.asBoolean("$0042", properties); 
                if(useActionValue2) {
                    actionValue2 = DorsatecUtils.asString("$0044", properties); 
                } else {
                    staticValue2 = DorsatecUtils.asString("$0043", properties); 
                }
                useActionValue3 = DorsatecUtils.asBoolean("$0235", properties); 
                if(useActionValue3) {
                    actionValue3 = DorsatecUtils.asString("$0237", properties); 
                } else {
                    staticValue3 = DorsatecUtils.asString("$0236", properties); 
                }
            }
        }

        /// <summary>
        /// Returns NEXT normally or after operations that return early. It returns STOP for a scan,
        /// for an AssertException and for other errors when `stopOnError` is set, and CONTINUE
        /// after jumping to `goToError`. Early returns skip the result step at the end.
        /// </summary>
        public int execute() {
            try {
                string result = "";
                // OPERATION_NONE simply copies value 1 to the target.
                if(operation == OPERATION_NONE) {
                    result = getValue1();
                } else if(operation == OPERATION_TEXT_SIZE) {
                    // Length in characters of value 1, as a decimal string, e.g. "hello" gives
                    // "5".
                    result = Convert.ToString(getValue1().Length);
                } else if(operation == OPERATION_MATH) {
                    string v1 = getValue1();
                    string v2 = getValue2();
                    // Empty operands count as "0", so an empty field adds or multiplies like zero.
                    if(v1.Equals("")) {
                        v1 = "0";
                    }
                    if(v2.Equals("")) {
                        v2 = "0";
                    }

                    // Integer output happens only when both operand strings pass `isInt` and the
                    // operator is not "/". For example "7","2" with "+" gives "9", with "/" gives
                    // "3.5", and "7.5","2" with "+" gives "9.5".
                    bool isInt = DorsatecUtils.isInt(v1) && DorsatecUtils.isInt(v2);
                    double r = 0;
                    if(aoperator.Equals("+")) {
                        r = DorsatecUtils.StrToNum(v1) + DorsatecUtils.StrToNum(v2);
                    } else if(aoperator.Equals("-")) {
                        r = DorsatecUtils.StrToNum(v1) - DorsatecUtils.StrToNum(v2);
                    } else if(aoperator.Equals("*")) {
                        r = DorsatecUtils.StrToNum(v1) * DorsatecUtils.StrToNum(v2);
                    } else if(aoperator.Equals("/")) {
                        isInt = false;
                        r = DorsatecUtils.StrToNum(v1) / DorsatecUtils.StrToNum(v2);
                    } else if(aoperator.Equals("div")) {
                        r = (int)DorsatecUtils.StrToNum(v1) / (int)DorsatecUtils.StrToNum(v2);
                    } else if(aoperator.Equals("mod")) {
                        r = (int)DorsatecUtils.StrToNum(v1) % (int)DorsatecUtils.StrToNum(v2);
                   } else if(aoperator.Equals("ceil")) {
                        r = Math.Ceiling(DorsatecUtils.StrToNum(v1));
                   } else if(aoperator.Equals("floot")) {
                        r = Math.Floor(DorsatecUtils.StrToNum(v1));
                    } else {
                        // Unknown operators throw. The generic handler turns this into an error
                        // report and the stop-or-jump behaviour.
                        throw new Exception("Unknown operator >"+aoperator+"< for math operation.");
                    }
                    if(isInt) { 
                        result = Convert.ToString((int)r); 
                    } else { 
                        result = Convert.ToString(r); 
                    }
                } else if(operation == OPERATION_TEXT) {
                    if(aoperator.Equals("Add")) {
                        result = getValue1() + getValue2();
                    } else if(aoperator.Equals("Delete")) {
                        // Deletes the inclusive 1-based range `textStart`..`textEnd`. From the
                        // beginning, "ABCDEFG" with 3..5 gives Substring(0,2) "AB" +
                        // Substring(5,2) "FG" = "ABFG".
                        string fullText = getValue1(); 
                        if(textFrom == TEXT_FROM_BEGINING) {
                            if(textStart > 1) {
                                result = fullText.Substring(0, textStart-1) + fullText.Substring(textEnd, fullText.Length-textEnd);
                            } else {
                                result = fullText.Substring(textEnd, fullText.Length-textEnd);
                            }
                        } else if(textFrom == TEXT_FROM_END) {
                            if(textStart > 1) {
                                result = fullText.Substring(0, fullText.Length-textEnd) + fullText.Substring(fullText.Length-textStart+1, textStart-1);
                            } else {
                                result = fullText.Substring(0, fullText.Length-textEnd);
                            }
                        }
                    } else {
                        throw new Exception("Unknown operator >"+aoperator+"< for text operation.");
                    }
                } else if(operation == OPERATION_TEXT_COPY) {
                    // Copies the inclusive 1-based range. "ABCDEFG" with 3..5 from the beginning
                    // gives len 3 and "CDE". With 3..10, len 8 would run past the end, so it is
                    // cut to 7-3+1 = 5 and gives "CDEFG".
                    string fullText = getValue1(); 
                    if(textFrom == TEXT_FROM_BEGINING) {
                        int len = textEnd - textStart + 1;
                        if(textStart-1+len > fullText.Length) {
                            len = fullText.Length - textStart + 1;
                        }
                        result = fullText.Substring(textStart-1, len);
                    } else if(textFrom == TEXT_FROM_END) {
                        // From the end, `textEnd` is capped at the length. "ABCDEFG" with 2..4
                        // gives Substring(7-4=3, 4-2+1=3) = "DEF". Only the end is clipped, so a
                        // start past the length still throws.
                        int to = textEnd;
                        if(to > fullText.Length) {
                           to = fullText.Length;
                        }
                        result = fullText.Substring(fullText.Length-to, to - textStart + 1);
                    }
                } else if(operation == OPERATION_TABLE) {
                    if(aoperator.Equals("Delete")) {
                        RapTable actionTable = appPanel.tableByName(tableName);
                        // `getTableName` maps the table object to the name of its SQLite table.
                        // That name is inserted directly into the SQL text.
                        String tbName = DorsatecUtils.getTableName(actionTable, appPanel);
                        String sqlQuery = "DROP TABLE "+tbName; 
                        // A failing DROP is swallowed, so deleting a table that does not exist is
                        // not an error. The notify below runs in both cases.
                        try {
                            SQLiteCommand command = new SQLiteCommand(sqlQuery, parent.DBConnection); 
                            command.ExecuteNonQuery();
                        } catch(Exception) {
                        } 
                        appPanel.notify(Notify.NOTIFY_TYPE_REFRESH_TABLE_VARIABLES, tableName, null); // Refresh variables for this table
                    } else if(aoperator.Equals("Export")) {
                        // Export uses the third value pair as the file name. An empty name skips
                        // the export but still writes "" to the target.
                        if(useActionValue3) {
                            result = appPanel.getActionValue(actionValue3);
                        } else {
                            result = staticValue3;
                        }
                        if(!result.Equals("")) {
                            RapTable rsTable = appPanel.tableByName(tableName);
                            // Only file-backed tables are written here, through
                            // `exportLocalTable`. `exportFilePath` throws first if the name
                            // resolves outside the export folder.
                            if(rsTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || rsTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                                string fileName = exportFilePath(result);
                                DorsatecUtils.exportLocalTable(parent, appPanel, rsTable, fileName, exportHeader, overwrite);
                            } else {
                                // For server tables
                            }
                        }
                    } 
                } else if(operation == OPERATION_ROW) { 
                    RapTable actionTable = appPanel.tableByName(tableName);
                    String tbName = DorsatecUtils.getTableName(actionTable, appPanel);
                    if(aoperator.Equals("Num of Rows")) {
                        // File-backed tables are counted with local SQL. Other tables use
                        // `makeCdsRequest`, which writes the target itself, so the method returns
                        // NEXT at once and skips the common result step.
                        if(actionTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || actionTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                            if(!parent.tableExists(tbName)) { // If import CSV in server mode, table creation is delayed, so if it does not exist we can shortcut
                                result = "0";
                            } else {
                                String sqlQuery = "SELECT COUNT(*) AS ResultCol FROM "+tbName; 
                                result = returnSqlResult(sqlQuery);
                            }
                        } else {
                            makeCdsRequest("Fetching num of rows...", "numrows", "NumRows", "");
                            return ActionFlow.NEXT;
                        }
                    } else if(aoperator.Equals("Delete Single Row")) {
                        // Deletes locally for file-backed or offline tables, matching the ItemNom
                        // column against value 1 through a bound parameter.
                        if(actionTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || actionTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE || actionTable.offline) {
                            String sqlQuery = "DELETE FROM "+tbName+ " WHERE ItemNom = @itemNom"; 
                            SQLiteCommand command = new SQLiteCommand(sqlQuery, parent.DBConnection); 
                            command.Parameters.AddWithValue("@itemNom", getValue1());
                            command.ExecuteNonQuery();
                        } else {
                            // For server table
                        }
                    } else if(aoperator.Equals("Delete All Rows")) { 
                        // Runs against the local SQLite table whatever the table type.
                        String sqlQuery = "DELETE FROM "+tbName; 
                        SQLiteCommand command = new SQLiteCommand(sqlQuery, parent.DBConnection); 
                        command.ExecuteNonQuery();
                    } else {
                        throw new Exception("Unknown operator >"+aoperator+"< for row operation.");
                    }
                } else if(operation == OPERATION_COLUMN) {
                        // Maps the configured display name to the table's local column name before
                        // any operator is chosen, so every column operator needs a matching field.
                        RapTable actionTable = appPanel.tableByName(tableName);
                        String tbName = DorsatecUtils.getTableName(actionTable, appPanel);
                        String clmName = actionTable.findFieldByDisplayName(columnName).localName;
                    // Each aggregate follows the same pattern. A local table that does not exist
                    // yet counts as "0", an existing local table is queried through
                    // `returnSqlResult`, and a remote table is delegated to `makeCdsRequest`.
                    if(aoperator.Equals("Sum")) {
                        if(actionTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || actionTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                            if(!parent.tableExists(tbName)) { 
                                result = "0";
                            } else {
                                String sqlQuery = "SELECT SUM("+clmName+") AS ResultCol FROM "+tbName;
                                result = returnSqlResult(sqlQuery);
                            }
                        } else {
                            makeCdsRequest("Fetching sum...", "sum", "Sum", "");
                            return ActionFlow.NEXT;
                        }
                    } else if(aoperator.Equals("Min")) {
                        if(actionTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || actionTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                            if(!parent.tableExists(tbName)) { 
                                result = "0";
                            } else {
                                String sqlQuery = "SELECT MIN("+clmName+") AS ResultCol FROM "+tbName;
                                result = returnSqlResult(sqlQuery);
                            }
                        } else {
                            makeCdsRequest("Fetching min...", "min", "Min", "");
                            return ActionFlow.NEXT;
                        }
                    } else if(aoperator.Equals("Max")) {
                        if(actionTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || actionTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                            if(!parent.tableExists(tbName)) { 
                                result = "0";
                            } else {
                                String sqlQuery = "SELECT MAX("+clmName+") AS ResultCol FROM "+tbName;
                                result = returnSqlResult(sqlQuery);
                            }
                        } else {
                            makeCdsRequest("Fetching max...", "max", "Max", "");
                            return ActionFlow.NEXT;
                        }
                    } else if(aoperator.Equals("Average")) {
                        if(actionTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || actionTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                            if(!parent.tableExists(tbName)) { 
                                result = "0";
                            } else {
                                String sqlQuery = "SELECT AVG("+clmName+") AS ResultCol FROM "+tbName;
                                result = returnSqlResult(sqlQuery);
                            }
                        } else {
                            makeCdsRequest("Fetching average...", "average", "Average", "");
                            return ActionFlow.NEXT;
                        }
                    } else if(aoperator.Equals("Count distinct")) {
                        if(actionTable.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || actionTable.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                            if(!parent.tableExists(tbName)) { 
                                result = "0";
                            } else {
                                // Counts the distinct values by selecting DISTINCT in a subquery
                                // and counting its rows.
                                String sqlQuery = "SELECT COUNT(*) as ResultCol FROM (SELECT DISTINCT "+clmName+" FROM "+tbName +")";
                                result = returnSqlResult(sqlQuery);
                            }
                        } else {
                            makeCdsRequest("Fetching distinct...", "distinct", "Distinct", "");
                            return ActionFlow.NEXT;
                        }
                    } else {
                        throw new Exception("Unknown operator >"+aoperator+"< for column operation.");
                    }
                } else if(operation == OPERATION_SETTING) { 
                        // Key/value lookup: asks the named action's dataset to locate value 1 with
                        // field index 0, and if found returns field 1 of the current record. If
                        // not found it returns value 2 as the default.
                        Action actionTable = appPanel.findAction(search);
                        if(actionTable.getDataset().locate(0, getValue1())) {
                            result = actionTable.getDataset().getCurrentRecord().fields[1];
                        } else {
                            if(useActionValue2) {
                                result = appPanel.getActionValue(actionValue2);
                            } else {
                                result = staticValue2;
                            }
                        }
                } else if(operation == OPERATION_EXPRESSION) {
                        // Date results print as year-month-day when the time of day is exactly
                        // midnight. Otherwise they include hours, minutes and seconds in 24-hour
                        // form. Any other result type uses its `ToString`.
                        object exprValue = appPanel.CalcExpression(expression);
                        if(exprValue is DateTime) {
                            DateTime dt = (DateTime) exprValue;
                            if(dt.Date == dt) {
                                result = string.Format("{0:yyyy-MM-dd}", dt);
                            } else {
                                result = string.Format("{0:yyyy-MM-dd HH:mm:ss}", dt);
                            }
                        } else {
                            result = exprValue.ToString();
                        }
                } else if(operation == OPERATION_TRANSLATE) { 
                        Action actionTable = appPanel.findAction(search);
                        int fieldIndex;
                        if(useActionValue1) {
                            fieldIndex = actionTable.getDataset().fieldIndex(appPanel.getActionValue(actionValue1));
                        } else {
                            fieldIndex = actionTable.getDataset().fieldIndex(staticValue1);
                        }

                        int i = 0;
                        while(i < appPanel.actions.Count) {
                            i++;
                        }
                } else if(operation == OPERATION_BARCODE) {
                    
                } else if(operation == OPERATION_PARAMETER) {
                    // Reads the key named by value 1 from startup.json in the folder that
                    // `getFolder("")` returns. A missing file or key leaves `result` as "", so the
                    // target is cleared.
                    string fn = parent.getFolder("") + "startup.json";
                    if(File.Exists(fn)) {
                        string parName = getValue1();
                        FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                        // The StreamReader takes ownership of the FileStream and closes it when
                        // the using block ends.
                        using(StreamReader data = new StreamReader(fs, Encoding.UTF8)) {
                            JObject parJson = JObject.Parse(data.ReadToEnd());
                            if(parJson[parName] != null) {
                                result = (string) parJson[parName];
                            }
                        }
                    }
                } else if(operation == OPERATION_SPEECH_TO_TEXT) {
                    
                } else if(operation == OPERATION_OCR) {
                    
                } else if(operation == OPERATION_DOWNLOAD) {
                    
                } else if(operation == OPERATION_SCAN) { 
                    // Registers this action as the scanner's current receiver and starts the
                    // reader. Returning STOP pauses the flow until `onScanned` writes the barcode
                    // and restarts it.
                    DorsatecUtils.scanObject = this;
                    DorsatecUtils.barcodeReader.enable_reader();
                    DorsatecUtils.barcodeReader.start_reader();
                    return ActionFlow.STOP;
                } else if(operation == OPERATION_REGEX) { 
                    // Case-insensitive test of value 2 against the pattern, giving "1" on any
                    // match and "0" otherwise. An invalid pattern throws and is reported by the
                    // handler.
                    Regex regex = new Regex(expression, RegexOptions.IgnoreCase | RegexOptions.Compiled );
                    MatchCollection matches = regex.Matches(getValue2());
                    if(matches.Count > 0) {
                        result = "1";
                    } else {
                        result = "0";
                    }
                } else if(operation == OPERATION_CLEAR) { 
                    // Each entry is tried first as a variable, whose value is emptied. Failing
                    // that, it is tried as an action, which gets a reset notification with "op"
                    // (the same signal `notify` in this class clears its value on). Names that
                    // match neither are skipped.
                    List<string> elements = DorsatecUtils.getList2(actionToOperateOn, ";");
                    for(int e=0; e<elements.Count; e++) {
                        Variable variable;
                        // With `useNameToOperateOn`, the entry names an action whose current value
                        // is the real target name. This is one level of indirection.
                        if(useNameToOperateOn) {
                            variable = appPanel.findVariable(appPanel.getActionValue(elements[e]));
                        } else {
                            variable = appPanel.findVariable(elements[e]);
                        }
                        if(variable != null) {
                            variable.value = "";
                        } else {
                            Action action;
                            if(useNameToOperateOn) {
                                action = appPanel.findAction(appPanel.getActionValue(elements[e]));
                            } else {
                                action = appPanel.findAction(elements[e]);
                            }
                            if(action != null) {
                                action.notify(Notify.NOTIFY_TYPE_RESET, "op");
                            }
                        }
                    }
                } else if(operation == OPERATION_SHOW) { 
                    // Notification operations only signal the listed actions. They return at once,
                    // so nothing is written to any target.
                    operateOnList(Notify.NOTIFY_TYPE_SHOW, "");
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_HIDE) { 
                    operateOnList(Notify.NOTIFY_TYPE_HIDE, "");
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_ENABLE) { 
                    operateOnList(Notify.NOTIFY_TYPE_ENABLE, "");
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_DISABLE) { 
                    operateOnList(Notify.NOTIFY_TYPE_DISABLE, "");
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_COLOR) { 
                    operateOnList(Notify.NOTIFY_TYPE_COLOR, getColor());
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_TEXTCOLOR) { 
                    operateOnList(Notify.NOTIFY_TYPE_TEXTCOLOR, getColor());
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_SETVALUES) { 
                    // Copies the current record of the `search` action into the listed parameters.
                    // Entry 0 gets the record id and entry e gets field e-1, so for three entries
                    // the second gets field 0 and the third gets field 1.
                    Action actionTable = appPanel.findAction(search);
                    List<string> elements = DorsatecUtils.getList2(actionToOperateOn, ";");
                    for(int e=0; e<elements.Count; e++) {
                        string varName = DorsatecUtils.extractParameterValue(elements[e]);
                        // Entries whose extracted name is empty are skipped but still take up
                        // their index, so later entries keep their field positions.
                        if(!varName.Equals("")) {
                            if(e == 0) {
                                appPanel.setActionValue(varName, Convert.ToString(actionTable.getDataset().getCurrentRecord().recId));
                            } else {
                                appPanel.setActionValue(varName, actionTable.getDataset().getCurrentRecord().fields[e-1]);
                            }
                        }
                    }
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_EXPORT) { 
                    // The file name comes from the third value pair and is also the result written
                    // to `sendResultTo`. The `search` action must be an ActionSearch, or the cast
                    // throws and is reported.
                    if(useActionValue3) {
                        result = appPanel.getActionValue(actionValue3);
                    } else {
                        result = staticValue3;
                    }
                    if(!result.Equals("")) {
                        ActionSearch actionTable = (ActionSearch)appPanel.findAction(search);
                        string fileName = exportFilePath(result);
                        string delimiter = ";";
                        RapTable tbl = appPanel.tableByName(actionTable.tableName);
                        // Uses the source table's delimiter when it has one, otherwise ";".
                        if(!tbl.delimiter.Equals("")) { delimiter = tbl.delimiter; }
                        // With `overwrite` an existing file is deleted first. Otherwise the
                        // StreamWriter appends to it.
                        if(overwrite && File.Exists(fileName)) {
                            File.Delete(fileName);
                        }
                        bool fileExists = File.Exists(fileName);
                        using(StreamWriter exportFile = new StreamWriter(fileName, true)) {
                            string record = "";
                            // The header is written only if the file did not exist just before
                            // opening it, so appending to an existing file never repeats the
                            // header.
                            if(!fileExists && exportHeader) {
                                for(int f=0; f<actionTable.getDataset().getFieldsCount(); f++) {
                                    if(f == 0) {
                                        record = actionTable.getDataset().fieldName(f);
                                    } else {
                                        record = record + delimiter + actionTable.getDataset().fieldName(f);
                                    }
                                }
                                exportFile.WriteLine(record);
                            }
                            for(int e=0; e<actionTable.getDataset().getRecordCount(); e++) {
                                // Moves the dataset's current record to each row in turn, so after
                                // the export the current record is whichever row `goToRecord`
                                // selected last.
                                actionTable.getDataset().goToRecord(e);
                                record = "";
                                for(int f=0; f<actionTable.getDataset().getFieldsCount(); f++) {
                                    if(f == 0) {
                                        record = actionTable.getDataset().getCurrentRecord().getField(f);
                                    } else {
                                        record = record + delimiter + actionTable.getDataset().getCurrentRecord().getField(f);
                                    }
                                }
                                exportFile.WriteLine(record);
                            }
                        }
                    }
                } else if(operation == OPERATION_REFRESH) { 
                    operateOnList(Notify.NOTIFY_TYPE_REFRESH, "");
                    return ActionFlow.NEXT;
                } else if(operation == OPERATION_CHANGE_CDS) {
                    
                }
                // Common result step for operations that did not return early. A target equal to
                // this action's name goes to `value` through `setValue`; any other target goes
                // through `appPanel`.
                if(!sendResultTo.Equals("")) {
                    if(sendResultTo.Equals(getName())) {
                        setValue("", result);
                    } else {
                        appPanel.setActionValue(sendResultTo, result);
                    }
                }
            } catch(AssertException e) {
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return ActionFlow.STOP;
            } catch(Exception e) {
                // The message is kept in `DorsatecUtils.lastError` even when the report is
                // suppressed, so later steps can still read it.
                DorsatecUtils.lastError = e.Message;
                if(!ignoreError) {
                    parent.reportError("Error in action "+getName(), DorsatecUtils.lastError);
                }
                if(stopOnError) {
                    return ActionFlow.STOP;
                } else {
                    // When the flow does not stop, it jumps to `goToError`. CONTINUE then tells
                    // the caller to proceed from that new position instead of simply advancing.
                    appPanel.goToAction(goToError);
                    return ActionFlow.CONTINUE;
                }
            }
            return ActionFlow.NEXT;
        }
            
        /// <summary>
        /// Sends `notifyType` with `param` to every action in the name list, resolving indirect
        /// names as `execute`'s clear branch does. Unlike clear, it ignores variables and silently
        /// skips names that match no action.
        /// </summary>
        private void operateOnList(int notifyType, string param) {
            List<string> elements = DorsatecUtils.getList2(actionToOperateOn, ";");
            for(int e=0; e<elements.Count; e++) {
                Action action;
                if(useNameToOperateOn) {
                    action = appPanel.findAction(appPanel.getActionValue(elements[e]));
                } else {
                    action = appPanel.findAction(elements[e]);
                }
                if(action != null) {
                    action.notify(notifyType, param);
                }
            }
        }

        /// <summary>
        /// Joins the export folder and the file name with no separator added, then resolves both to
        /// full paths. It throws unless the result lies inside the folder. With folder "Export\"
        /// and name "out.csv" the path passes, while "..\out.csv" resolves outside and throws.
        /// </summary>
        private string exportFilePath(string fileName) {
            string folder = parent.getFolder("Export");
            string path = folder + fileName;
            string baseDir = folder.Length == 0 ? Directory.GetCurrentDirectory() : Path.GetFullPath(folder);
            // A separator is appended to the base so that a sibling folder whose name merely
            // begins with the same text does not pass the prefix test. An empty folder means the
            // current directory is the base.
            baseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if(!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
                throw new Exception("Invalid export file name >" + fileName + "<.");
            }
            // Returns the joined path, not the resolved full path.
            return path;
        }

        /// <summary>
        /// Returns value 1 either from the named action or from the literal, depending on
        /// `useActionValue1`.
        /// </summary>
        private string getValue1() {
            if(useActionValue1) { return appPanel.getActionValue(actionValue1); } else { return staticValue1; }
        }

        private string getValue2() {
            if(useActionValue2) { return appPanel.getActionValue(actionValue2); } else { return staticValue2; }
        }

        /// <summary>
        /// Fetches an aggregate for a server table and writes it straight to `sendResultTo`,
        /// bypassing `execute`'s check for this action's own name. `cmd` is the request type for
        /// the newer API and `oldType` is the type for the older `CDSServer` call. Callers in this
        /// class always pass an empty `rowId`.
        /// </summary>
        private void makeCdsRequest(String caption, String cmd, string oldType, string rowId) {
            parent.showWorkingDialog(caption);
            RapTable actionTable = appPanel.tableByName(tableName);
            JObject o;
            if(DorsatecUtils.newApi) {
                o = new JObject();
                // The newer API builds a single JSON request with connection details from
                // `DorsatecUtils`, the table's CDS id and the requested aggregate type.
                o.Add("cmd", "Operation"); // Command for sending data
                o.Add("appid", DorsatecUtils.setting.AppID); 
                o.Add("client", "CE"); 
                o.Add("dbname", DorsatecUtils.CdsServer);
                o.Add("user", DorsatecUtils.CdsUserName);
                o.Add("pass", DorsatecUtils.CdsPassword);
                o.Add("table", actionTable.cdsId);
                o.Add("type", cmd);
                if(!columnName.Equals(""))
                {
                    // The pseudo-column "Row Number" maps to ItemNom. Any other display name maps
                    // to its field's CDS id.
                    if(columnName.Equals("Row Number")) {
                        o.Add("columnId", "ItemNom");
                    } else {
                        o.Add("columnId", actionTable.findFieldByDisplayName(columnName).cdsId);
                    }
                }
                if(!rowId.Equals(""))
                {
                    o.Add("rowid", rowId);
                }
                addResultColumnToRequest(o);
       
                string url = DorsatecUtils.IntegrationServer;
                // Posts to the integration server only when the table is marked for it, and
                // otherwise to the CDS API server.
                if(!actionTable.useIntegrationServer) { url = DorsatecUtils.CdsApiServer; }
                
                JObject jObj = JObject.Parse(DorsatecUtils.HttpRequest(url, o.ToString()));
                // A non-empty "error" string in the reply is thrown and then reported by
                // `execute`'s handler.
                if(!((string)jObj["error"]).Equals("")) {
                    throw new Exception((string) jObj["error"]);
                }

                JArray rows = (JArray) jObj["Rows"];
                // The value is read from the "Result" field of the first row, the column requested
                // by `addResultColumnToRequest`. An empty "Rows" array makes this index throw.
                JObject row = (JObject) rows[0];
                
                string resultValue = (string) row["Result"];
                if(!sendResultTo.Equals("")) {
                    appPanel.setActionValue(sendResultTo, resultValue);
                }
            } else {
                // The older path sends the same request through `CDSServer.execute`, using
                // `oldType` and the column's CDS id, or "" when no column is set.
                JaltaRio.CDSServer cds = new JaltaRio.CDSServer();
                string jsonResult = cds.execute(appPanel, "Operation", name, "", Convert.ToString(actionTable.cdsId), "", columnName.Equals("") ? "" : actionTable.findFieldByDisplayName(columnName).cdsId, oldType, null, false, "", false, "", actionTable.useIntegrationServer);
                JObject jObj = JObject.Parse(jsonResult);
                if((bool) jObj["Error"]) {
                    throw new Exception((string) jObj["Message"]);
                }

                JArray rows = (JArray) jObj["Lines"];
                // The older reply is used only when it holds exactly one line. The value is the
                // "DataValue" of that line's first column, and any other line count leaves the
                // target unchanged.
                if(rows.Count == 1) {
                    JObject row = (JObject) rows[0];
                    JArray cols = (JArray) row["columns"];
                    string resultValue = (string) ((JObject) cols[0])["DataValue"];
                    if(!sendResultTo.Equals("")) {
                        appPanel.setActionValue(sendResultTo, resultValue);
                    }
                }
            }
        }

        /// <summary>
        /// Appends a "Columns" array holding one entry with FieldName "Result", which is the field
        /// `makeCdsRequest` reads back from the first returned row.
        /// </summary>
        private void addResultColumnToRequest(JObject request) {
            JArray array = new JArray();
            JObject item = new JObject(
                new JProperty("FieldName", new JValue("Result"))
            );
            array.Add(item);
            request.Add("Columns", array);
        }

        public string getName() {
            return name;
        }

        /// <summary>
        /// The name argument is ignored, because this action exposes a single value.
        /// </summary>
        public string getValue(string name) {
            return value;
        }

        /// <summary>
        /// The name argument is ignored, and any name stores into the single `value`.
        /// </summary>
        public void setValue(string name, string value) {
            this.value = value;
        }

        public ActionScreen getScreen() {
            return screen;
        }

        public bool isMultiSearch() {
            return false;
        }

        /// <summary>
        /// Returns no dataset, so this action cannot serve as the `search` source for lookups, set
        /// values or export.
        /// </summary>
        public MemoryDataset getDataset() {
            return null;
        }

        /// <summary>
        /// Only a reset notification carrying "op", as sent by the clear operation, empties
        /// `value`. Every other notification is ignored.
        /// </summary>
        public void notify(int type, string parameters) {
           if(type == Notify.NOTIFY_TYPE_RESET && parameters == "op") {
                value = "";
           }
        }

        /// <summary>
        /// Adds this action's current `value` to the call-stack entry under "value".
        /// </summary>
        public void addCallStack(JObject stackItem) {
            stackItem.Add(new JProperty("value", new JValue(value)));
        }

        public string validate() {
            return "";
        }

        /// <summary>
        /// Returns the first column of the first row as text. NULL, an empty string or no row all
        /// give "0", so for example SUM over an empty table yields "0". Numeric columns are read as
        /// double and printed with `ToString`, so a COUNT of 3 prints "3" and an average of 2.5
        /// prints "2.5".
        /// </summary>
        private string returnSqlResult(string sql) {
            String result;
            SQLiteCommand command = new SQLiteCommand(sql, parent.DBConnection); 
            SQLiteDataReader reader = command.ExecuteReader();
            try {
                if(reader.Read()) {
                    if(reader.IsDBNull(0)) { 
                        result = "";
                    } else if(DorsatecUtils.IsNumericType(reader.GetFieldType(0))) {
                        result = reader.GetDouble(0).ToString();
                    } else {
                        result = reader.GetString(0);
                    }
                    if(result.Equals("")) {
                        result = "0";
                    }
                } else {
                    result = "0";
                }
            } finally {
                reader.Close();
                command.Dispose();
            }
            return result;
        }

        /// <summary>
        /// A color that starts with "#" goes through `HtmlToColor` and is returned as a string.
        /// Anything else, such as the decimal integer string `init` stores for a static color, is
        /// passed through unchanged.
        /// </summary>
        private string getColor() {
            string color = getValue1();
            if(color.StartsWith("#")) {
                return Convert.ToString(DorsatecUtils.HtmlToColor(color));
            } else {
                return color;
            }
        }

        /// <summary>
        /// Called with the scanned text after the scan operation paused the flow. It clears the
        /// receiver first so later scans are not delivered here, then stores the barcode. It then
        /// moves the flow back to this action before advancing, so `run` resumes at the step after
        /// the scan.
        /// </summary>
        public void onScanned(string barcode) {
            DorsatecUtils.scanObject = null; 
            if(!sendResultTo.Equals("")) {
                appPanel.setActionValue(sendResultTo, barcode);
            }
            appPanel.goToAction(getName());
            appPanel.goToNextAction();
            appPanel.run();
        }
    }
}
