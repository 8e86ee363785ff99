/*
 * Shows records as a grid of label and picture-box cells inside a Windows Forms panel, and runs as
 * an action in the app panel's flow. init reads the layout and column definitions from a property
 * list. execute fills an in-memory dataset from one of three sources: another action's
 * multi-search dataset, a local SQLite table for import/export file tables, or an HTTP search
 * whose JSON reply OnTaskCompleted parses. Every load path ends by sorting and calling initGrid,
 * which draws either fixed pages stepped through with footer buttons or a scrolling list that
 * grows in blocks. Click handlers, Next/Prior and getValue all share the selection fields
 * (selectedRow, selectedId, selectedCol, page). In pager mode, notify type 0 has to run before any
 * load, because initGrid calls setPosLbl, which writes to the footer label that call creates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SQLite;
using JaltaRio;

namespace Dorsatec {
	/// <summary>
	/// The class is both the panel that holds the header, grid and footer controls and the Action
	/// the app panel runs, queries through getValue and sends notify messages to.
	/// </summary>
	public class ActionTable : Panel ,Action {

		/// <summary>
		/// Sets the horizontal text position of body cells, and of header cells that have
		/// alignHeader; any setting other than "Right" or "Center" becomes Left.
		/// </summary>
		private enum Alignment { Left, Right, Center };

		/// <summary>
		/// Holds the columns in settings order. Index i here is also field i of every MemoryRecord
		/// in memoryDataset and the col stored on cells, because every load path adds dataset
		/// columns in this same order.
		/// </summary>
		private List<Column> columns = new List<Column>();
		
		public string name;
		public AppPanel appPanel;
		public ActionScreen screen;
		MainForm parent;
		Color headerColor;
		Color row1Color;
		Color row2Color;
		Color selectedColor;
		/// <summary>
		/// In pager mode this is the number of rows per page. In scroll mode init lowers it by one,
		/// and it then serves only for the scroll window in Next/Prior and for the width test in
		/// setRow.
		/// </summary>
		int numOfVisibleRows;
		/// <summary>
		/// Size of each block of rows created in scroll mode, both by initGrid and by each press of
		/// the load-more button; init forces it to at least 10.
		/// </summary>
		int numOfRowsToLoad;
		/// <summary>
		/// One name is used two ways: to look up the RapTable through tableByName, and to find an
		/// action of that name that might hold a multi-search dataset.
		/// </summary>
		string tableName;
		/// <summary>
		/// When true, cells sit side by side from the left at full row height. When false, each
		/// cell uses its column's own x, y, width and height.
		/// </summary>
		bool lockedCells;
		bool enableDelete;
		bool enableBrowse;
		public bool enableSelect;
		bool headerVisible;		
	
		Panel header;
		Panel footer = null;
		Panel grid;

		int rowHeight;
		/// <summary>
		/// Set through notify; while false, every click handler and the load-more button do
		/// nothing.
		/// </summary>
		bool IsEnabled = true;

		/// <summary>
		/// Number of records already turned into rows in scroll mode; new rows are appended after
		/// this count.
		/// </summary>
		int numOfLoadedRecords;
		Button lblMoreRows;
		
		/// <summary>
		/// Records currently shown; execute and the reset/refresh notifications empty it before it
		/// is refilled.
		/// </summary>
		private MemoryDataset memoryDataset = new MemoryDataset();

		/// <summary>
		/// Index of the column currently sorted. It is reset to -1 before each load so the next
		/// sortTable call takes the direction it is given instead of toggling it.
		/// </summary>
		int sortCol;
        /// <summary>
        /// Name matched against Column.columnName to choose the first sort column, with sortDesc
        /// giving the initial direction.
        /// </summary>
        String sortColumn = "";
        bool sortDesc = false;
        /// <summary>
        /// Name of the column whose cell value, when it holds a colour, overrides the row
        /// background in setRow.
        /// </summary>
        String colorColumn = "";
        /// <summary>
        /// A value of 0 makes header cells fall back to each column's text size in black; see
        /// createHeaderAndFooter.
        /// </summary>
        float headerTextSize = 0;
        Color headerTextColor = System.Drawing.Color.Black;
        bool headerTextBold = false;
		bool sortAsc;
		/// <summary>
		/// One-based page number, used only in pager mode to turn the page-relative selectedRow
		/// into a record index.
		/// </summary>
		int page;
		/// <summary>
		/// Footer label that shows "page / pages"; it exists only after createHeaderAndFooter has
		/// run with the pager on.
		/// </summary>
		GridCell posLbl;

        /// <summary>
        /// Timestamp of the multi-search dataset copied last time; execute skips reloading when the
        /// source still carries the same value.
        /// </summary>
        int lastDatasetTimeStamp = 0;

        /// <summary>
        /// selectedId is the recId of the selected row, or -1. selectedRow is an index into rows,
        /// so in pager mode it counts from the top of the current page.
        /// </summary>
        int selectedId = -1;
        int selectedRow = -1;
        int selectedCol = -1;

        bool usePager = true;

        /// <summary>
        /// initGrid records the record count here on each redraw.
        /// </summary>
        int prevNumOfRows = 0;

		/// <summary>
		/// The header starts at height 0 and docked to the top, and the grid fills the rest.
		/// initGrid later undocks the grid and places it by hand when a header is shown.
		/// </summary>
		public ActionTable(MainForm context){
			parent = context;

            header = new Panel();
            header.Height = 0;
            header.Dock = DockStyle.Top;
            Controls.Add(header);

            grid = new Panel();
            grid.Dock = DockStyle.Fill;
            Controls.Add(grid);
			
			grid.Top = header.Height;
		}

		/// <summary>
		/// Row panels are created once and reused on every reload; rows[i].rowNumber is always i,
		/// and rows not needed are hidden instead of removed.
		/// </summary>
		List<GridRow> rows = new List<GridRow>();
        
		/// <summary>
		/// Converts configured sizes to pixels through parent.hPx and parent.vPx, then builds the
		/// column list from several delimited settings strings that are indexed in parallel.
		/// </summary>
		public void init(List<string> properties){
			parent.positionControl(this, properties);
			
			Width = parent.hPx(DorsatecUtils.asInteger("$0004", properties));
			Height = parent.vPx(DorsatecUtils.asInteger("$0003", properties));
			rowHeight = parent.vPx(DorsatecUtils.asInteger("$0103", properties));
			headerColor = DorsatecUtils.asColor("$0059", properties);
			row1Color = DorsatecUtils.asColor("$0060", properties);
			row2Color = DorsatecUtils.asColor("$0104", properties);
			selectedColor = DorsatecUtils.asColor("$0255", properties);
			lockedCells = DorsatecUtils.asBoolean("$0101", properties);
			enableDelete = DorsatecUtils.asBoolean("$0062", properties);
			enableBrowse = DorsatecUtils.asBoolean("$0063", properties);
			enableSelect = DorsatecUtils.asBoolean("$0210", properties);
			headerVisible = DorsatecUtils.asBoolean("$0102", properties);
			numOfVisibleRows = DorsatecUtils.asInteger("$0058", properties);
            numOfRowsToLoad = DorsatecUtils.asInteger("$0227", properties);
            // Values below 10, including a missing setting read as 0, become 10.
            if (numOfRowsToLoad < 10){
                numOfRowsToLoad = 10;
            }
            sortColumn = DorsatecUtils.asString("$0153", properties);
            sortDesc = DorsatecUtils.asBoolean("$0154", properties); ;
            colorColumn = DorsatecUtils.asString("$0173", properties);
            headerTextSize = parent.vPFont(this, DorsatecUtils.asInteger("$0175", properties)) * DorsatecUtils.fontResize;
            headerTextColor = DorsatecUtils.asColor("$0177", properties);
            headerTextBold = DorsatecUtils.asBoolean("$0176", properties); ;
            usePager = DorsatecUtils.asBoolean("$0179", properties);

			// In scroll mode the visible-row count is one less than configured. Next, Prior and
			// setRow use this reduced figure.
			if (!usePager){
				numOfVisibleRows--;
			}

			BackColor = row1Color;
            grid.BackColor = row1Color;

			tableName = DorsatecUtils.asString("$0067", properties);

			// The column settings form one flat list split on character code 11, with 17 entries
			// per column. n uses integer division, so a trailing partial group is ignored; for
			// example, 36 entries give 2 columns.
			string c = DorsatecUtils.asString("$0105", properties);
            List<string> columns_settings_coded = DorsatecUtils.getList2(c, Convert.ToChar(11).ToString());

            // Captions and field names are split on ';' and indexed by the same i as the settings
            // groups, so each list needs at least n entries or the loop throws.
            List<string> columns_captions = DorsatecUtils.getList(DorsatecUtils.asString("$0088", properties), ';');
            List<string> columns_fields = DorsatecUtils.getList(DorsatecUtils.asString("$0069", properties), ';');
            // These per-column image settings are optional. A column past the end of this list
            // keeps isImage false, fixedText empty, alignHeader false, and a header text equal to
            // its field name.
            List<string> column_images = DorsatecUtils.getList2(DorsatecUtils.asString("$0174", properties), Convert.ToChar(1).ToString());
            
            int n = columns_settings_coded.Count / 17;

            for (int i = 0; i < n; i++) {
                string width = columns_settings_coded[i*17];
                string align = columns_settings_coded[i * 17 + 12];
                Alignment tempAlign;
                if (align.Equals("Right")) {
                    tempAlign = Alignment.Right;
                } else if (align.Equals("Center")) {
                    tempAlign = Alignment.Center;
                } else {
                    tempAlign = Alignment.Left;
                }
                Column col = new Column();
                // localName is matched against SQLite column names and RapTable fields. fieldName
                // names the dataset column and matches multi-search fields. columnName is what
                // colIndex, getValue, sorting and colorColumn look up.
                col.localName = columns_captions[i];
                col.fieldName = columns_settings_coded[i*17 + 1];
                col.columnName = columns_fields[i];
                col.text = columns_fields[i];
                // Slots 5 to 8 give x, y, width and height in design units; they are scaled to
                // pixels like the panel itself.
                col.x = parent.hPx(Convert.ToInt32(columns_settings_coded[i * 17 + 5]));
                col.y = parent.vPx(Convert.ToInt32(columns_settings_coded[i * 17 + 6]));
                col.width = parent.hPx(Convert.ToInt32(width));
                col.height = parent.vPx(Convert.ToInt32(columns_settings_coded[i * 17 + 8]));
                col.alignment = tempAlign;
                // Slots 2, 11 and 16 are flags that count as true only for the exact string "1".
                col.isButton = columns_settings_coded[i * 17 + 2].Equals("1");
                col.goToAction = columns_settings_coded[i * 17 + 3];
                col.returnValue = columns_settings_coded[i * 17 + 4];
                // Both colours go through StrToColor, so a slot that is not a whole number throws
                // and aborts init.
                col.color = StrToColor(columns_settings_coded[i * 17 + 9]);
                col.textColor = StrToColor(columns_settings_coded[i * 17 + 13]);
                float fSize = parent.vPFont(this, Convert.ToInt32(columns_settings_coded[i * 17 + 10])) * DorsatecUtils.fontResize;
                col.textSize = fSize;
                col.prefix = columns_settings_coded[i * 17 + 14];
                col.postfix = columns_settings_coded[i * 17 + 15];
                col.transparent = columns_settings_coded[i * 17 + 16].Equals("1");
                col.bold = columns_settings_coded[i * 17 + 11].Equals("1");
                if (column_images.Count > i) {
                    List<string> tempArray = DorsatecUtils.getList2(column_images[i], Convert.ToChar(11).ToString());
                    // getListItem with a default of "" lets short image settings lists fall back
                    // quietly instead of throwing.
                    col.isImage = DorsatecUtils.getListItem(tempArray, 5, "").Equals("1");
                    col.fixedText = DorsatecUtils.getListItem(tempArray, 6, "");
                    col.alignHeader = DorsatecUtils.getListItem(tempArray, 8, "").Equals("1");
                    // The header text is replaced only when the image settings have more than 12
                    // entries; otherwise it stays the field name.
                    if (tempArray.Count > 12) {
                        col.text = DorsatecUtils.getListItem(tempArray, 12, "");
                    }
                }
                columns.Add(col);
            }
		}
		
		/// <summary>
		/// Returns ActionFlow.NEXT when the table was filled here, or skipped, so the flow goes on.
		/// Returns STOP after the remote search, because OnTaskCompleted has already advanced and
		/// rerun the app panel. Any exception outside the inner try is reported and gives NEXT.
		/// </summary>
		public int execute(){
			try {
                Action tempTable = appPanel.findAction(tableName);
                // A source action that reports isMultiSearch supplies its dataset directly; this
                // table's own isMultiSearch is false, so one ActionTable cannot feed another.
                if (tempTable != null && tempTable.isMultiSearch()){
                    MemoryDataset ds = tempTable.getDataset();
                    // An unchanged timestamp means the source has not been reloaded, so the
                    // current rows, page and selection stay as they are.
                    if (ds.timeStamp == lastDatasetTimeStamp) {
                        return ActionFlow.NEXT;
                    }

                    memoryDataset.empty();
                    lastDatasetTimeStamp = ds.timeStamp;

                    ds.first();
                    int n = ds.getRecordCount();

                    // Builds the dataset columns. "Row Number" is always INTEGER, a matched field
                    // takes the source's data type, and a field the source lacks becomes TEXT.
                    for (int i = 0; i < columns.Count; i++) {
                        if (columns[i].fieldName.Equals("Row Number")) {
                            memoryDataset.addColumn("Row Number", "", "INTEGER");
                            continue;
                        }
                        int k = ds.fieldIndex(columns[i].fieldName);
                        if (k != -1) {
                            memoryDataset.addColumn(columns[i].fieldName, "", ds.getDataType(k));
                        } else {
                            memoryDataset.addColumn(columns[i].fieldName, "", "TEXT");
                        }
                    }


                    // Walks the source from first() with next(), copying fields by name. A "Row
                    // Number" column receives the source record's recId, not its position.
                    for (int i = 0; i < n; i++) {
                        MemoryRecord rec = new MemoryRecord(columns.Count);
                        rec.recId = ds.getCurrentRecord().recId;

                        for (int j = 0; j < columns.Count; j++){
                            if (columns[j].fieldName.Equals("Row Number")) {
                                rec.fields[j] = Convert.ToString(rec.recId);
                                continue;
                            }
                            int k = ds.fieldIndex(columns[j].fieldName);
                            string temp;
                            if (k != -1) {
                                temp = ds.getCurrentRecord().fields[k];
                            } else {
                                // The error is reported once for every record that lacks the
                                // column, and the field is left empty.
                                appPanel.parent.reportError("Error in action " + getName() + "\nCannot find column " + columns[j].fieldName, "");
                                temp = "";
                            }
                            rec.fields[j] = temp;
                        }
                        memoryDataset.addRecord(rec);

                        ds.next();
                    }
                    
                    // The table is sorted only when the source is not already ordered.
                    // getSortColumn falls back to column 0 when no name matches.
                    sortCol = -1;
                    if (!ds.isOrdered) {
                        sortTable(getSortColumn(), getSortDesc());
                    }
                    initGrid();

                    return ActionFlow.NEXT;
                }

				// From here on, the dataset is rebuilt from the RapTable named by tableName; if
				// none is found, the outer catch reports the error and returns NEXT.
				memoryDataset.empty();
				RapTable tbl = appPanel.tableByName(tableName);
                if (tbl.tableType == RapTable.TABLE_TYPE_IMPORT_FILE || tbl.tableType == RapTable.TABLE_TYPE_EXPORT_FILE) {
                    searchLocalTable(tbl);
                    sortCol = -1;
                    // Import/export tables use getSortColumn2, which returns -1 when no sort
                    // column is configured; sortTable then calls sort(-1, false) instead of
                    // sorting by column 0.
                    sortTable(getSortColumn2(), getSortDesc());
                    initGrid();
                    return ActionFlow.NEXT;
                }
                
                try {
					// The working dialog stays open until initGrid hides it at the end of
					// OnTaskCompleted.
					parent.showWorkingDialog("Fetching records...");
					JObject postJa = new JObject();
					postJa.Add("cmd", "Search");
                    postJa.Add("appid",DorsatecUtils.setting.AppID);
					postJa.Add("client", "CE");
					postJa.Add("dbname",DorsatecUtils.CdsServer);
					postJa.Add("user",DorsatecUtils.CdsUserName);
					postJa.Add("pass",DorsatecUtils.CdsPassword);
					postJa.Add("type", "table");
					postJa.Add("table", tbl.cdsId);
					JArray ja1 = new JArray();

					// Sends one field id for each column, in column order. "ItemNom" is sent as
					// "0". Other fields are found by localName, and a field missing from the
					// RapTable throws into the catch below.
					for (int i = 0; i < columns.Count; i++) {
						JObject ja2 = new JObject();
                        if(columns[i].fieldName.Equals("ItemNom")){
                            ja2.Add("FieldName", "0");
                        }else{
                            ja2.Add("FieldName", tbl.findFieldByLocalName(columns[i].localName).cdsId);
                        }
						
						ja1.Add(ja2);
					}
					postJa.Add("Columns", ja1);

                    String url = DorsatecUtils.IntegrationServer;
                    // Tables not flagged for the integration server are sent to the API server
                    // instead.
                    if (!tbl.useIntegrationServer)
                    {
                        url = DorsatecUtils.CdsApiServer;
                    }
                    // The request is synchronous, so OnTaskCompleted runs, including its
                    // goToNextAction and run, before execute returns STOP.
                    string response = DorsatecUtils.HttpRequest(url, postJa.ToString());
					
					OnTaskCompleted(response);
					
				} catch (Exception ex){
					parent.reportError("Error in action " + getName(), ex.Message);
				}
				return ActionFlow.STOP;
			}catch(Exception e){
				parent.reportError ("Error in action " +getName(), e.Message);
				return ActionFlow.NEXT;
			}
		}

		/// <summary>
		/// Reads every row of the local SQLite table. The dataset columns are created while the
		/// first row is read, so their types come from the reader. With no rows at all, every
		/// column is added as TEXT after the loop.
		/// </summary>
		private void searchLocalTable(RapTable tbl) {
			if(parent.tableExists(DorsatecUtils.getTableName(tbl, appPanel))){
					string sql = "SELECT * FROM " + DorsatecUtils.getTableName(tbl, appPanel);
					SQLiteCommand cmd = new SQLiteCommand(sql, parent.DBConnection);
					SQLiteDataReader reader = cmd.ExecuteReader();
					try{
						bool first = true;
						while (reader.Read()){
							if (first){
								first = false;
								for (int j = 0; j < columns.Count; j++){
									if (columns[j].fieldName.Equals("Row Number")){
										memoryDataset.addColumn("Row Number","","INTEGER");
										continue;
									}
									string type = "TEXT";
                                    // Columns are matched by localName. A column the reader lacks
                                    // stays TEXT here and, in the record loop below, raises an
                                    // exception that leaves its field empty.
                                    int idx = DorsatecUtils.colIndex(reader, columns[j].localName);
                                    if (idx != -1) {
                                        // Only Double and Int64 column types are told apart, as
                                        // REAL and INTEGER; every other type, dates included, is
                                        // stored as TEXT.
                                        if (reader.GetFieldType(idx).Name == "Double") {
                                            type = "REAL";
                                        }

                                        if (reader.GetFieldType(idx).Name == "Int64"){
                                            type = "INTEGER";
                                        }
                                    }
                                    memoryDataset.addColumn(columns[j].fieldName,"", type);
								}
							}

							MemoryRecord rec = new MemoryRecord(columns.Count);
                            // The record id is read from the first column of the SELECT * result
                            // as a 32-bit integer.
                            rec.recId = reader.GetInt32(0); ;

                            for (int j = 0; j < columns.Count; j++) {
                                int idx = DorsatecUtils.colIndex(reader, columns[j].localName);
                                try
                                {
                                    // Date values are cut at the first space of their
                                    // culture-formatted text. Text containing "0.00.00" keeps the
                                    // part before the space; any other value keeps the part after
                                    // it.
                                    if (reader.GetFieldType(idx).Name == "DateTime")
                                    {
                                        string temp = reader.GetValue(idx).ToString();
                                        if (temp.Contains("0.00.00"))
                                        {
                                            rec.fields[j] = temp.Substring(0, temp.IndexOf(" "));
                                        }
                                        else
                                        {
                                            rec.fields[j] = temp.Substring(temp.IndexOf(" ") + 1);
                                        }
                                    }
                                    else
                                    {
                                        rec.fields[j] = reader.GetValue(idx).ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                    rec.fields[j] = "";
                                }
                            }
							memoryDataset.addRecord(rec);
						}
						if (first) { //no records
							for (int i = 0; i < columns.Count; i++){
								memoryDataset.addColumn(columns[i].fieldName,"", "TEXT");
							}
						}
					} finally {
						reader.Close ();
						cmd.Dispose ();
					}
				}
		}
		
		/// <summary>
		/// The "error" field is read as a string. An empty value means success. "Not found" leaves
		/// the table empty without any message. Any other text is stored in lastError and reported.
		/// If the field is missing, the null string throws and the catch reports it.
		/// </summary>
		private void OnTaskCompleted(string responseStr){
			try {
				JObject data = JObject.Parse(responseStr);
				if (!((string)data["error"]).Equals("")){
                    if (!((string)data["error"]).Equals("Not found")){
                        DorsatecUtils.lastError = (string)data["error"];

                        parent.reportError("Error in action " + getName() + "\n" + (string)data["error"], "");
                    }
				}else{
					RapTable tbl = appPanel.tableByName(tableName);
					// Each dataset column keeps the server field id as its cdsId, so the row loop
					// can read fields by getCdsId(j). An id of "0" is typed INTEGER; every other
					// type comes from the DataTypes map.
					JObject DataTypes = (JObject)data["DataTypes"];
					for (int i = 0; i < columns.Count; i++) {
                        string cds = tbl.findFieldByLocalName(columns[i].localName).cdsId;
                        if (cds.Equals("0"))
                        {
                            memoryDataset.addColumn(columns[i].fieldName, cds, "INTEGER");
                        }
                        else
                        {
                            memoryDataset.addColumn(columns[i].fieldName, cds, DorsatecUtils.getCdsDataType(DataTypes, cds));
                        }
					}
					
					JArray Rows = (JArray)data["Rows"];
                    for (int i = 0; i < Rows.Count; i++) { 
						JObject Record = (JObject)Rows[i];
						MemoryRecord rec = new MemoryRecord(memoryDataset.getFieldsCount());
                        // The record id is parsed with Int32.Parse. A non-numeric id throws into
                        // the catch, which stops the loop; rows already added remain.
                        rec.recId = Int32.Parse((string)Record["id"]);
						
						for (int j = 0; j < memoryDataset.getFieldsCount(); j++) {
							// A field missing from the row object is stored as null.
							rec.fields[j] = (string)Record[memoryDataset.getCdsId(j)];
						}
						
						memoryDataset.addRecord(rec);
					}
				}
			} catch (Exception ex){
				parent.reportError("Error in action " +getName(), ex.Message);
			}
			// Whether or not parsing failed, the dataset is sorted, the grid is rebuilt and the
			// app panel moves to its next action.
			sortCol = -1;
            sortTable(getSortColumn(), getSortDesc());
            initGrid();
			
			appPanel.goToNextAction();
			appPanel.run();
		}

		public String getName(){
			return name;
		}

		/// <summary>
		/// Returns "" when nothing is selected or the dataset is empty. The name "SelectedRow"
		/// reads the column of the last clicked cell. Any other name is looked up by columnName and
		/// always returns that cell's text. Only "SelectedRow" on a column whose returnValue is not
		/// "Cell Value" returns selectedId.
		/// </summary>
		public String getValue(string name){
            if (selectedRow != -1 && memoryDataset.getRecordCount() > 0) {
				int n = 0;
                if (name.Equals("SelectedRow")) {
                    n = selectedCol;
                } else {
                    n = colIndex(name);
                }

                if (n != -1) {
                    if (columns[n].returnValue.Equals("Cell Value") || columns[n].columnName.Equals(name)) {
						if (usePager){
							// This turns the page-relative row into a record index; for example,
							// page 3 with 10 rows per page and selectedRow 4 reads record 24.
							memoryDataset.goToRecord(selectedRow + (page - 1)*numOfVisibleRows);
						}else{
							memoryDataset.goToRecord(selectedRow);
						}
						return memoryDataset.getCurrentRecord().fields[n];
					}else{
						return Convert.ToString(selectedId);
					}
				}
			}
			return "";
		}
		
		public void setValue(string name,string value){
			
		}
		
		public ActionScreen getScreen(){
			return screen;
		}

		/// <summary>
		/// Other tables cannot use this one as a multi-search source, because it reports false here
		/// and returns no dataset.
		/// </summary>
		public bool isMultiSearch() {
			return false;
		}

		public MemoryDataset getDataset() {
			return null;
		}

		public void notify(int type, string parameters)
	    {
	        switch (type)
	        {
	            // Type 0 builds the header and footer, and type 11 makes this table the parent's
	            // activeTable; the named Notify constants handle the rest.
	            case 0:
					createHeaderAndFooter();
					break;
                case 11:
                    parent.activeTable = this;
                    break;
	            case Notify.NOTIFY_TYPE_RESET:
					memoryDataset.empty();
					initGrid();
	                break;
	            // Only a refresh whose parameter equals this table's tableName clears it; other
	            // tables ignore the message.
	            case Notify.NOTIFY_TYPE_REFRESH_TABLE_VARIABLES:
					if (tableName.Equals(parameters)) {
						memoryDataset.empty();
						initGrid();
					}
	                break;
	            case Notify.NOTIFY_TYPE_SHOW:
	                Visible = true;
	                break;
	            case Notify.NOTIFY_TYPE_HIDE:
	                Visible = false;
	                break;
	            case Notify.NOTIFY_TYPE_ENABLE:
	                IsEnabled = true;
	                break;
	            case Notify.NOTIFY_TYPE_DISABLE:
	                IsEnabled = false;
	                break;
            }
        }

        public void addCallStack(JObject stackItem) { }
		
		/// <summary>
		/// Disposes the old header cells so that calling this again rebuilds the header cleanly.
		/// The footer, in contrast, is created only once.
		/// </summary>
		void createHeaderAndFooter(){
			while (header.Controls.Count > 0) header.Controls[0].Dispose();

			if (headerVisible){
				header.Visible = true;
				header.BackColor = headerColor;
				
				int left = 0;
				// This blank header cell is hPx(15) wide, the same width as the delete cell at the
				// start of each row, so the header labels stay above their columns.
				if (enableDelete){
					
					HeaderCell cell = new HeaderCell();
					cell.Text = "";
					cell.TextAlign = ContentAlignment.MiddleCenter;
					cell.BackColor = headerColor;
					
					cell.Width =  parent.hPx(15) - 2;
					cell.Height = rowHeight;
					cell.Left = left;
					cell.Top = 0;
					left += parent.hPx(15);
					
					header.Controls.Add(cell);
				}
				
				for (int i = 0; i < columns.Count; i++) {
                    // Columns of width 0 get no header cell, and likewise no row cell in
                    // addEmptyRow or setRow.
                    if (columns[i].width > 0) {
                        HeaderCell cell = new HeaderCell();
                        cell.col = i;
                        cell.Text = columns[i].text;
                        // Header text follows the column's alignment only when alignHeader is set;
                        // otherwise it is centred.
                        if (columns[i].alignHeader) {
                            switch (columns[i].alignment) {
                                case Alignment.Right:
                                    cell.TextAlign = ContentAlignment.MiddleRight;
                                    break;
                                case Alignment.Center:
                                    cell.TextAlign = ContentAlignment.MiddleCenter;
                                    break;
                                default:
                                    cell.TextAlign = ContentAlignment.MiddleLeft;
                                    break;
                            }
                        } else {
                            cell.TextAlign = ContentAlignment.MiddleCenter;
                        }
                        cell.BackColor = headerColor;
                        // A positive header text size applies the configured header font, weight
                        // and colour to every header cell. Otherwise each cell uses its column's
                        // text size in regular black.
                        if (headerTextSize > 0) {
                            FontStyle font = FontStyle.Regular;
                            if (headerTextBold) {
                                font = FontStyle.Bold;
                            }
                            cell.Font = new Font("Arial", headerTextSize, font);
                            cell.ForeColor = headerTextColor;
                        } else {
                            cell.Font = new Font("Arial", columns[i].textSize, FontStyle.Regular);
                            cell.ForeColor = Color.Black;
                        }


                        // Locked layout places header cells side by side using the running left
                        // offset. Free layout uses each column's own x and y, matching where
                        // addEmptyRow puts the body cells.
                        if (lockedCells) {
                            cell.Width = columns[i].width - 2;
                            cell.Height = rowHeight;
                            cell.Left = left;
                        } else {
                            cell.Width = columns[i].width - 2;
                            cell.Height = columns[i].height;
                            cell.Left = columns[i].x;
                            cell.Top = columns[i].y;
                        }
                        // Clicking a header sorts by that column; see header_Click.
                        cell.Click += new EventHandler(header_Click);
					
                        left += columns[i].width;
					
                        header.Controls.Add(cell);
                    }
				}
				header.Height = rowHeight;
			}else{
				header.Visible = false;
			}
			
			// The footer has five cells, each a fifth of the footer width: first, prior, position
			// label, next and last. The widths are read at creation time and are not updated
			// later.
			if (usePager){
				if (footer == null){
					footer = new Panel();
					footer.Height = rowHeight;
					footer.BackColor = headerColor;
					footer.Dock = DockStyle.Bottom;
					Controls.Add(footer);

					int fSize = 8;

                    GridCell cell1 = new GridCell();
					cell1.Text = "|<";
					cell1.Width = footer.Width/5;
					cell1.Height = footer.Height;
					cell1.Left = 0;
					cell1.Top = 0;
					cell1.BackColor = headerColor;
					cell1.TextAlign = ContentAlignment.MiddleCenter;	
					cell1.Font = new Font("Arial", fSize,FontStyle.Regular);
					cell1.ForeColor = Color.Black;
					cell1.Click += new EventHandler(btnFirst_Click);
					
					footer.Controls.Add(cell1);
					
					GridCell cell2 = new GridCell();
					cell2.Text = "<<";
					cell2.Width = footer.Width/5;
					cell2.Height = footer.Height;
					cell2.Left = footer.Width/5;
					cell2.Top = 0;
					cell2.BackColor = headerColor;
					cell2.TextAlign = ContentAlignment.MiddleCenter;	
					cell2.Font = new Font("Arial", fSize,FontStyle.Regular);
					cell2.ForeColor = Color.Black;
					cell2.Click += new EventHandler(btnPrior_Click);
					
					footer.Controls.Add(cell2);
					
					posLbl = new GridCell();
					posLbl.Text = "";
					posLbl.Width = footer.Width/5;
					posLbl.Height = footer.Height;
					posLbl.Left = footer.Width/5*2;
					posLbl.Top = 0;
					posLbl.BackColor = headerColor;
					posLbl.TextAlign = ContentAlignment.MiddleCenter;	
					posLbl.Font = new Font("Arial", fSize,FontStyle.Regular);
					posLbl.ForeColor = Color.Black;
					
					footer.Controls.Add(posLbl);
					
					GridCell cell3 = new GridCell();
					cell3.Text = ">>";
					cell3.Width = footer.Width/5;
					cell3.Height = footer.Height;
					cell3.Left = footer.Width/5*3;
					cell3.Top = 0;
					cell3.BackColor = headerColor;
					cell3.TextAlign = ContentAlignment.MiddleCenter;	
					cell3.Font = new Font("Arial", fSize,FontStyle.Regular);
					cell3.ForeColor = Color.Black;
					cell3.Click += new EventHandler(btnNext_Click);
					
					footer.Controls.Add(cell3);
					
					GridCell cell4 = new GridCell();
					cell4.Text = ">|";
					cell4.Width = footer.Width/5;
					cell4.Height = footer.Height;
					cell4.Left = footer.Width/5*4;
					cell4.Top = 0;
					cell4.BackColor = headerColor;
					cell4.TextAlign = ContentAlignment.MiddleCenter;	
					cell4.Font = new Font("Arial", fSize,FontStyle.Regular);
					cell4.ForeColor = Color.Black;
					cell4.Click += new EventHandler(btnLast_Click);
					
					footer.Controls.Add(cell4);

				}
			}
		}
		
		/// <summary>
		/// Page count is the ceiling of records divided by rows per page; for example, 23 records
		/// at 10 per page give 2 remainder 3, so 3 pages and "1 / 3". An empty dataset shows "page
		/// / 0".
		/// </summary>
		void setPosLbl(){
			int n = 0;
			n = memoryDataset.getRecordCount()/numOfVisibleRows;
			if (memoryDataset.getRecordCount() % numOfVisibleRows > 0){
				n++;
			}

			posLbl.Text = Convert.ToString(page) + " / " + Convert.ToString(n);
		}
		
		/// <summary>
		/// After a move with Next or Prior, runs the goToAction of the first button column, if
		/// there is one and the table is enabled; otherwise nothing happens.
		/// </summary>
		private void jumpAfterUpDown(){
			for (int i = 0; i < columns.Count; i++) {
				if (IsEnabled && columns[i].isButton) {
					selectedCol = i;
					appPanel.goToAction(columns[i].goToAction);
					appPanel.run();
					return;
				}
			}
		}
		
		/// <summary>
		/// Moves the selection down one row, but only when selection is enabled and rows exist.
		/// </summary>
		public void Next(){
			if (enableSelect && rows.Count > 0){
				if (usePager){
					// The pager branch compares the absolute record index with the last record.
					// For example, with 25 records, 10 per page, page 1 and selectedRow 9: 9 < 24,
					// newRow 10 reaches the page size, so it turns to page 2 and selects row 0.
					if (selectedRow + (page - 1)*numOfVisibleRows < memoryDataset.getRecordCount() - 1){
						int newRow = selectedRow + 1;
						if (newRow >= numOfVisibleRows){
							btnNext_Click(null, null);
							newRow = 0;
						}
						setSelectedRow(newRow);
						jumpAfterUpDown();
					}
				}else{
					// In scroll mode the move stops at the last row that exists and is visible, so
					// it never goes past the loaded block.
					if (rows.Count > selectedRow){
						int newRow = selectedRow + 1;
						if (newRow >= rows.Count || rows[newRow].Visible == false){
							return;
						}
						setSelectedRow(newRow);
						
						// AutoScrollPosition.Y reads as a negative offset, so start is the index
						// of the first row in view. A step just past the window scrolls by one
						// row; a larger jump puts the selected row at the top. For example, Y -60
						// at row height 20 gives start 3.
						int start = - grid.AutoScrollPosition.Y/rowHeight;
						if (selectedRow+1 > numOfVisibleRows+start){
							if (selectedRow == numOfVisibleRows+start){
								grid.AutoScrollPosition = new System.Drawing.Point(0, (start + 1) * rowHeight);
							}else{
								grid.AutoScrollPosition = new System.Drawing.Point(0, selectedRow * rowHeight);
							}
						} else if (start > selectedRow) {
							grid.AutoScrollPosition = new System.Drawing.Point(0, selectedRow * rowHeight);
						}
						
						jumpAfterUpDown();
					}
				}
			}
		}
		
		public void Prior(){
			// Needs an absolute record index above 0, so Prior at the very first record does
			// nothing.
			if (enableSelect && selectedRow + (page - 1)*numOfVisibleRows > 0 && rows.Count > 0){
				int newRow = selectedRow - 1;
				if (usePager){
					// Stepping above the first row of a page turns to the previous page and
					// selects its last row.
					if (newRow < 0){
						btnPrior_Click(null, null);
						newRow = numOfVisibleRows - 1;
					}
					setSelectedRow(newRow);
					jumpAfterUpDown();
				}else{
					
					setSelectedRow(newRow);
					
					int start = - grid.AutoScrollPosition.Y/rowHeight;
					
					// If the selection sits one row above the window, it scrolls up one row.
					// Otherwise, when the selection is outside the window, it scrolls so the
					// selected row is at the bottom.
					if (selectedRow < start){
						if (selectedRow == start - 1){
							grid.AutoScrollPosition = new System.Drawing.Point(0, (start - 1) * rowHeight);	
						}else{
							grid.AutoScrollPosition = new System.Drawing.Point(0, (selectedRow - numOfVisibleRows + 1) * rowHeight);	
						}
						
					} else if (start+numOfVisibleRows-1 < selectedRow) {
						grid.AutoScrollPosition = new System.Drawing.Point(0, (selectedRow - numOfVisibleRows + 1)* rowHeight);
					}
					
					jumpAfterUpDown();
				}
			}
		}
		
		/// <summary>
		/// The four page handlers fill up to numOfVisibleRows row panels starting at record (page -
		/// 1) * numOfVisibleRows, and hide the rest. Layout is suspended while they do so. None of
		/// them changes selectedRow, which keeps its index within the page.
		/// </summary>
		private void btnFirst_Click(object sender, EventArgs e){
			page = 1;

            grid.SuspendLayout();
            try
			{
			int row = 0;
			int pos = 0;
			while (pos < memoryDataset.getRecordCount() && row < numOfVisibleRows){
                memoryDataset.goToRecord(pos);
				setRow(row, memoryDataset.getCurrentRecord());
				row++;
				pos++;
			}
			
			hideUnusedRows(row);
			
			}
			finally {
				grid.ResumeLayout();
			}
			
			setPosLbl();
		}
		
		private void btnNext_Click(object sender, EventArgs e){
			// Moves only if records remain beyond this page; for example, with 20 records at 10
			// per page, page 2 gives 20 < 20, which is false, so nothing changes.
			if(page*numOfVisibleRows < memoryDataset.getRecordCount()){
				page++;
				
				grid.SuspendLayout();
				try
				{
				int row = 0;
				int pos = (page - 1)*numOfVisibleRows;
				while (pos < memoryDataset.getRecordCount() && row < numOfVisibleRows){
	                memoryDataset.goToRecord(pos);
					setRow(row, memoryDataset.getCurrentRecord());
					row++;
					pos++;
				}

				hideUnusedRows(row);
				}
				finally {
					grid.ResumeLayout();
				}
				setPosLbl();
			
			}
		}
		
		private void btnPrior_Click(object sender, EventArgs e){
			if(page > 1){
				page--;
				
				grid.SuspendLayout();
				try
				{
				int row = 0;
				int pos = (page - 1)*numOfVisibleRows;
				while (pos < memoryDataset.getRecordCount() && row < numOfVisibleRows){
	                memoryDataset.goToRecord(pos);
					setRow(row, memoryDataset.getCurrentRecord());
					row++;
					pos++;
				}
				
				hideUnusedRows(row);
				}
				finally {
					grid.ResumeLayout();
				}
				setPosLbl();
			}
		}
		
		private void btnLast_Click(object sender, EventArgs e){
			// The last page is the ceiling of the record count over the page size, and at least 1;
			// for example, 25 records at 10 per page give page 3, filling rows 0–4 from record 20.
			page = memoryDataset.getRecordCount()/numOfVisibleRows;
			if (page == 0){
				page = 1;
			} else if (memoryDataset.getRecordCount() % numOfVisibleRows > 0){
				page++;
			}
			
			grid.SuspendLayout();
			try
			{
			int row = 0;
			int pos = (page - 1)*numOfVisibleRows;
			while (pos < memoryDataset.getRecordCount() && row < numOfVisibleRows){
                memoryDataset.goToRecord(pos);
				setRow(row, memoryDataset.getCurrentRecord());
				row++;
				pos++;
			}
			
			hideUnusedRows(row);
			}
			finally {
				grid.ResumeLayout();
			}
			setPosLbl();
		}
		
		/// <summary>
		/// Hides every row panel from index from to the end; panels are never removed, so later
		/// loads can reuse them.
		/// </summary>
		void hideUnusedRows(int from) {
			while (from < rows.Count){
				rows[from].Visible = false;
				from = from + 1;
			}
		}
		
		/// <summary>
		/// Rebuilds the visible rows after every data change and always returns to page 1 with row
		/// 0 selected. In pager mode it makes sure a full page of row panels exists. In scroll mode
		/// it creates panels only as needed, up to one block.
		/// </summary>
		void initGrid(){
			parent.showWorkingDialog("Loading...");
			grid.SuspendLayout();
			try {

                prevNumOfRows = memoryDataset.getRecordCount();

				page = 1;
				if (lblMoreRows != null){
					lblMoreRows.Visible = false;
				}
				
				int row = 0;

                if (usePager)
                {
                    while (rows.Count < numOfVisibleRows) {
                    addEmptyRow();
                   }
                   while (row < memoryDataset.getRecordCount() && row < numOfVisibleRows) {
                        memoryDataset.goToRecord(row);
                        setRow(row, memoryDataset.getCurrentRecord());
                        row++;
                   }
                    setPosLbl();
                }
                else
                {
				    grid.AutoScroll = true;

                    while (row < memoryDataset.getRecordCount() && row < numOfRowsToLoad)
                    {
                        memoryDataset.goToRecord(row);

                        // Panels from an earlier, larger load are reused; new ones are created
                        // only when the block reaches past the current panel count.
                        if (rows.Count <= row) {
                            addEmptyRow();
                        }
                        setRow(row, memoryDataset.getCurrentRecord());
                        
                        row++;
                    }
                    numOfLoadedRecords = row;
                }
				
				hideUnusedRows(row);

                selectedId = -1;

				// Row 0 is selected even when the dataset is empty; getValue guards against that
				// case by checking the record count.
				setSelectedRow(0);
				selectedCol = 0;
	
				if (usePager){
					
				} else {
					// The load-more button appears only when browsing is enabled and some records
					// were left out of the first block.
					if (numOfLoadedRecords < memoryDataset.getRecordCount() && enableBrowse){
						addMoreRecordsLabel();
					}
				}
				
				
			} finally {
				grid.ResumeLayout();
				parent.hideWorkingDialog();
			}
			
			// With a visible header the grid is undocked and placed below it, shortened by the
			// footer's height when a footer exists; without a header the grid fills the panel.
			if (headerVisible){
				grid.Dock = DockStyle.None;
				grid.Top = header.Height;
				grid.Left = 0;
				grid.Width = Width;
				grid.Height  = Height - header.Height;
				
				if (footer != null){
					grid.Height = grid.Height - footer.Height;
				}
			} else {
				grid.Dock = DockStyle.Fill;
			}
			
		}
		
		/// <summary>
		/// Appends up to one more block of rows in scroll mode, then restores the scroll position.
		/// AutoScrollPosition reads negative but must be set with positive values, hence Math.Abs.
		/// </summary>
		void addMoreRows(){
			
			Point p = grid.AutoScrollPosition;
			
			parent.showWorkingDialog("Loading...");
			grid.SuspendLayout();
			try {
				int row = 0;
				int pos = numOfLoadedRecords;
				while (pos < memoryDataset.getRecordCount() && row < numOfRowsToLoad){
                    memoryDataset.goToRecord(pos);
					// Each pass adds a panel and then fills rows[pos], so the panels stay lined up
					// with record indexes.
					addEmptyRow();
					setRow(pos, memoryDataset.getCurrentRecord());
					row++;
					pos++;
				}
				numOfLoadedRecords = pos;
				
				hideUnusedRows(pos);
				
				setSelectedRow(0);
				selectedCol = 0;
				
				if (numOfLoadedRecords < memoryDataset.getRecordCount()){
					addMoreRecordsLabel();
				}else{
					lblMoreRows.Visible = false;
				}
				
			} finally {
				grid.ResumeLayout();
				grid.AutoScrollPosition = new System.Drawing.Point(Math.Abs(p.X), Math.Abs(p.Y));
				parent.hideWorkingDialog();
			}
		}
		
		/// <summary>
		/// Records the row and, when selection is enabled, resets every row to its stripe colour
		/// before painting the selected one. In pager mode the index is reduced modulo the page
		/// size; for example, 13 with 10 per page paints row 3.
		/// </summary>
		void setSelectedRow(int r) {
			selectedRow = r;
			if (enableSelect){
				if (usePager){
					int row = r % numOfVisibleRows;
					if (rows.Count > row){
						selectedId = rows[row].rowId;

						for (int i = 0; i < rows.Count; i++){
							setRowColor(rows[i],rows[i].color);
						}
						
						setRowColor(rows[row],selectedColor);
					}
					
				}else{
					if (rows.Count > r){
						selectedId = rows[r].rowId;

						for (int i = 0; i < rows.Count; i++){
							setRowColor(rows[i],rows[i].color);
						}
						
						setRowColor(rows[r],selectedColor);
					}
				}
			}
		}
		
		/// <summary>
		/// The button is created once and then moved below the last loaded row. Adding the negative
		/// scroll offset keeps it in the right place after scrolling; for example, 30 rows at
		/// height 20 scrolled by 100 gives a Top of 500.
		/// </summary>
		void addMoreRecordsLabel(){
			if (lblMoreRows == null){
				lblMoreRows = new Button();
				lblMoreRows.Text = "Load more records";
				lblMoreRows.Click += new EventHandler(lblMoreRows_Click);
                lblMoreRows.Left = 0;
				lblMoreRows.Width = grid.Width - 19;
				lblMoreRows.Height = rowHeight;
				
				grid.Controls.Add(lblMoreRows);
			}
			
			lblMoreRows.Top = numOfLoadedRecords*rowHeight + grid.AutoScrollPosition.Y;
			lblMoreRows.Visible = true;
		}
		
		void lblMoreRows_Click(object sender, EventArgs e) {
			if (IsEnabled){
				addMoreRows();
			}
		}
		
		/// <summary>
		/// Fills an existing row panel from one record and makes it visible. In scroll mode the row
		/// is narrowed by 19 pixels when there are more records than numOfVisibleRows.
		/// </summary>
		void setRow(int rowNumber, MemoryRecord rec){
			GridRow row = rows[rowNumber];
            row.rowId = rec.recId;
			if (usePager){
				row.Width = grid.Width;
			}else{

                if (memoryDataset.getRecordCount() > numOfVisibleRows)
                {
					row.Width = grid.Width - 19;
                }else{
                    row.Width = grid.Width;
                }
				
            }
			row.Visible = true;

			// Odd row indexes get row1Color and even ones row2Color, so row 0 uses row2Color. Both
			// the current BackColor and the saved stripe colour are set.
			if (rowNumber % 2 == 1){
				row.color = row1Color;
				row.BackColor = row1Color;
			}else{
				row.color = row2Color;
				row.BackColor = row2Color;
			}

            // A colour-column value starting with "#" is read as an HTML colour; any other value
            // is read as an integer. Values that fail to parse are ignored and the stripe colour
            // stays.
            if(!colorColumn.Equals("")){
                int n = colIndex(colorColumn);
                if (n != -1) {
                    string temp = rec.fields[n];
                    if (!temp.Equals("")) {
                        try{
                            if (temp.StartsWith("#")) {
                                row.BackColor = DorsatecUtils.intToColor(DorsatecUtils.HtmlToColor(temp));
                            } else {
                                row.BackColor = DorsatecUtils.intToColor(Convert.ToInt32(temp));
                            }
                        }catch(Exception){
                        }
                    }

                }
            }
			
			// i walks the columns and j walks the row's cells; j advances only for columns with
			// width above 0, because those are the only ones that have cells.
			for (int i = 0, j = 0; i < columns.Count; i++) {
                if (columns[i].width > 0) {
                    if (columns[i].isImage) {
                        ImageCell cell = (ImageCell)row.cells[j];
                        if (columns[i].fixedText.Equals("")) {
                            // Image cells load prefix plus field value, with no postfix; a
                            // fixedText replaces the value for both images and text.
                            cell.Image = DorsatecUtils.LoadImage(parent, columns[i].prefix + rec.fields[i]);
                        } else {
                            cell.Image = DorsatecUtils.LoadImage(parent, columns[i].fixedText);
                        }
                    } else {
                        GridCell cell = (GridCell)row.cells[j];
                        if (columns[i].fixedText.Equals("")) {
                            cell.Text = columns[i].prefix + rec.fields[i] + columns[i].postfix;
                        } else {
                            cell.Text = columns[i].fixedText;
                        }
                    }
                    j++;
                }
			}	
		}
		
		/// <summary>
		/// Builds one row panel and its cells and appends it at index rows.Count. Adding
		/// AutoScrollPosition.Y puts the new row at its true position even while the grid is
		/// scrolled.
		/// </summary>
		void addEmptyRow(){
			GridRow row = new GridRow();
			row.rowNumber = rows.Count;

			row.Top =  row.rowNumber * rowHeight + grid.AutoScrollPosition.Y;
			row.Left = 0;
			
			if (usePager){
				row.Width = grid.Width;
			}else{
				row.Width = grid.Width - 19;
			}
			row.Height = rowHeight;
			rows.Add(row);

			int left = 0;
            if (enableDelete)
            {

                // A delete cell is as wide as the blank header cell. It shows an image loaded from
                // the executing assembly's embedded resources, and a click deletes the row through
                // del_Tap.
                DeleteCell cell = new DeleteCell();
                cell.parent = row;
                cell.Width = parent.hPx(15);
                cell.Height = rowHeight;
                cell.Left = left;

                if (row.rowNumber % 2 == 1)
                {
                    cell.BackColor = row1Color;
                }
                else
                {
                    cell.BackColor = row2Color;
                }

                cell.SizeMode = PictureBoxSizeMode.CenterImage;
                Bitmap image = new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("JaltaRio.Images.trash.png"));
                cell.Image = image;

                cell.Click += new EventHandler(del_Tap);
                left += parent.hPx(15);

                row.Controls.Add(cell);
            }

			for (int i = 0; i < columns.Count; i++) {
                if (columns[i].width > 0) {
                    if (columns[i].isImage) {
                        ImageCell cell = new ImageCell();
                        cell.SizeMode = PictureBoxSizeMode.CenterImage;
                        cell.parent = row;
                        cell.col = i;

                        // Transparent cells take the stripe colour, and setRowColor recolours them
                        // with the row. Other cells keep the column's own colour.
                        if (columns[i].transparent) {
                            if (row.rowNumber % 2 == 1) {
                                cell.BackColor = row1Color;
                            } else {
                                cell.BackColor = row2Color;
                            }
                        } else {
                            cell.BackColor = columns[i].color;
                        }

                        if (lockedCells) {
                            cell.Height = rowHeight;
                            cell.Width = columns[i].width;
                            cell.Left = left;
                        } else {
                            int w = 0;
                            if (columns[i].width == 0) {
                                w = 0;
                            } else {
                                w = columns[i].width - 2;
                            }
                            cell.Height = columns[i].height;
                            cell.Width = w;
                            cell.Left = columns[i].x;
                            cell.Top = columns[i].y;
                        }
                        if (columns[i].isButton) {
                            cell.Click += new EventHandler(img_Tap);
                        }
                        left += columns[i].width;

                        row.cells.Add(cell);
                        row.Controls.Add(cell);
                    } else {
                        GridCell cell = new GridCell();
                        cell.parent = row;
                        cell.col = i;
                        FontStyle font = FontStyle.Regular;
                        if (columns[i].bold) {
                            font = FontStyle.Bold;
                        }
                        cell.Font = new Font("Arial", columns[i].textSize, font);
                        
                        if (columns[i].transparent) {
                            if (row.rowNumber % 2 == 1) {
                                cell.BackColor = row1Color;
                            } else {
                                cell.BackColor = row2Color;
                            }
                        } else {
                            cell.BackColor = columns[i].color;
                        }
                        
                        // A column text colour exactly equal to RGB (0, 0, 12) is shown as black.
                        if (columns[i].textColor == System.Drawing.Color.FromArgb(0, 0, 12)) {
                            cell.ForeColor = Color.Black;
                        } else {
                            cell.ForeColor = columns[i].textColor;
                        }

                        switch (columns[i].alignment) {
                            case Alignment.Right:
                                cell.TextAlign = ContentAlignment.MiddleRight;
                                break;
                            case Alignment.Center:
                                cell.TextAlign = ContentAlignment.MiddleCenter;
                                break;
                            default:
                                cell.TextAlign = ContentAlignment.MiddleLeft;
                                break;
                        }

                        if (lockedCells) {
                            cell.Height = rowHeight;
                            cell.Width = columns[i].width;
                            cell.Left = left;
                        } else {
                            int w = 0;
                            if (columns[i].width == 0) {
                                w = 0;
                            } else {
                                w = columns[i].width - 2;
                            }
                            cell.Height = columns[i].height;
                            cell.Width = w;
                            cell.Left = columns[i].x;
                            cell.Top = columns[i].y;
                        }
                        // Clicking a button column runs its goToAction; clicking any other text
                        // cell only selects the row, and only when selection is enabled. Image
                        // cells respond to clicks only when they are buttons.
                        if (columns[i].isButton) {
                            cell.Click += new EventHandler(lbl_Click);
                        } else {
                            if (enableSelect){
                                cell.Click += new EventHandler(lbl_Select);
                            }
                        }
                        left += columns[i].width;

                        row.cells.Add(cell);
                        row.Controls.Add(cell);
                    }
                }
			}
			grid.Controls.Add(row);
		}
		
		/// <summary>
		/// Selects the clicked row and remembers its column, so getValue("SelectedRow") can read
		/// it, then jumps to that column's action and runs the app panel.
		/// </summary>
		void lbl_Click(object sender, EventArgs e) {
			if (IsEnabled){
				GridCell cell = (GridCell)sender;
				selectedId = cell.parent.rowId;

                setSelectedRow(cell.parent.rowNumber);
				selectedCol = cell.col;
				
				appPanel.goToAction(columns[cell.col].goToAction);
				appPanel.run();
			}
		}

        /// <summary>
        /// Changes the row background and every transparent text cell. Image cells and
        /// non-transparent cells keep their own colours.
        /// </summary>
        void setRowColor(GridRow row, Color color)
        {
            row.BackColor = color;
            for (int i = 0; i < row.Controls.Count; i++)
            {
                if (row.Controls[i] is GridCell)
                {
                    GridCell cell = (GridCell)row.Controls[i];
                    if (columns[cell.col].transparent)
                    {
                        cell.BackColor = color;
                    }
                }
            }
        }
		
		void lbl_Select(object sender, EventArgs e) {
			if (IsEnabled){
				GridCell cell = (GridCell)sender;
				selectedId = cell.parent.rowId;

                setSelectedRow(cell.parent.rowNumber);

				selectedCol = cell.col;
			}
		}
		
		/// <summary>
		/// Deletes the record from the local SQLite table by its ItemNom, which matches the row's
		/// recId. It then removes the dataset record at the absolute index, which adds the page
		/// offset in pager mode, and redraws from page 1.
		/// </summary>
		void del_Tap(System.Object sender, System.EventArgs e) {
			if (IsEnabled){
				DeleteCell cell = (DeleteCell)sender;
				selectedId = cell.parent.rowId;
				selectedRow = cell.parent.rowNumber;

				RapTable tbl = appPanel.tableByName(tableName);
				SQLiteCommand sql = new SQLiteCommand("DELETE FROM " + DorsatecUtils.getTableName(tbl, appPanel) + " WHERE ItemNom=" + selectedId, parent.DBConnection);
				sql.ExecuteNonQuery();
				memoryDataset.deleteRecord(usePager ? selectedRow + (page - 1)*numOfVisibleRows : selectedRow);
				initGrid();
			}
		}
		
		/// <summary>
		/// Unlike lbl_Click, this sets the selection fields without calling setSelectedRow, so the
		/// highlight does not move.
		/// </summary>
		void img_Tap(object sender, EventArgs e) {
			if (IsEnabled){
				ImageCell cell = (ImageCell)sender;
				selectedId = cell.parent.rowId;
				selectedRow = cell.parent.rowNumber;
				selectedCol = cell.col;
				
				appPanel.goToAction(columns[cell.col].goToAction);
				appPanel.run();
			}
		}
		
		/// <summary>
		/// Sorts by the clicked column and redraws; the view returns to page 1.
		/// </summary>
		void header_Click(object sender, EventArgs e) {
			if (IsEnabled){
				HeaderCell cell = (HeaderCell)sender;
				sortTable(cell.col,false);
				initGrid();
			}
		}
		
		/// <summary>
		/// A column of -1 calls sort(-1, false). Picking the current column again reverses the
		/// order; picking a new one sets ascending, or descending when desc is true. For example,
		/// clicking column 2 twice sorts it ascending, then descending.
		/// </summary>
		void sortTable(int col,bool desc) {
            if (col == -1)
            {
                memoryDataset.sort(-1, false);
            }
            else
            {
                if (col == sortCol)
                {
                    sortAsc = !sortAsc;
                }
                else
                {
                    sortCol = col;
                    if (desc)
                    {
                        sortAsc = false;
                    }
                    else
                    {
                        sortAsc = true;
                    }
                }
                memoryDataset.sort(sortCol, sortAsc);
            }
		}
		
		/// <summary>
		/// Returns the first column whose columnName equals the given name, or -1; the match is
		/// case-sensitive.
		/// </summary>
		int colIndex(string fieldName) {
			for (int i = 0; i < columns.Count; i++) {
                if (columns[i].columnName.Equals(fieldName))
                {
					return i;
				}
			}
			return -1;
		}
        
        /// <summary>
        /// Falls back to column 0 when sortColumn is empty or matches no column.
        /// </summary>
        int getSortColumn() {
            for (int i = 0; i < columns.Count; i++) {
                if (columns[i].columnName.Equals(sortColumn)){
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same as getSortColumn, except that an empty sortColumn gives -1.
        /// </summary>
        int getSortColumn2() {
            if (sortColumn.Equals("")) {
                return -1;
            } else {
                for (int i = 0; i < columns.Count; i++) {
                    if (columns[i].columnName.Equals(sortColumn)) {
                        return i;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// With no sort column configured, the default direction is descending.
        /// </summary>
        bool getSortDesc() {
            if (!sortColumn.Equals("")) {
                return sortDesc;
            } else {
                return true;
            }
        }
        
        public string validate() {
			return "";
		}

		
		/// <summary>
		/// rowId holds the record's recId, and rowNumber its index in rows. color is the stripe
		/// colour that setSelectedRow puts back. cells holds only the cells of columns wider than
		/// 0, in column order.
		/// </summary>
		private class GridRow : System.Windows.Forms.Panel {
			public int rowId;
			public int rowNumber;
			public Color color;
    		public List<object> cells = new List<object>();
		}

		/// <summary>
		/// col indexes columns, not GridRow.cells; the two differ once a width-0 column comes
		/// before this one.
		/// </summary>
		private class GridCell : System.Windows.Forms.Label {
			public int col;
			public GridRow parent;
		}
		
		private class ImageCell : System.Windows.Forms.PictureBox {
			public int col;
			public GridRow parent;
		}

		private class HeaderCell : System.Windows.Forms.Label {
			public int col;
		}
		
		private class DeleteCell : System.Windows.Forms.PictureBox {
			public GridRow parent;
		}
		
		/// <summary>
		/// One configured column: its three names, its layout in pixels, its display settings, and
		/// the action and return mode used when it is clicked.
		/// </summary>
		private class Column {
			public string fieldName;
            public string localName;
            public string columnName;
			public int width;
			public Alignment alignment;
			public string goToAction;
			public string returnValue;
			public bool isButton;
			public Color color;
			public Color textColor;
			public float textSize;
			public bool transparent;
			public int x;
			public int y;
			public int height;
			public string prefix;
			public string postfix;
			public bool bold;

			public bool isImage;
			public string fixedText = "";
			public bool alignHeader;
			public string text;
		}

        /// <summary>
        /// Splits the integer into its bytes with BitConverter. On a little-endian machine the
        /// lowest byte becomes blue, the next green and the third red, with alpha left at 255. For
        /// example, "255" gives pure blue. A non-numeric string throws.
        /// </summary>
        private Color StrToColor(string s) {
            int i = Convert.ToInt32(s);
            byte[] bytes = BitConverter.GetBytes(i);
            return Color.FromArgb(bytes[2], bytes[1], bytes[0]);
        }
	}
}
