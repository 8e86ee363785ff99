/*
 * Runs one configurable search step and loads its results into an in-memory dataset that other
 * actions read through getValue, getDataset and addCallStack. init picks one of four modes from
 * its property list: listing the files of the capture folder, cutting one action value into
 * fields, querying a local SQLite table, or sending a search to a remote server over one of two
 * request formats. The local and remote paths load rows into memoryDataset and then jump to
 * goToTrue when at least one row came back or to goToFalse when none did. init must run before
 * execute, and setting loopNext makes the next execute step through the rows already loaded
 * instead of searching again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Dorsatec;
using JaltaRio;

namespace Dorsatec
{
    /// <summary>
    /// Search action; its configuration is fixed by init, while memoryDataset keeps its rows
    /// between executions until a search, a reset notification or a new file or split pass empties
    /// it.
    /// </summary>
    public class ActionSearch : Action
    {
	    /// <summary>
	    /// Column names the search value is compared against, from a semicolon list; the local path
	    /// puts them into SQL as they are, and the remote path maps them to server ids through
	    /// findDbField.
	    /// </summary>
	    private List<string> searchFields = new List<string>();
	    /// <summary>
	    /// Result columns, each with an enabled flag, a display name and a local name, as parsed in
	    /// init.
	    /// </summary>
	    private readonly List<RapField> fields = new List<RapField>();
	    /// <summary>
	    /// Filled and used only in split mode.
	    /// </summary>
	    private readonly List<SplitField> splitFields = new List<SplitField>();
	    /// <summary>
	    /// Shared result store: written by the search paths and setValue, read by getValue,
	    /// addCallStack and the loopNext stepping in execute.
	    /// </summary>
	    private readonly MemoryDataset memoryDataset = new MemoryDataset();
	    private MainForm parent;
	    public string name;
	    public AppPanel appPanel;
	    public ActionScreen screen;
	    public string tableName;
	    /// <summary>
	    /// Names of the actions to jump to when a search finds rows (goToTrue) or finds none
	    /// (goToFalse).
	    /// </summary>
	    private string goToTrue;
	    private string goToFalse;
	    private bool multiSearch;
	    private bool createIfNotFound = false;
        /// <summary>
        /// Starts true and stays true unless its property is present with a non-empty value.
        /// </summary>
        private bool showDialog = true;
        private bool showDialogLocal = false;
        private bool useActionValue;
        private string staticValue;
        private string actionValue;
	    private bool useActionValue1;
	    private bool useActionValue2;
	    private string actionValue1;
	    private string actionValue2;
	    private string staticValue1;
	    private string staticValue2;
	    private string multiSearchFunction;
	    private bool useScript;
	    private string script;
        private bool customFields = false;
	    /// <summary>
	    /// split and files, together with multiSearch, come from one integer property, so at most
	    /// one of the three is set.
	    /// </summary>
	    private bool split;
	    private string splitValue;
	    private bool files;
        /// <summary>
        /// With ignoreError set, failures are not reported to the user, but lastError and the stop
        /// or jump still happen.
        /// </summary>
        private bool ignoreError = false;
        private bool stopOnError;
        private string goToError;
	    private bool beepOnNotFound;
	    /// <summary>
	    /// When set, the remote completion handlers send notification 13 with this action's name
	    /// after routing.
	    /// </summary>
	    public bool notifyOnExecute = false;
	    /// <summary>
	    /// Set from outside; the next execute call moves to the following row instead of running a
	    /// search.
	    /// </summary>
	    public bool loopNext = false;

        public ActionSearch(MainForm context)
        {
            parent = context;
        }

        public void init(List<string> properties)
        {
            tableName = DorsatecUtils.asString("$0071", properties);
            searchFields = DorsatecUtils.getList(DorsatecUtils.asString("$0076", properties), ';');
            goToTrue = DorsatecUtils.asString("$0077", properties);
            goToFalse = DorsatecUtils.asString("$0078", properties);
            // The mode property is read three times: 1 gives a multi search, 2 a split, 3 a file
            // listing, and any other value leaves all three false, which means a single-value
            // search.
            multiSearch = DorsatecUtils.asInteger("$0110", properties) == 1;
			split = DorsatecUtils.asInteger("$0110", properties) == 2;
			files = DorsatecUtils.asInteger("$0110", properties) == 3;

			ignoreError = DorsatecUtils.asBoolean("$0217", properties);
			stopOnError = DorsatecUtils.asBoolean("$0253", properties, true);
			beepOnNotFound = DorsatecUtils.asBoolean("$0278", properties, false);
            goToError = DorsatecUtils.asString("$0245", properties);
            // showDialog is only overwritten when the property has text, so a missing property
            // keeps the default of true.
            if (!DorsatecUtils.asString("$0166", properties).Equals(""))
            {
                showDialog = DorsatecUtils.asBoolean("$0166", properties);
            }
            showDialogLocal = DorsatecUtils.asBoolean("$0180", properties);

            if (split)
            {
				splitValue = DorsatecUtils.asString("$0112", properties);

				string str = DorsatecUtils.asString("$0111", properties);
				// The split definition is cut on the character with code 1, and every field uses
				// five parts: part 0 is skipped and parts 1 to 4 give name, separator, Dec flag
				// and Del flag. With 10 parts, 10 / 5 = 2 fields; an incomplete trailing group is
				// dropped by the integer division.
				List<string> sField = DorsatecUtils.getList2(str, Convert.ToChar(1).ToString());
				int field = sField.Count / 5; // each field has 5 parts
				for (int i = 0; i < field; i++)
				{
					SplitField sf = new SplitField();
					sf.Name = sField[i * 5 + 1];
					sf.Separator = sField[i * 5 + 2];
					// Dec means Separator holds a character code in decimal text, which execute
					// turns into the character.
					sf.Dec = sField[i * 5 + 3] == "1";
					sf.Del = sField[i * 5 + 4] == "1";
					splitFields.Add(sf);
				}				
            }
            else
            {
				// A multi search has two value sources (value1 and value2) and its own script
				// keys, while a single search uses a single value and different script keys; the
				// customFields key is the same in both.
				if (multiSearch)
				{
					useActionValue1 = DorsatecUtils.asBoolean("$0074", properties);
					useActionValue2 = DorsatecUtils.asBoolean("$0107", properties);
					actionValue1 = DorsatecUtils.asString("$0075", properties);
					actionValue2 = DorsatecUtils.asString("$0108", properties);
					staticValue1 = DorsatecUtils.asString("$0073", properties);
					staticValue2 = DorsatecUtils.asString("$0106", properties);
					multiSearchFunction = DorsatecUtils.asString("$0109", properties);
					useScript = DorsatecUtils.asBoolean("$0114", properties);
					script = DorsatecUtils.asString("$0116", properties);
                    customFields = DorsatecUtils.asBoolean("$0229", properties);
				}
				else
				{
					useActionValue = DorsatecUtils.asBoolean("$0074", properties);
					staticValue = DorsatecUtils.asString("$0073", properties);
					actionValue = DorsatecUtils.asString("$0075", properties);
					useScript = DorsatecUtils.asBoolean("$0113", properties);
					script = DorsatecUtils.asString("$0115", properties);
                    customFields = DorsatecUtils.asBoolean("$0229", properties);
				}
					// The file mode also passes through this branch, so it gets the same
					// single-search settings and field list as a plain search.
					createIfNotFound = DorsatecUtils.asBoolean("$0089", properties);

				// The field list is a semicolon string with four parts per field: part 0 is the
				// enabled flag ("1"), part 1 the display name, part 3 the local name, and part 2
				// is not read. For example "1;Name;x;cust_name" gives one enabled field shown as
				// Name and stored locally as cust_name.
				string str = DorsatecUtils.asString("$0027", properties);
				List<string> sField = DorsatecUtils.getList(str, ';');
				int field = sField.Count / 4; // each field has 4 parts
				for (int i = 0; i < field; i++)
				{
					RapField f = new RapField();
					f.localName = sField[i * 4 + 3];
                    f.displayName = sField[i * 4 + 1];
					f.enabled = sField[i * 4].Equals("1");
					fields.Add(f);
				}
            }
        }

        // ######################## Execute ########################
        public int execute()
        {
            // The mode checks run in a fixed order: a pending loopNext first, then files, then
            // split, then a table search that is local or remote.
            try
            {
                // The flag is cleared before stepping so that only one execute call is consumed.
                // With 3 rows and currentRecord 1, 1 < 2, so it moves to row 2 and jumps to
                // goToTrue. On the next pass 2 < 2 fails, so it jumps to goToFalse.
                if (loopNext)
                {
                    loopNext = false;
                    if (memoryDataset.currentRecord < memoryDataset.getRecordCount() - 1)
                    {
                        memoryDataset.next();
                        appPanel.goToAction(goToTrue);
                    }
                    else
                    {
                        appPanel.goToAction(goToFalse);
                    }
                    // CONTINUE is returned because goToAction has already chosen the next action.
                    return ActionFlow.CONTINUE;
                }

				// File mode adds one column per configured field, but each record has a single
				// slot holding the file name.
				if (files)
				{
					memoryDataset.empty();
					// Add the search fields
					for (int i = 0; i < fields.Count; i++)
					{
						memoryDataset.addColumn(fields[i].localName, "", "TEXT");
					}

					string folder = parent.getFolder("Capture");

					if (Directory.Exists(folder))
					{
						DirectoryInfo info = new DirectoryInfo(folder);
						// Record ids count from 1 in the order GetFiles returns the files; a
						// missing folder leaves the dataset with columns and no rows.
						int recId = 1;
						foreach (FileInfo file in info.GetFiles())
						{
							MemoryRecord record = new MemoryRecord(1);
							record.recId = recId;
							record.fields[0] = file.Name;
							memoryDataset.addRecord(record);
							recId++;
						}
					}

					// File and split modes return NEXT and do not use goToTrue or goToFalse.
					return ActionFlow.NEXT;
				}

				if (split)
				{
					memoryDataset.empty();
					// Add the search fields
					for (int i = 0; i < splitFields.Count; i++)
					{
						memoryDataset.addColumn(splitFields[i].Name, "", "TEXT");
					}

					// del records that the previous separator was kept at the front of val, so the
					// next search must start after it.
					bool del = false;
					string val = appPanel.getActionValue(splitValue);
					MemoryRecord record = new MemoryRecord(splitFields.Count);
					for (int i = 0; i < splitFields.Count; i++)
					{
						string chr;
						// A Dec separator such as "9" is parsed as a number and becomes the
						// character with code 9, a tab.
						if (splitFields[i].Dec)
							chr = Convert.ToChar(Convert.ToInt16(splitFields[i].Separator)).ToString();
						else
							chr = splitFields[i].Separator;

						int index;
						// Trace with val "a,b,c" and "," separators: when every field has Del set,
						// the fields become "a", "b", "c" and the separator is consumed each time.
						// When field 0 keeps it, val becomes ",b,c", the next search starts at
						// index 1 and finds index 2, and field 1 gets ",b".
						if (del)
							index = val.IndexOf(chr, 1);
						else
							index = val.IndexOf(chr);
						if (index != -1)
						{
							record.fields[i] = val.Substring(0, index);
							if (splitFields[i].Del)
							{
								del = false;
								val = val.Substring(index + 1);
							}
							else
							{
								del = true;
								val = val.Substring(index);
							}
						} 
						else
						{
	                        // When no separator is found, the whole remainder goes into this field
	                        // and val is left unchanged, so every later field receives the same
	                        // remainder.
	                        record.fields[i] = val;
						}
					}
					// Split mode produces exactly one record.
					memoryDataset.addRecord(record);

					return ActionFlow.NEXT;
				}

                RapTable tbl = appPanel.tableByName(tableName);

                // Import and export file tables are searched in the local database; with
                // createIfNotFound, the local table is created first when it does not exist.
                if (tbl.tableType.Equals(RapTable.TABLE_TYPE_IMPORT_FILE) || tbl.tableType.Equals(RapTable.TABLE_TYPE_EXPORT_FILE))
                {
					if (createIfNotFound)
					{
						if (!parent.tableExists(DorsatecUtils.getTableName(tbl, appPanel)))
						{
							DorsatecUtils.createLocalTable(parent, appPanel, tbl, "");
						}
					}
                    searchLocalTable(tbl);
                    return ActionFlow.CONTINUE;
                }

				// Offline tables are also searched locally; all other tables go to the remote
				// server.
				if (tbl.offline)
				{
					searchLocalTable(tbl);
					return ActionFlow.CONTINUE;
				}
				makeCdsRequest();
                return ActionFlow.CONTINUE;

            }
            catch (Exception e)
            {
                // Any exception from the modes, the SQL or the remote handlers ends up here: the
                // message is stored in lastError, then the action either stops the flow
                // (stopOnError, default true) or jumps to goToError.
                DorsatecUtils.lastError = e.Message;
                if (!ignoreError)
                {
                    parent.reportError("Error in action " + getName(), DorsatecUtils.lastError);
                }
				if (stopOnError)
				{
					return ActionFlow.STOP;
				}
				appPanel.goToAction(goToError);
				return ActionFlow.CONTINUE;
            }
        } // end execute

        /// <summary>
        /// Builds a SELECT against the local SQLite table, runs it on parent.DBConnection, loads
        /// the rows through cursorToRecords, then jumps to goToTrue or goToFalse depending on
        /// whether any rows were loaded.
        /// </summary>
        public void searchLocalTable(RapTable tbl)
        {
            string sep = "";
            string sql = "";
            string value1 = null;
            string value2 = null;
            List<string> memFields = new List<string>();
            List<string> resultFields = new List<string>();

            // memFields are the dataset column names and resultFields the matching reader column
            // names; the two lists line up index by index.
            setMemAndSearchField(tbl, memFields, resultFields);

            if (multiSearch)
            {
                if (useScript)
                {
                    // A script that starts with "select" in any case is used as the whole query.
                    // Any other script is treated as a WHERE condition, and getScriptSql is called
                    // a second time to build it.
                    sql = DorsatecUtils.getScriptSql(script, this, parent, tbl.fields);
                    if (sql.ToLower().StartsWith("select"))
                    {

                    }
                    else
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE " + DorsatecUtils.getScriptSql(script, this, parent, tbl.fields);
                    }
                }
                else
                {
                    // Each comparison is ORed across all search fields with a single bound
                    // @value1. With search fields a and b, Equal gives "... WHERE a= @value1 OR b=
                    // @value1 ORDER BY x", where x is the local name of the first enabled field.
                    if (multiSearchFunction.Equals("Equal"))
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ";
                        // A null value is turned into an empty string, so the parameter is still
                        // bound.
                        value1 = getValue1() ?? "";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            sql += sep + searchFields[i] + "= @value1";
                            sep = " OR ";
                        }
                        sql += " ORDER BY " + getOrderByString();
                    }
                    else if (multiSearchFunction.Equals("Not Equal"))
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ";
                        value1 = getValue1() ?? "";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            sql += sep + searchFields[i] + "<> @value1";
                            sep = " OR ";
                        }
                        sql += " ORDER BY " + getOrderByString();
                    }
                    else if (multiSearchFunction.Equals("Unique"))
                    {
                        // Unique replaces both column lists with the search fields themselves and
                        // binds no parameter, because value1 stays null.
                        memFields.Clear();
                        resultFields.Clear();
                        sql = "SELECT DISTINCT ";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            resultFields.Add(searchFields[i]);
                            RapField fld = tbl.findFieldByLocalName(searchFields[i]);
                            memFields.Add(fld.displayName);
                            sql += sep + searchFields[i];
                            sep = ", ";
                        }
                        sql += " FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " ORDER BY ";
                        sep = "";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            sql += sep + searchFields[i];
                            sep = ", ";
                        }
                    }
                    else if (multiSearchFunction.Equals("Containing"))
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ";
                        // Containing has no null fallback; concatenating null gives "%%", which
                        // matches every non-null value.
                        value1 = "%" + getValue1() + "%";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            sql += sep + searchFields[i] + " LIKE @value1";
                            sep = " OR ";
                        }
                        sql += " ORDER BY " + getOrderByString();
                    }
                    else if (multiSearchFunction.Equals("Less than"))
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ";
                        value1 = getValue1() ?? "";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            sql += sep + searchFields[i] + "< @value1";
                            sep = " OR ";
                        }
                        sql += " ORDER BY " + getOrderByString();
                    }
                    else if (multiSearchFunction.Equals("Greater than"))
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ";
                        value1 = getValue1() ?? "";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            sql += sep + searchFields[i] + "> @value1";
                            sep = " OR ";
                        }
                        sql += " ORDER BY " + getOrderByString();
                    }
                    else if (multiSearchFunction.Equals("Between"))
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ";
                        value1 = getValue1() ?? "";
                        value2 = getValue2() ?? "";
                        for (int i = 0; i < searchFields.Count; i++)
                        {
                            // Between excludes both ends: a row must be strictly greater than
                            // value1 and strictly less than value2 in at least one search field.
                            sql += sep + "(" + searchFields[i] + "> @value1 AND " + searchFields[i] + "< @value2)";
                            sep = " OR ";
                        }
                        sql += " ORDER BY " + getOrderByString();
                    }
                }
                SQLiteCommand command = new SQLiteCommand(sql, parent.DBConnection);
                // Parameters are only bound when a value was set, so script and Unique queries run
                // without them.
                if (value1 != null)
                {
                    command.Parameters.AddWithValue("@value1", value1);
                }
                if (value2 != null)
                {
                    command.Parameters.AddWithValue("@value2", value2);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // The ordered flag is set only when a script was used and its text contains
                    // "order by"; the ORDER BY clauses built above do not set it.
                    cursorToRecords(reader, memFields, resultFields, useScript && sql.ToLower().IndexOf("order by") > -1);
                } // using
                if (memoryDataset.getRecordCount() > 0)
                {
                    appPanel.goToAction(goToTrue);
                }
                else
                {
                    beepNotFound();
                    appPanel.goToAction(goToFalse);
                }
            }
            else
            {
                if (useScript)
                {
                    sql = DorsatecUtils.getScriptSql(script, this, parent, tbl.fields);
                    if (sql.ToLower().StartsWith("select"))
                    {

                    }
                    else
                    {
                        sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE " + DorsatecUtils.getScriptSql(script, this, parent, tbl.fields);
                    }
                }
                else
                {
                    sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ";
                    // The single search builds no ORDER BY, and cursorToRecords keeps only the
                    // first row because multiSearch is false.
                    value1 = getValue0() ?? "";
                    for (int i = 0; i < searchFields.Count; i++)
                    {
                        sql += sep + searchFields[i] + "= @value1";
                        sep = " OR ";
                    }
                }

				SQLiteCommand command = new SQLiteCommand(sql, parent.DBConnection);
                if (value1 != null)
                {
                    command.Parameters.AddWithValue("@value1", value1);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // Here the ordered flag depends only on the SQL text, so a single search is
                    // flagged as ordered only when its script contains "order by".
                    cursorToRecords(reader, memFields, resultFields, sql.ToLower().IndexOf("order by") > -1);
                } // using
                if (memoryDataset.getRecordCount() > 0)
                {
                    appPanel.goToAction(goToTrue);
                }
                else
                {
                    beepNotFound();
                    appPanel.goToAction(goToFalse);
                }
            }
        }

        private void makeCdsRequest()
        {
            memoryDataset.empty();
            // The ordered flag comes from the script text even when useScript is false.
            memoryDataset.isOrdered = script.ToLower().IndexOf("order by") > -1;

            RapTable tbl = appPanel.tableByName(tableName);
            if (showDialog)
            {
                parent.showWorkingDialog("Searching...");
            }

            // Two request formats: the JSON format is posted through HttpRequest and read by
            // OnTaskCompleted2, the other goes through CDSServer and is read by OnTaskCompleted.
            if (DorsatecUtils.newApi)
            {
                JObject json = new JObject();
                json.Add("cmd", "Search");
                json.Add("appid", DorsatecUtils.setting.AppID);
                json.Add("client", "CE");
                json.Add("dbname", DorsatecUtils.CdsServer);
                json.Add("user", DorsatecUtils.CdsUserName);
                json.Add("pass", DorsatecUtils.CdsPassword);

                json.Add("table", tbl.cdsId);
                if (multiSearch)
                {
                    json.Add("type", "MultiSearch");
                }
                else
                {
                    json.Add("type", "Search");
                }

                // Only enabled fields are requested. With customFields the display name is sent as
                // the field name; otherwise it is mapped to a server field id.
                JArray columns = new JArray();
                for (int i = 0; i < fields.Count; i++)
                {
                    if (fields[i].enabled)
                    {
                        JObject column = new JObject();
                        if (customFields)
                        {
                            column.Add("FieldName", fields[i].displayName);
                        }
                        else
                        {
                            column.Add("FieldName", DorsatecUtils.getCdsFieldId(parent, getName(), tbl, fields[i]));
                        }
                        columns.Add(column);
                    }
                }
                json.Add("Columns", columns);

                if (useScript)
                {
                    json.Add("script", DorsatecUtils.getScriptCds(script, this, parent, fields));
                }
                else
                {
                    json.Add("script", "");

                    // "what" repeats the multi-search function name, and only Between adds
                    // search2; a function name not listed here sends no "what" entry.
                    if (multiSearch)
                    {
                        json.Add("search1", getValue1());
                        if (multiSearchFunction.Equals("Equal"))
                        {
                            json.Add("what", "Equal");
                        }
                        else if (multiSearchFunction.Equals("Not Equal"))
                        {
                            json.Add("what", "Not Equal");
                        }
                        else if (multiSearchFunction.Equals("Unique"))
                        {
                            json.Add("what", "Unique");
                        }
                        else if (multiSearchFunction.Equals("Containing"))
                        {
                            json.Add("what", "Containing");
                        }
                        else if (multiSearchFunction.Equals("Less than"))
                        {
                            json.Add("what", "Less than");
                        }
                        else if (multiSearchFunction.Equals("Greater than"))
                        {
                            json.Add("what", "Greater than");
                        }
                        else if (multiSearchFunction.Equals("Between"))
                        {
                            json.Add("what", "Between");
                            json.Add("search2", getValue2());
                        }
                    }
                    else
                    {
                        json.Add("search1", getValue0());
                        json.Add("what", "Equal");
                    }

                    // Builds a semicolon list of server column ids: ItemNom is passed as it is,
                    // and any other name must match a field's local name and then a table field's
                    // display name. ["ItemNom", "price"] gives "ItemNom;<id of price>" once the
                    // trailing ";" is removed. With no search fields, ids is empty and Remove(-1,
                    // 1) throws, which execute's catch handles.
                    string ids = "";
                    for (int i = 0; i < searchFields.Count; i++)
                    {
                        if (searchFields[i].Equals("ItemNom"))
                        {
                            ids += "ItemNom;";
                        }
                        else 
                        {
                            RapField fld = findDbField(searchFields[i]);
                            if (fld == null)
                            {
                                throw new Exception("Cannot find search field " + searchFields[i]);
                            }
                            ids += tbl.findFieldByDisplayName(fld.displayName).cdsId + ";";
                        }
                    }
                    json.Add("columnId", ids.Remove(ids.Length - 1, 1));
                }
                // Tables flagged useIntegrationServer go to the integration server, all others to
                // the API server.
                string server = DorsatecUtils.IntegrationServer;
                if (!tbl.useIntegrationServer)
                {
                    server = DorsatecUtils.CdsApiServer;
                }
                OnTaskCompleted2(DorsatecUtils.HttpRequest(server, json.ToString()));
            }
            else
            {
                // The CDSServer request describes every field, enabled or not, in one line with
                // empty values.
                List<CDSLine> lines = new List<CDSLine>();
                CDSLine line = new CDSLine();
                for (int i = 0; i < fields.Count; i++)
                {
                    CDSField f = new CDSField();
                    f.DbInternalName = "";
                    f.DbPublicName = fields[i].displayName;
                    if (fields[i].localName.Equals("ItemNom"))
                    {
                        f.CDSInternalName = "ItemNom";
                    }
                    else
                    {
                        // A missing column is reported but the loop continues, leaving that
                        // field's server name unset.
                        if (tbl.findFieldByDisplayName(fields[i].displayName) == null)
                        {
                            parent.reportError("Error in action " + getName(), "Can not find column " + fields[i].displayName + " in table " + DorsatecUtils.getTableName(tbl, appPanel));
                        }
                        else
                        {
                            f.CDSInternalName = tbl.findFieldByDisplayName(fields[i].displayName).cdsId;
                        }
                    }

                    f.DataValue = "";

                    line.fields.Add(f);
                }
                lines.Add(line);

                // what is "MultiSearch" or "Search". notThisValue carries the comparison name
                // except for Equal, which leaves it empty, and excludeWhereStr carries the script
                // condition.
                string what;
                string notThisValue = "";
                string excludeWhereStr = "";
                string search1 = "";

                // MultiSearch
                if (multiSearch)
                {
                    what = "MultiSearch";
                    // script
                    if (useScript)
                    {
                        excludeWhereStr = DorsatecUtils.getScriptCds(script, this, parent, fields);
                    }
                    else // not script
                    {
                        search1 = getValue1();
                        if (multiSearchFunction.Equals("Equal"))
                        {

                        }
                        else if (multiSearchFunction.Equals("Not Equal"))
                        {
                            notThisValue = "Not Equal";
                        }
                        else if (multiSearchFunction.Equals("Unique"))
                        {
                            notThisValue = "Unique";
                        }
                        else if (multiSearchFunction.Equals("Containing"))
                        {
                            notThisValue = "Containing";
                        }
                        else if (multiSearchFunction.Equals("Less than"))
                        {
                            notThisValue = "Less than";
                        }
                        else if (multiSearchFunction.Equals("Greater than"))
                        {
                            notThisValue = "Greater than";
                        }
                        else if (multiSearchFunction.Equals("Between"))
                        {
                            notThisValue = "Between";
                        }
                    } // end not script
                }
                else
                {
                    what = "Search";
                    // script
                    if (useScript)
                    {
                        excludeWhereStr = DorsatecUtils.getScriptCds(script, this, parent, fields);
                    }
                    else // not script
                    {
                        search1 = getValue0();
                    }
                }

                string ids = "";
                for (int i = 0; i < searchFields.Count; i++)
                {
                    if (searchFields[i].Equals("ItemNom"))
                    {
                        ids += "ItemNom;";
                    }
                    else
                    {
                        RapField fld = findDbField(searchFields[i]);
                        if (fld == null)
                        {
                            throw new Exception("Cannot find search field " + searchFields[i]);
                        }
                        ids += tbl.findFieldByDisplayName(fld.displayName).cdsId + ";";
                    }
                }

				CDSServer cdsServer = new CDSServer();
				string responseStr = cdsServer.execute(appPanel, what, name, tbl.tableName, tbl.cdsId.ToString(), search1, 
					ids.Remove(ids.Length - 1, 1), notThisValue, lines, false, "", useScript, excludeWhereStr, tbl.useIntegrationServer);
                OnTaskCompleted(responseStr);
            }
        }

		/// <summary>
		/// Reads a CDSServer response. An error whose message is "Not found" counts as an empty
		/// result; any other error message is thrown to execute's catch.
		/// </summary>
		private void OnTaskCompleted(string responseStr)
		{
			JObject json = JObject.Parse(responseStr);

			if ((bool)json["Error"])
			{
				if (((string)json["Message"]).Equals("Not found"))
				{

				}
				else
				{
					throw new Exception((string)json["Message"]);
				}
			}
			else
			{

				// The first line defines the dataset columns from columns 1 onward, because column
				// 0 holds the record id.
				JArray lines = (JArray)json["Lines"];
				for (int i = 0; i < lines.Count; i++)
				{
					JObject line = (JObject)lines[i];
					JArray columns = (JArray)line["columns"];
					if (i == 0)
					{
						// 1st element is record Id
						for (int j = 1; j < columns.Count; j++)
						{
							memoryDataset.addColumn((string)((JObject)columns[j])["DbPublicName"], (string)((JObject)columns[j])["CDSInternalName"], "TEXT");
						}
					}

					// The record is sized to all columns but filled from index 0 with columns 1
					// onward, so its last slot is not written by this loop.
					MemoryRecord record = new MemoryRecord(columns.Count);
					if (!((string)((JObject)columns[0])["DbInternalName"]).Equals("Unique_Id"))
					{
						// A first column not named Unique_Id is reported, but its DataValue is
						// still parsed as the record id.
						parent.reportError("Error in action " + getName(), "First column is not Unique_Id");
					}
					record.recId = Convert.ToInt32((string)((JObject)columns[0])["DataValue"]);
					for (int j = 1; j < columns.Count; j++)
					{
						record.fields[j - 1] = (string)((JObject)columns[j])["DataValue"];
					}
					memoryDataset.addRecord(record);
				}
			}

			// No empty() is needed here because makeCdsRequest cleared the dataset before the
			// request.
			if (memoryDataset.getRecordCount() > 0)
			{
				appPanel.goToAction(goToTrue);
			}
			else
			{
				beepNotFound();
				appPanel.goToAction(goToFalse);
			}

			if (notifyOnExecute)
			{
				appPanel.notify(13, getName(), null);
			}
		}

		/// <summary>
		/// Reads a JSON-format response: an empty "error" string means success, "Not found" counts
		/// as no rows, and any other text is thrown to execute's catch.
		/// </summary>
		private void OnTaskCompleted2(string responseStr)
		{
			JObject json = JObject.Parse(responseStr);

			if (!((string)json["error"]).Equals(""))
			{
				if (((string)json["error"]).Equals("Not found"))
				{

				}
				else
				{
					throw new Exception((string)json["error"]);
				}
			}
			else
			{
				responseToMemoryTable(json);
			}

			if (memoryDataset.getRecordCount() > 0)
			{
				appPanel.goToAction(goToTrue);
			}
			else
			{
				beepNotFound();
				appPanel.goToAction(goToFalse);
			}

			if (notifyOnExecute)
			{
				appPanel.notify(13, getName(), null);
			}
		}

        // ######################## END Execute ########################

        private string getOrderByString()
        {
            // Returns the local name of the first enabled field, or "" when none is enabled; the
            // generated multi-search queries are sorted by it.
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].enabled)
                {
                    return fields[i].localName;
                }
            }
            return "";
        }

        public string getName()
        {
            return name;
        }

        /// <summary>
        /// Read by other actions. "NumOfRows" works even with no rows, and "Row Number" returns the
        /// current record's id, or "0" when the dataset is empty. Other names are looked up as
        /// dataset columns in the current record; an unknown name is reported and gives "", while
        /// an empty dataset gives "" with no report.
        /// </summary>
        public string getValue(string name)
        {
            if (name.Equals("NumOfRows"))
            {
                return Convert.ToString(memoryDataset.getRecordCount());
            }
            if (memoryDataset.getRecordCount() > 0)
            {
                if (name.Equals("Row Number"))
                {
                    return Convert.ToString(memoryDataset.getCurrentRecord().recId);
                }
                int fieldIndex = memoryDataset.fieldIndex(name);
                if (fieldIndex == -1)
                {
                    parent.reportError("Error in action " + getName(), "Can't find field " + name);
                    return "";
                }
                return memoryDataset.getCurrentRecord().fields[fieldIndex];
            }
            if (name.Equals("Row Number"))
            {
                return "0";
            }
            return "";
        }

        /// <summary>
        /// The index comes from the configured field list, but it is applied to the dataset's
        /// current record, so it only lines up when the dataset columns follow that list.
        /// </summary>
        public void setValue(string name, string value)
        {
            // find the field index
			int index = DorsatecUtils.findFieldIndex(name, fields);

            if (memoryDataset.getRecordCount() > 0)
            {
                // Setting "Row Number" changes the record id and still calls updateField with the
                // index found for that name.
                if (name.Equals("Row Number"))
                {
                    memoryDataset.getCurrentRecord().recId = Convert.ToInt32(value);
                }
                memoryDataset.getCurrentRecord().updateField(index, value);
            }
            else
            {
                // With no rows, it creates one record with id 1 and a column for every configured
                // field by display name; only the matching slot gets the value and the rest are
                // empty.
                MemoryRecord record = new MemoryRecord(fields.Count);
                record.recId = 1;
                for (int i = 0; i < fields.Count; i++)
                {
                    memoryDataset.addColumn(fields[i].displayName, "", "TEXT");
                    if (i == index)
                    {
                        record.fields[i] = value;
                    }
                    else
                    {
                        record.fields[i] = "";
                    }
                }
                memoryDataset.addRecord(record);
            }
        }

        public ActionScreen getScreen()
        {
            return screen;
        }

        /// <summary>
        /// Listing files also counts as a multi search, so callers treat its rows as a list.
        /// </summary>
        public bool isMultiSearch()
        {
            return multiSearch || files;
        }

        public MemoryDataset getDataset()
        {
            return memoryDataset;
        }

        public void notify(int type, string parameters)
        {
            switch (type)
            {
                // A reset for "all" or "op" clears the loaded rows; other reset parameters and
                // other notification types do nothing.
                case Notify.NOTIFY_TYPE_RESET:
                {
                    if (parameters.Equals("all") || parameters.Equals("op"))
                    {
                        memoryDataset.empty();
                    }
                    break;
                }
            }
            return;
        }

        /// <summary>
        /// Adds a "row" array to the stack item: the current record's id under "id", then each
        /// dataset column name with its value. Nothing is added when no rows are loaded.
        /// </summary>
        public void addCallStack(JObject stackItem)
        {
            if (memoryDataset.getRecordCount() > 0)
            {
                JArray jsonArray = new JArray();
                JObject item;
                // id field
                item = new JObject();
                item.Add("name", "id");
                item.Add("value", memoryDataset.getCurrentRecord().recId);
                jsonArray.Add(item);

                for (int i = 0; i < memoryDataset.getFieldsCount(); i++)
                {
                    item = new JObject();
                    item.Add("name", memoryDataset.fieldName(i));
                    item.Add("value", memoryDataset.getCurrentRecord().fields[i]);
                    jsonArray.Add(item);
                }

                stackItem.Add("row", jsonArray);
            }
        }

        /// <summary>
        /// Fills the two parallel lists from the enabled fields. With customFields both lists use
        /// the display name. Otherwise the reader column is the local name and the dataset column
        /// is the table's display name for it, with ItemNom kept as it is; a local name missing
        /// from the table leaves fld null and throws.
        /// </summary>
        private void setMemAndSearchField(RapTable tbl, List<string> memFields, List<string> resultFields)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].enabled)
                {
					if (customFields)
					{
						resultFields.Add(fields[i].displayName);
						memFields.Add(fields[i].displayName);
					}
					else
					{
						resultFields.Add(fields[i].localName);
						if (fields[i].localName.Equals("ItemNom"))
						{
							memFields.Add("ItemNom");
						}
						else
						{
							RapField fld = tbl.findFieldByLocalName(fields[i].localName);
							memFields.Add(fld.displayName);
						}
					}
                }
            }
        }

        /// <summary>
        /// Returns the first configured field whose local name matches, or null.
        /// </summary>
        private RapField findDbField(string name)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].localName.Equals(name))
                {
                    return fields[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Single-search value: the named action's value when useActionValue is set, otherwise the
        /// static text.
        /// </summary>
        private string getValue0()
        {
            if (useActionValue)
            {
                return appPanel.getActionValue(actionValue);
            }
            else
            {
                return staticValue;
            }
        }

        /// <summary>
        /// First multi-search value, chosen the same way as getValue0 from its own settings.
        /// </summary>
        private string getValue1()
        {
            if (useActionValue1)
            {
                return appPanel.getActionValue(actionValue1);
            }
            else
            {
                return staticValue1;
            }
        }

        /// <summary>
        /// Second value, used only by Between.
        /// </summary>
        private string getValue2()
        {
            if (useActionValue2)
            {
                return appPanel.getActionValue(actionValue2);
            }
            else
            {
                return staticValue2;
            }
        }

		/// <summary>
		/// Clears the dataset and loads it from the reader. Column types are fixed from the first
		/// row: Double gives REAL, Int64 gives INTEGER, and anything else, including a column the
		/// reader lacks, gives TEXT.
		/// </summary>
		private void cursorToRecords(SQLiteDataReader c, List<string> columns, List<string> resultFields, bool isOrdered)
        {
            memoryDataset.empty();
            memoryDataset.isOrdered = isOrdered;
            bool firstRecord = true;
            // for the column name we use the field name
            // for the column value we use the resultFields values
            int rCount = 0;
            while (c.Read())
            {
                rCount++;
                if (firstRecord)
                {
                    firstRecord = false;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        string type = "TEXT";
                        int index = DorsatecUtils.colIndex(c, resultFields[i]);
                        if (index != -1)
                        {
                            if (c.GetFieldType(index).Name == "Double")
                            {
                                type = "REAL";
                            }
                            if (c.GetFieldType(index).Name == "Int64")
                            {
                                type = "INTEGER";
                            }
                        }
                        memoryDataset.addColumn(columns[i], "", type);
                    }
                }
                MemoryRecord record = new MemoryRecord(resultFields.Count);
                // The record id comes from the first reader column when it is named ItemNom or id;
                // otherwise it is the 1-based row count.
                if (c.GetName(0).Equals("ItemNom") || c.GetName(0).Equals("id"))
                {
                    record.recId = c.GetInt32(0);
                }
                else
                {
                    record.recId = rCount;
                }
				// Values are fetched by reader column name, and a name with no value is stored as
				// an empty string.
				System.Collections.Specialized.NameValueCollection values = c.GetValues();
                for (int j = 0; j < resultFields.Count; j++)
                {
					string fieldName = resultFields[j];
					string val = values.Get(fieldName);
					if (val == null)
                    {
                        record.fields[j] = "";
                    }
                    else
                    {
                        int i = DorsatecUtils.colIndex(c, fieldName);
                        // A DateTime text containing "0.00.00" keeps the part before its first
                        // space; any other keeps the part after it. So "D 0.00.00" gives "D" and
                        // "D 12.30.00" gives "12.30.00".
                        if (c.GetFieldType(i).Name == "DateTime")
                        {
                            string dtStr = val.ToString();
                            if (dtStr.Contains("0.00.00"))
                            {
                                record.fields[j] = dtStr.Substring(0, dtStr.IndexOf(" "));
                            }
                            else
                            {
                                record.fields[j] = dtStr.Substring(dtStr.IndexOf(" ") + 1);
                            }
                        }
                        else
                        {
                            record.fields[j] = val.ToString();
                        }
                    }
                }
                memoryDataset.addRecord(record);
                // A single search keeps only its first row even when the query matches more.
                if (rCount == 1 && !multiSearch)
                {
                    break;
                }
            } // while

            // With no rows, the columns are still added as TEXT so that the dataset keeps its
            // column layout.
            if (firstRecord)
            {
				for (int i = 0; i < columns.Count; i++)
				{
					memoryDataset.addColumn(columns[i], "", "TEXT");
				}
            }
        }

        public string validate()
        {
            return "";
        }

        private void beepNotFound()
        {
            // Plays error.wav from the Media folder without waiting, and only when beepOnNotFound
            // is set; a failure to play is written to debug output.
            if (beepOnNotFound)
            {
                try
                {
                    try
                    {
                        DorsatecUtils.PlaySound(parent.getFolder("Media") + "error.wav", System.IntPtr.Zero, (int)(DorsatecUtils.SND.FILENAME | DorsatecUtils.SND.ASYNC));
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.Message);
                    }
                }
                catch (Exception e)
                {
                   parent.reportError("Error in action " + getName(), e.Message);
                }
            }
        }

        /// <summary>
        /// Builds the JSON-format result: one column per enabled field whose server id is not "0",
        /// typed from "DataTypes" when the response has it and TEXT otherwise. Each row's "id"
        /// becomes the record id, and every column value is read from the row under that column's
        /// server id.
        /// </summary>
        private void responseToMemoryTable(JObject response)
        {
            RapTable tbl = appPanel.tableByName(tableName);
            if (response["DataTypes"] != null)
            {
                JObject dataTypes = (JObject)response["DataTypes"];
                for (int i = 0; i < fields.Count; i++)
                {
                    if (fields[i].enabled)
                    {
						string cdsId;
						if (customFields)
						{
							cdsId = fields[i].displayName;
						}
						else
						{
							cdsId = DorsatecUtils.getCdsFieldId(parent, getName(), tbl, fields[i]);
						}
                        if (!cdsId.Equals("0"))
                        {
                            memoryDataset.addColumn(fields[i].displayName, cdsId, DorsatecUtils.getCdsDataType(dataTypes, cdsId));
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < fields.Count; i++)
                {
                    if (fields[i].enabled)
                    {
						string cdsId;
						if (customFields)
						{
							cdsId = fields[i].displayName;
						}
						else
						{
							cdsId = DorsatecUtils.getCdsFieldId(parent, getName(), tbl, fields[i]);
						}
                        if (!cdsId.Equals("0"))
                        {
                            memoryDataset.addColumn(fields[i].displayName, cdsId, "TEXT");
                        }
                    }
                }
            }

            JArray rows = (JArray)response["Rows"];
            for (int r = 0; r < rows.Count; r++)
            {
                JObject row = (JObject)rows[r];
                MemoryRecord record = new MemoryRecord(memoryDataset.getFieldsCount());
                record.recId = int.Parse((string)row["id"]);
                for (int i = 0; i < memoryDataset.getFieldsCount(); i++)
                {
                    // A row with no entry for a column's id yields null for that field, because
                    // the JObject indexer returns null for a missing key.
                    record.fields[i] = (string)row[memoryDataset.getCdsId(i)];
                }
                memoryDataset.addRecord(record);
            }
        }
    } // end Action
}
