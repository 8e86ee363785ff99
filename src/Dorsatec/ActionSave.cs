/*
 * Saves one record, or one record per row of a multi-search action's dataset, into a table named
 * in the properties, drawing each field's value from another action through getActionValue. Import
 * and export file tables and offline server tables go straight into the form's SQLite connection
 * through saveToLocalTable, doInsert and doUpdate. Other tables are sent to a remote service, as a
 * JSON request when newApi is set or otherwise as CDSLine rows through CDSServer. init must parse
 * the field mapping before execute, and execute turns any exception into a stop or a jump to the
 * error action. Afterwards getValue("Id") reports the new row id, read from SQLite or kept from
 * the JSON response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;

using System.Data.SQLite;
using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    public class ActionSave : Action
    {
        public const int SAVE_OPERATION_ADD = 0;
        public const int SAVE_OPERATION_UPDATE = 1;

        public string name;
        public AppPanel appPanel;
        public ActionScreen screen;

        private JaltaRio.MainForm parent;
        private string tableName;
        private bool deleteRowsBeforeSave;
        /// <summary>
        /// Field mappings parsed by init, each with an enabled flag, display name, action name and
        /// local column name; only enabled ones are saved or sent.
        /// </summary>
        private List<RapField> fields = new List<RapField>();
        /// <summary>
        /// In update mode selects an upsert: INSERT OR REPLACE locally and the "updateadd" type in
        /// the JSON request.
        /// </summary>
        private bool updateOrAdd;
        private int operation;
        /// <summary>
        /// Names the action whose value identifies the row to update (matched against ItemNom
        /// locally, sent as "id" remotely); in update mode it is also tried first as the
        /// multi-search row source.
        /// </summary>
        private String actionValue;
        private bool ignoreError;
        /// <summary>
        /// Reads as true when the property is absent, because of the default passed to asBoolean in
        /// init.
        /// </summary>
        private bool stopOnError;
        private String goToError;
        private bool useScript;
        private String script;
        /// <summary>
        /// Starts true and is replaced in init only when the property is present.
        /// </summary>
        private bool showDialog = true;
        /// <summary>
        /// Row id from the last JSON save; getValue returns it for remote tables and overwrites or
        /// clears it otherwise.
        /// </summary>
        private String newid = "";

        public ActionSave(JaltaRio.MainForm context)
        {
            this.parent = context;
        }

        public void init(List<string> properties)
        {
            this.tableName = DorsatecUtils.asString("$0023", properties);
            this.deleteRowsBeforeSave = DorsatecUtils.asBoolean("$0110", properties);
            this.updateOrAdd = DorsatecUtils.asBoolean("$0151", properties);
            this.actionValue = DorsatecUtils.asString("$0087", properties);
            this.ignoreError = DorsatecUtils.asBoolean("$0217", properties);
            this.stopOnError = DorsatecUtils.asBoolean("$0253", properties, true);
            this.goToError = DorsatecUtils.asString("$0078", properties);
            // The empty-string check keeps the true default when the property is missing instead
            // of letting asBoolean decide.
            if (!DorsatecUtils.asString("$0166", properties).Equals(""))
            {
                this.showDialog = DorsatecUtils.asBoolean("$0166", properties);
            }

            // If neither flag is set an error is reported but init goes on, leaving operation at
            // 0, which is SAVE_OPERATION_ADD.
            if (DorsatecUtils.asBoolean("$0085", properties))
            {
                this.operation = ActionSave.SAVE_OPERATION_ADD;
            }
            else if (DorsatecUtils.asBoolean("$0086", properties))
            {
                this.operation = ActionSave.SAVE_OPERATION_UPDATE;
            }
            else
            {
                this.parent.reportError("Error in action " + getName(),
                    "Unknown save operation");
            }

            // Entries are taken in groups of four, so entries past the last full group are
            // dropped. Example: "1;Qty;txtQty;qty" gives one enabled field with display name Qty,
            // action txtQty and local column qty.
            List<String> list = DorsatecUtils.getList(DorsatecUtils.asString("$0027", properties), ';');
            int count = list.Count / 4;
            for (int i = 0; i < count; i++)
            {
                RapField field = new RapField();
                field.enabled = list[i * 4].Equals("1");
                field.displayName = list[i * 4 + 1];
                field.localName = list[i * 4 + 3];
                field.actionName = list[i * 4 + 2];
                this.fields.Add(field);
            }

            this.useScript = DorsatecUtils.asBoolean("$0219", properties);
            this.script = DorsatecUtils.asString("$0220", properties);
        }

        public int execute()
        {
            try
            {
                RapTable tbl = appPanel.tableByName(tableName);

                if (tbl.tableType == RapTable.TABLE_TYPE_IMPORT_FILE ||
                    tbl.tableType == RapTable.TABLE_TYPE_EXPORT_FILE)
                {
                    // The name from getTableName with this panel is the same one the DELETE and
                    // the insert or update statements use.
                    if (!parent.tableExists(DorsatecUtils.getTableName(tbl, appPanel)))
                    {
                        // lazy table creation
                        DorsatecUtils.createLocalTable(parent, appPanel, tbl, "");
                    }

                    // The DELETE runs in SQLite's autocommit mode, outside the transaction
                    // saveToLocalTable may open, so it stays in effect even if the save then
                    // fails.
                    if (this.deleteRowsBeforeSave)
                    {
                        SQLiteCommand cmd = new SQLiteCommand("DELETE FROM " + DorsatecUtils.getTableName(tbl, appPanel), parent.DBConnection);
                        cmd.ExecuteNonQuery();
                    }

                    this.saveToLocalTable(tbl);
                    return ActionFlow.NEXT;
                }
                else if (tbl.tableType == RapTable.TABLE_TYPE_TO_SERVER && tbl.offline)
                {
                    // Offline server tables are also written locally, but without table creation
                    // or the DELETE step.
                    this.saveToLocalTable(tbl);
                    return ActionFlow.NEXT;
                }

                // From here on the save goes to the remote service.
                if (this.showDialog)
                {
                    parent.showWorkingDialog("Saving...");
                }

                bool goon = false;

                // only one MemoryDataset can be updated
                bool isUpdate = false;
                String updateId = "";
                
                // we need only one MemoryDataset
                Action multiSearchAction = null;
                // In update mode the action named by actionValue is tried first as the row source,
                // and it is kept only if it is a multi-search.
                if (operation == SAVE_OPERATION_UPDATE)
                {
                    multiSearchAction = appPanel.findAction(this.actionValue);
                }

                if (multiSearchAction!=null && !multiSearchAction.isMultiSearch())
                {
                    multiSearchAction = null;
                }

                // if using script, we possibly don't want any field to be saved
                if (this.useScript)
                {
                    goon = true;
                }
                else
                {
                    // Otherwise the save goes ahead only if some field is enabled; unless a source
                    // was already found, the first enabled field whose action is a multi-search
                    // becomes the row source, so at most one dataset is iterated.
                    for (int i = 0; i < fields.Count; i++)
                    {
                        if (fields[i].enabled)
                        {
                            goon = true;
                            if (multiSearchAction != null)
                            {
                                break;
                            }
                            multiSearchAction = appPanel.findAction(fields[i].actionName);
                            if (multiSearchAction != null && multiSearchAction.isMultiSearch())
                            {
                                break;
                            }
                            else
                            {
                                multiSearchAction = null;
                            }
                        }
                    }
                }

                // With nothing to save no request is made and NEXT is returned.
                if (goon)
                {
                    // Cds integration
                    if (DorsatecUtils.newApi)
                    {
                        // The request carries the app id, service name and credentials from shared
                        // settings, plus the table's cds id.
                        JObject json = new JObject();
                        json.Add("cmd", "Save");
                        json.Add("appid", DorsatecUtils.setting.AppID);
                        json.Add("client", "CE");
                        json.Add("dbname", DorsatecUtils.CdsServer);
                        json.Add("user", DorsatecUtils.CdsUserName);
                        json.Add("pass", DorsatecUtils.CdsPassword);
                        json.Add("table", tbl.cdsId);
                        if (useScript)
                        {
                            json.Add("type", "script");
                            // Script mode sends the script alone, with no rows.
                            json.Add("script", DorsatecUtils.getScriptCds(this.script, this, parent, fields));
                        }
                        else
                        {
                            if (operation == SAVE_OPERATION_ADD)
                            {
                                json.Add("type", "insert");
                            }
                            else
                            {
                                if (updateOrAdd)
                                {
                                    json.Add("type", "updateadd");
                                }
                                else
                                {
                                    json.Add("type", "update");
                                }
                            }
                            json.Add("dateformat", DorsatecUtils.getDateFormat());
                            json.Add("script", DorsatecUtils.getScriptCds(this.script, this, parent, fields));
                            JArray arrayRows = new JArray();
                            // The dataset is rewound with first and advanced with next once per
                            // record; each row's values still come from getActionValue calls, not
                            // from the dataset directly.
                            if (multiSearchAction != null)
                            {
                                MemoryDataset ds = multiSearchAction.getDataset();
                                ds.first();
                                for (int i = 0; i < ds.getRecordCount(); i++)
                                {
                                    JObject row = new JObject();
                                    if (operation == SAVE_OPERATION_UPDATE)
                                    {
                                        // Every row gets the same id, the current value of the
                                        // actionValue action.
                                        row.Add("id", appPanel.getActionValue(this.actionValue));
                                    }
                                    for (int j = 0; j < fields.Count; j++)
                                    {
                                        if (fields[j].enabled)
                                        {
                                            row.Add(DorsatecUtils.getCdsFieldId(parent, this.getName(), tbl, fields[j]),
                                                appPanel.getActionValue(fields[j].actionName));
                                        }
                                    }
                                    
                                    arrayRows.Add(row);
                                    ds.next();
                                }
                            }
                            else
                            {
                                JObject row = new JObject();
                                if (operation == SAVE_OPERATION_UPDATE)
                                {
                                    row.Add("id", appPanel.getActionValue(this.actionValue));
                                }
                                for (int j = 0; j < fields.Count; j++)
                                {
                                    if (fields[j].enabled)
                                    {
                                        row.Add(DorsatecUtils.getCdsFieldId(parent, this.getName(), tbl, fields[j]),
                                            appPanel.getActionValue(fields[j].actionName));
                                    }
                                }

                                arrayRows.Add(row);
                            }

                            json.Add("Rows", arrayRows);
                        }

                        // Tables not marked for the integration server are sent to the CDS API
                        // server instead.
                        string url = DorsatecUtils.IntegrationServer;
                        if (!tbl.useIntegrationServer)
                        {
                            url = DorsatecUtils.CdsApiServer;
                        }

                        // OnTaskCompleted2 throws on a non-empty error in the response, which
                        // sends control to the catch block below.
                        OnTaskCompleted2(DorsatecUtils.HttpRequest(url, json.ToString()));
                    }
                    else
                    {
                        // The older service path builds CDSLine rows, one per dataset record or a
                        // single one.
                        List<JaltaRio.CDSLine> lines = new List<JaltaRio.CDSLine>();

                        if (multiSearchAction != null)
                        {
                            MemoryDataset ds = multiSearchAction.getDataset();
                            ds.first();
                            for (int i = 0; i < ds.getRecordCount(); i++)
                            {
                                // isUpdate and updateId are set here and passed once with all
                                // lines to CDSServer.execute.
                                if (this.operation == SAVE_OPERATION_UPDATE)
                                {
                                    isUpdate = true;
                                    updateId = appPanel.getActionValue(this.actionValue);
                                }
                                JaltaRio.CDSLine line = new JaltaRio.CDSLine();
                                for (int j = 0; j < fields.Count; j++)
                                {
                                    if (fields[j].enabled)
                                    {
                                        line.fields.Add(this.addCdsField(tbl, fields[j]));
                                    }
                                }

                                lines.Add(line);
                                ds.next();
                            }
                        }
                        else
                        {
                            if (this.operation == SAVE_OPERATION_UPDATE)
                            {
                                isUpdate = true;
                                updateId = appPanel.getActionValue(this.actionValue);
                            }
                            JaltaRio.CDSLine line = new JaltaRio.CDSLine();
                            for (int i = 0; i < fields.Count; i++)
                            {
                                if (fields[i].enabled)
                                {
                                    line.fields.Add(this.addCdsField(tbl, fields[i]));
                                }
                            }

                            lines.Add(line);
                        }

                        // CDSServer.execute returns a JSON string that OnTaskCompleted checks for
                        // its Error flag.
                        JaltaRio.CDSServer cdsServer = new JaltaRio.CDSServer();
                        OnTaskCompleted(cdsServer.execute(appPanel, "Save", this.name, tbl.tableName,
                            tbl.cdsId.ToString(), "", "", "", lines, isUpdate, updateId, false, "", tbl.useIntegrationServer));
                    }
                }

                return ActionFlow.NEXT;
            }
            catch (Exception e)
            {
                // Local SQL errors and remote errors alike end here: the message is kept in
                // lastError, shown unless ignoreError is set, and then the flow either stops or
                // jumps to goToError and continues.
                DorsatecUtils.lastError = e.Message;
                if (!ignoreError)
                {
                    parent.reportError("Error in action " + getName(), DorsatecUtils.lastError);
                }
                if (stopOnError)
                {
                    return ActionFlow.STOP;
                }
                else
                {
                    appPanel.goToAction(this.goToError);
                    return ActionFlow.CONTINUE;
                }
            }
        }

        /// <summary>
        /// Handles the CDSServer response: when the boolean Error is true, Message is thrown as an
        /// exception for execute to catch.
        /// </summary>
        private void OnTaskCompleted(string responseStr)
        {
            JObject result = JObject.Parse(responseStr);
            if ((bool)result["Error"])
            {
                throw new Exception((String)result["Message"]);
            }
        }

        /// <summary>
        /// Handles the JSON API response: a non-empty error string is thrown, otherwise any newid
        /// is kept for getValue.
        /// </summary>
        private void OnTaskCompleted2(string responseStr)
        {
            JObject result = JObject.Parse(responseStr);
            if (!((String)result["error"]).Equals(""))
            {
                throw new Exception((String)result["error"]);
            }
            else if (result["newid"] != null)
            {
                newid = (String)result["newid"];
            }
        }

        /// <summary>
        /// Script mode runs the SQL built by getScriptSql from the table's fields and skips the
        /// field mapping. Otherwise the row source is chosen as in execute, and each dataset record
        /// becomes one doInsert or doUpdate inside a single transaction; an exception leaves the
        /// using block without Commit, so disposing the transaction rolls it back. Without a
        /// dataset a single statement runs with no explicit transaction.
        /// </summary>
        public void saveToLocalTable(RapTable tbl)
        {
            if (this.useScript)
            {
                String str = DorsatecUtils.getScriptSql(this.script, this, parent, tbl.fields);

                SQLiteCommand cmd = new SQLiteCommand(str, parent.DBConnection);
                cmd.ExecuteNonQuery();
            }
            else
            {
                bool goon = false;

                // only one MemoryDataset can be updated
                Action multiSearchAction = null;
                if (operation == SAVE_OPERATION_UPDATE)
                {
                    multiSearchAction = appPanel.findAction(this.actionValue);
                }

                if (multiSearchAction != null && !multiSearchAction.isMultiSearch())
                {
                    multiSearchAction = null;
                }

                for (int i = 0; i < fields.Count; i++)
                {
                    if (fields[i].enabled)
                    {
                        goon = true;
                        if (multiSearchAction == null)
                        {
                            multiSearchAction = appPanel.findAction(fields[i].actionName);
                            if (multiSearchAction != null && multiSearchAction.isMultiSearch())
                            {
                                break;
                            }
                            else
                            {
                                multiSearchAction = null;
                            }
                        }
                    }
                }

                if (goon)
                {
                    if (multiSearchAction != null)
                    {
                        MemoryDataset ds = (multiSearchAction).getDataset();

                        // An empty dataset writes nothing, while the branch without a dataset
                        // always writes one row.
                        if (ds.getRecordCount() > 0)
                        {
                            ds.first();

                            using (SQLiteTransaction t = parent.DBConnection.BeginTransaction())
                            {
                                for (int i = 0; i < ds.getRecordCount(); i++)
                                {
                                    if (this.operation == SAVE_OPERATION_ADD)
                                    {
                                        doInsert(tbl);
                                    }
                                    else
                                    {
                                        doUpdate(tbl);
                                    }
                                    ds.next();
                                }

                                t.Commit();
                            }
                        }
                    }
                    else
                    {
                        if (this.operation == SAVE_OPERATION_ADD)
                        {
                            doInsert(tbl);
                        }
                        else
                        {
                            doUpdate(tbl);
                        }
                    }
                }
            }
        }

        public string getName()
        {
            return this.name;
        }

        /// <summary>
        /// Only "Id" is answered: local tables read last_insert_rowid, remote tables return newid
        /// from the last JSON save, and any other name clears newid and returns empty.
        /// </summary>
        public string getValue(String name)
        {
            if (name.Equals("Id"))
            {
                RapTable tbl = appPanel.tableByName(tableName);

                bool localTable = false;
                if (tbl.tableType == RapTable.TABLE_TYPE_IMPORT_FILE ||
                    tbl.tableType == RapTable.TABLE_TYPE_EXPORT_FILE)
                {
                    localTable = true;
                }
                else if (tbl.offline)
                {
                    localTable = true;
                }
                else
                {
                    localTable = false;
                }

                if (localTable)
                {
                    // last_insert_rowid belongs to the connection, so it reports the most recent
                    // insert made on the shared DBConnection by any code, not necessarily by this
                    // action.
                    SQLiteCommand cmd = new SQLiteCommand("SELECT last_insert_rowid() AS myid", parent.DBConnection);
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    try
                    {
                        rdr.Read();
                        newid = Convert.ToString(rdr.GetInt32(0));
                    }
                    finally
                    {
                        rdr.Close();
                    }
                }
            }
            else
            {
                newid = "";
            }
            return newid;
        }

        public void setValue(String name, String value)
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

        public void notify(int type, String parameters)
        {
        }

        public void addCallStack(JObject stackItem)
        {
        }

        private void doInsert(RapTable tbl)
        {
            SQLiteCommand cmd = new SQLiteCommand(parent.DBConnection);

            String separator = "";

            String q = "INSERT INTO " + DorsatecUtils.getTableName(tbl, appPanel) + " (";
            List<object> sqlVals = new List<object>();

            if (tbl.tableType == RapTable.TABLE_TYPE_TO_SERVER)
            {
                // add time and changed flag when saving
                q += "last_changed";
                separator = ",";
            }

            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].enabled)
                {
                    q += separator + fields[i].localName;
                    separator = ",";
                }
            }

            q += ") VALUES (";

            separator = "";
            if (tbl.tableType == RapTable.TABLE_TYPE_TO_SERVER)
            {
                q += "@last_changed";

                cmd.Parameters.AddWithValue("@last_changed", DateTime.Now);
                separator = ",";
            }

            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].enabled)
                {
                    q += separator + "@" + fields[i].localName;
                    string actionValue;
                    RapField fld = tbl.findFieldByLocalName(fields[i].localName);
                    // Number columns have the current culture's decimal separator replaced by a
                    // dot, so "3,5" under a comma culture is stored as "3.5"; other types are
                    // stored as returned.
                    if (fld.dataType == "Number")
                    {
                        actionValue = appPanel.getActionValue(fields[i].actionName).Replace(
                            Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), '.');
                    }
                    else
                    {
                        actionValue = appPanel.getActionValue(fields[i].actionName);
                    }

                    sqlVals.Add(actionValue);

                    cmd.Parameters.AddWithValue("@" + fields[i].localName,
                        actionValue);
                    separator = ",";
                }
            }

            q += ")";
            cmd.CommandText = q;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Upsert mode writes ItemNom from actionValue together with the enabled fields through
        /// INSERT OR REPLACE, which in SQLite replaces a row that collides on a unique or primary
        /// key. Plain update sets each enabled column and limits the change to rows whose ItemNom
        /// equals that same value.
        /// </summary>
        private void doUpdate(RapTable tbl)
        {
            SQLiteCommand cmd = new SQLiteCommand(parent.DBConnection);
            String separator = "";
            String q;
            List<object> sqlVals = new List<object>();

            if (updateOrAdd)
            {
                q = "INSERT OR REPLACE INTO " + DorsatecUtils.getTableName(tbl, appPanel) + " (";
                // ItemNom always comes first, so every field after it is prefixed with the comma
                // already held in separator.
                q += "ItemNom";
                separator = ",";

                for (int i = 0; i < fields.Count; i++)
                {
                    if (fields[i].enabled)
                    {
                        q += separator + fields[i].localName;
                    }
                }

                q += ") VALUES (@ItemNom";

                cmd.Parameters.AddWithValue("@ItemNom", appPanel.getActionValue(this.actionValue));

                for (int i = 0; i < fields.Count; i++)
                {
                    if (fields[i].enabled)
                    {
                        string actionValue;
                        RapField fld = tbl.findFieldByLocalName(fields[i].localName);
                        if (fld.dataType == "Number")
                        {
                            actionValue = appPanel.getActionValue(fields[i].actionName).Replace(
                                Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), '.');
                        }
                        else
                        {
                            actionValue = appPanel.getActionValue(fields[i].actionName);
                        }

                        sqlVals.Add(actionValue);

                        q += separator + "@" + fields[i].localName;

                        cmd.Parameters.AddWithValue("@" + fields[i].localName,
                           actionValue);
                    }
                }

                q += ")";
            }
            else
            {
                q = "UPDATE " + DorsatecUtils.getTableName(tbl, appPanel) + " SET ";

                for (int i = 0; i < fields.Count; i++)
                {
                    if (fields[i].enabled)
                    {
                        string actionValue;
                        RapField fld = tbl.findFieldByLocalName(fields[i].localName);
                        if (fld.dataType == "Number")
                        {
                            actionValue = appPanel.getActionValue(fields[i].actionName).Replace(
                                Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), '.');
                        }
                        else
                        {
                            actionValue = appPanel.getActionValue(fields[i].actionName);
                        }

                        sqlVals.Add(actionValue);

                        q += separator + fields[i].localName + "=@" + fields[i].localName;

                        cmd.Parameters.AddWithValue("@" + fields[i].localName,
                            actionValue);
                        separator = ",";
                    }
                }

                // A distinct parameter name keeps this value apart from an enabled field whose
                // local column is itself ItemNom.
                q += " WHERE ItemNom=@whereItemNom";
                cmd.Parameters.AddWithValue("@whereItemNom", appPanel.getActionValue(this.actionValue));
            }

            cmd.CommandText = q;
            cmd.ExecuteNonQuery();
        }

        public string validate()
        {
            return "";
        }

        /// <summary>
        /// ItemNom maps to the CDS internal name "0"; any other field looks up its cds id by
        /// display name in the table, and the value is read from the field's action.
        /// </summary>
        private JaltaRio.CDSField addCdsField(RapTable tbl, RapField fld)
        {
            JaltaRio.CDSField field = new JaltaRio.CDSField();

            field.DbInternalName = "";
            field.DbPublicName = fld.displayName;
            if (fld.localName.Equals("ItemNom"))
            {
                field.CDSInternalName = "0";
            }
            else
            {
                field.CDSInternalName = tbl.findFieldByDisplayName(fld.displayName).cdsId;
            }

            field.DataValue = appPanel.getActionValue(fld.actionName);

            return field;
        }
    }
}
