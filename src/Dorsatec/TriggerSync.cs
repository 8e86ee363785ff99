/*
 * Synchronises the device with a server and also supplies a barcode-scan trigger and a small
 * name/value holder. TriggerSync.init parses a ';'-separated table list into SyncTable entries,
 * and activate runs SyncProc behind a working dialog, sending any failure through the ignoreError,
 * stopOnError and goToError flags. SyncProc picks the server URL, can upload every file in the
 * Capture folder, and then either swaps the whole database file over HTTP or uploads export
 * tables, downloads import tables and asks for client status. A status reply can download an
 * update, start the upgrade program and close the main form. TriggerScan registers itself in
 * DorsatecUtils.scanObject while active, and each scan jumps the active panel to its target
 * action.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.XPath;
using WinF = System.Windows.Forms;
using System.Data.SQLite;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    /// <summary>
    /// Plain holder for a name and a value. Both fields start null until a caller sets them.
    /// </summary>
    public class Variable
    {
        public string name;
        public string value;

        public Variable()
        {

        }

    }

    /// <summary>
    /// While active, this trigger occupies the shared DorsatecUtils.scanObject slot, so activating
    /// another scan trigger replaces it there.
    /// </summary>
    internal class TriggerScan : Trigger, ScanInterface
    {
        private JaltaRio.MainForm parent;
        public string name;

        private string gotoAction;
        /// <summary>
        /// When true, a notify of type 8 clears scanObject and disables the reader, the same two
        /// steps that deactivate performs.
        /// </summary>
        private bool autoDeactivate = false;
       
        public TriggerScan(JaltaRio.MainForm context)
        {
            parent = context;
        }

        public void init(List<string> properties)
        {
            // gotoAction names the action that each scan jumps to.
            gotoAction = DorsatecUtils.asString("$0002", properties);
            autoDeactivate = DorsatecUtils.asBoolean("$0215", properties);
        }

        /// <summary>
        /// The sub argument is not read. The trigger registers itself, enables the reader and
        /// returns NEXT, so the flow goes on at once instead of waiting for a scan.
        /// </summary>
        public int activate(ActionSynce sub)
        {
            DorsatecUtils.scanObject = this;
            DorsatecUtils.barcodeReader.enable_reader();

            return ActionFlow.NEXT;
        }

        /// <summary>
        /// Undoes activate in the same two steps. It clears scanObject unconditionally, even if
        /// another trigger has replaced this one there since.
        /// </summary>
        public void deactivate()
        {
            DorsatecUtils.scanObject = null;
            DorsatecUtils.barcodeReader.disable_reader();

        }

        public string getName()
        {
            return name;
        }

        /// <summary>
        /// Only type 8 has an effect, and only when autoDeactivate is set. Every other type is
        /// ignored.
        /// </summary>
        public void notify(int type)
        {
            if (type == 8)
            {
                if (autoDeactivate)
                {
                    DorsatecUtils.scanObject = null;
                    DorsatecUtils.barcodeReader.disable_reader();
                }
            }
        }

        /// <summary>
        /// The barcode text itself is not used. A scan only moves the active panel to gotoAction
        /// and runs it from there, and the reader stays enabled with scanObject still pointing to
        /// this trigger.
        /// </summary>
        public void onScanned(string barcode)
        {
            parent.activePanel.goToAction(gotoAction);
            parent.activePanel.run();
        }

     
    }

    /// <summary>
    /// init configures it once, and activate can then run repeatedly. Each run reuses the tables
    /// list and recomputes syncServer.
    /// </summary>
    public class TriggerSync : Trigger
    {
        /// <summary>
        /// One configured table entry: a name plus three flags, each true only when its text is
        /// exactly "1".
        /// </summary>
        class SyncTable
        {
            public string tableName;
            public bool sync;
            public bool delete;
            public bool convert;

            public SyncTable()
            {

            }
        }

        private JaltaRio.MainForm parent;
        public AppPanel appPanel;
        public string name;
        private bool syncImages;
        private bool syncDb;
        private string syncScript;
        private string syncParams;
        /// <summary>
        /// server holds the configured label, and syncServer holds the URL chosen from that label
        /// at the start of each SyncProc.
        /// </summary>
        private string server;
        private string syncServer;

        private bool ignoreError;
        private bool stopOnError;
        private string goToError;

        /// <summary>
        /// Row count of the last table read by getTableData. uploadTable adds it to the request
        /// right after the data, so it always belongs to that same table.
        /// </summary>
        private int count;



        /// <summary>
        /// init appends to this list without clearing it. Duplicate names are allowed, but
        /// findSyncTable returns only the first.
        /// </summary>
        private List<SyncTable> tables = new List<SyncTable>();

        public TriggerSync(JaltaRio.MainForm context)
        {
            parent = context;

        }

        public void init(List<string> properties)
        {
            syncImages = DorsatecUtils.asBoolean("$0157", properties);
            syncDb = DorsatecUtils.asBoolean("$0262", properties);
            syncScript = DorsatecUtils.asString("$0260", properties);
            syncParams = DorsatecUtils.asString("$0261", properties);
            server = DorsatecUtils.asString("$0156", properties);
            ignoreError = DorsatecUtils.asBoolean("$0217", properties);
            stopOnError = DorsatecUtils.asBoolean("$0253", properties, true);
            goToError = DorsatecUtils.asString("$0078", properties);

            // Items are taken in groups of four: name, sync, delete, convert. For example,
            // "Orders;1;0;1;Stock;1" gives 6 items, and 6 / 4 = 1, so only Orders is kept and the
            // incomplete trailing group is dropped.
            List<string> lst = DorsatecUtils.getList(DorsatecUtils.asString("$0002", properties), ';');
            for (int i = 0; i < lst.Count / 4; i++)
            {
                SyncTable tbl = new SyncTable();
                tbl.tableName = lst[i * 4];
                tbl.sync = lst[i * 4 + 1].Equals("1");
                tbl.delete = lst[i * 4 + 2].Equals("1");
                tbl.convert = lst[i * 4 + 3].Equals("1");
                tables.Add(tbl);
            }
        }

        public int activate(ActionSynce sub)
        {
            // The dialog is shown before any network or file work starts.
            parent.showWorkingDialog("Synchronizing...");
            try
            {
                SyncProc();
            }
            catch(Exception e)
            {
                // The message goes into the shared lastError first. The dialog is hidden only on
                // the reporting path, just before reportError.
                DorsatecUtils.lastError = e.Message;

                if (!ignoreError)
                {
                    parent.hideWorkingDialog();
                    parent.reportError("Error in action " + getName(), DorsatecUtils.lastError);
                }

                // stopOnError halts the flow. Otherwise control jumps to goToError and CONTINUE is
                // returned rather than NEXT.
                if (stopOnError)
                {
                    return ActionFlow.STOP;
                }
                else
                {
                    appPanel.goToAction(goToError);
                    return ActionFlow.CONTINUE;
                }
            }

            return ActionFlow.NEXT;
        }

        /// <summary>
        /// The whole sync finishes inside activate, so this method has nothing to undo.
        /// </summary>
        public void deactivate()
        {
           
        }

        /// <summary>
        /// Works in order: choose the server, upload images, then either the whole-database
        /// exchange or the table-and-status exchange. An exception at any step skips everything
        /// after it and reaches the catch in activate.
        /// </summary>
        public void SyncProc()
        {
            // The labels must match exactly. Any other text, including an empty string, selects
            // NetServer.
            if (server.Equals("Json server"))
            {
                syncServer = DorsatecUtils.CdsApiServer;
            }
            else if (server.Equals("Integration server"))
            { 
                syncServer = DorsatecUtils.IntegrationServer; 
            }
            else
            { 
                syncServer = DorsatecUtils.NetServer; 
            }

           
            // Every file in the Capture folder is sent. Each upload method deletes its file only
            // after the server reports success, so a failing file stays on disk and its exception
            // ends the loop. An empty syncScript selects the JSON upload, and any script selects
            // the raw POST.
            if (syncImages)
            {
                string captureFolder = parent.getFolder("Capture");
                string[] files = Directory.GetFiles(captureFolder);
                for (int i = 0; i < files.Length; i++)
                {
                    if (syncScript.Equals(""))
                    {
                        uploadImage(files[i]);
                    }
                    else
                    {
                        uploadImage2(files[i]);
                    }
                }
            }


            if (syncDb)
            {
                // Both paths come from the app folder. RTDatabaseNew holds the download until it
                // replaces RTDatabase.
                string dbName = parent.getFolder("") + "RTDatabase";
                string dbNameNew = parent.getFolder("") + "RTDatabaseNew";

                // The finally reopens the database through OpenDB whether the exchange succeeds or
                // throws, because the connection is closed first.
                try
                {
                    // When profiling is on, each step appends a label and Environment.TickCount to
                    // profileTimes, separated by ';'.
                    if (DorsatecUtils.profile)
                    {
                        DorsatecUtils.profileTimes.Add("  close database;" + Environment.TickCount);
                    }

                    // The connection is closed and dropped, and a full collection with pending
                    // finalizers is run, before the file is opened for reading.
                    parent.DBConnection.Close();
                    parent.DBConnection = null;
                    if (DorsatecUtils.profile)
                    {
                        DorsatecUtils.profileTimes.Add("  garbage collector;" + Environment.TickCount);
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    if (DorsatecUtils.profile)
                    {
                        DorsatecUtils.profileTimes.Add("  send db;" + Environment.TickCount);
                    }

                    UTF8Encoding encoding = new UTF8Encoding();
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(syncServer);

                    webRequest.Headers.Add("cmd", "db");
                    webRequest.Headers.Add("appid", DorsatecUtils.setting.AppID);
                    webRequest.Headers.Add("ver", JaltaRio.MainForm.VERSION);
                    webRequest.Headers.Add("client", "CE");
                    webRequest.Headers.Add("devicename", DorsatecUtils.setting.DeviceName);
                    webRequest.Headers.Add("app", DorsatecUtils.setting.App);
                    webRequest.Headers.Add("msg", parent.activePanel.serverMessage);
                    webRequest.Headers.Add("script", syncScript);
                    // params is built by getScriptCds from syncParams, and script is sent as
                    // given.
                    webRequest.Headers.Add("params", DorsatecUtils.getScriptCds(syncParams, null, parent, null));

                    webRequest.Method = "POST";
                    webRequest.ContentType = "application/octet-stream";
                    webRequest.AllowWriteStreamBuffering = true;

                    // The database file becomes the request body, streamed in 64 KB chunks.
                    using (var fileStream = new FileStream(dbName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (var stream = webRequest.GetRequestStream())
                        {
                            var buffer = new byte[64 * 1024];
                            int bytesRead = 0;

                            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                stream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                    if (DorsatecUtils.profile)
                    {
                        DorsatecUtils.profileTimes.Add("  wait for response;" + Environment.TickCount);
                    }

                    HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                    try
                    {
                        if (DorsatecUtils.profile)
                        {
                            DorsatecUtils.profileTimes.Add("  we have resonse;" + Environment.TickCount);
                        }

                        string status = "";
                        // Headers are checked in order. An "error" header throws its value at
                        // once, and a "status" header is remembered for the check below.
                        for (int j = 0; j < webResponse.Headers.Count; j++)
                        {
                            if (webResponse.Headers.GetKey(j).Equals("error"))
                            {
                                throw new System.Exception(webResponse.Headers[j]);
                            }
                            else if (webResponse.Headers.GetKey(j).Equals("status"))
                            {
                                status = webResponse.Headers[j];
                            }
                        }
                        // Only a status of exactly "ok" accepts the body. An empty or different
                        // status throws, and RTDatabase is left untouched.
                        if (status.Equals("ok"))
                        {
                            Stream srStream = webResponse.GetResponseStream();
                            // The body goes to RTDatabaseNew first. RTDatabase is deleted only
                            // after the whole download has been written and closed.
                            Stream fStream = File.Create(dbNameNew);
                            Byte[] buffer2 = new Byte[64 * 1024];
                            int bytesRead;
                            do
                            {
                                bytesRead = srStream.Read(buffer2, 0, buffer2.Length);
                                fStream.Write(buffer2, 0, bytesRead);

                            } while (bytesRead > 0);

                            srStream.Close();
                            fStream.Close();

                            File.Delete(dbName);
                            File.Move(dbNameNew, dbName);
                        }
                        else
                        {
                            throw new System.Exception("Sync db file status " + status);
                        }

                        if (DorsatecUtils.profile)
                        {
                            DorsatecUtils.profileTimes.Add("  finished;" + Environment.TickCount);
                        }
                    }
                    finally
                    {
                        // The response is closed on success and on every throw above.
                        webResponse.Close();
                    }
                }
                finally
                {
                    parent.OpenDB();
                }

            }
            else
            {
                // Lists every table in the SQLite catalogue so that each one can be probed with a
                // single row.
                SQLiteCommand commandTbl = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", parent.DBConnection);
                SQLiteDataReader readerTbl = commandTbl.ExecuteReader();

                while (readerTbl.Read())
                {
                    string tableNameSys = readerTbl.GetString(0);
                    if (parent.tableExists(tableNameSys))
                    {
                        SQLiteCommand subCommandTbl = new SQLiteCommand("SELECT * FROM " + quoteIdentifier(tableNameSys) + " LIMIT 1", parent.DBConnection);
                        SQLiteDataReader subReaderTbl = subCommandTbl.ExecuteReader();
                        RapTable tbl = null;
                        if (subReaderTbl.Read())
                        {
                            // A table counts as a configured one only when it has more than two
                            // columns and the first is named ItemNom. The second column's name is
                            // then looked up as the panel's table name. Empty tables are skipped
                            // because no row is read.
                            if ((subReaderTbl.FieldCount > 2)&& (subReaderTbl.GetName(0).Equals("ItemNom")))
                            {
                                tbl = parent.activePanel.findTableByTableName(subReaderTbl.GetName(1));
                            }
                        }
                        subReaderTbl.Close();
                        if (tbl != null)
                        {
                            // The entry is looked up by the RapTable's name, not by the SQLite
                            // table name. The table is uploaded only when it is an export-file
                            // table and its entry exists with sync set.
                            SyncTable syncTbl = findSyncTable(tbl.name);
                            if (tbl.tableType == RapTable.TABLE_TYPE_EXPORT_FILE && syncTbl != null && syncTbl.sync)
                            {
                                uploadTable(tbl, tableNameSys, syncTbl);
                            
                            }
                        }
                    }

                }

                readerTbl.Close();

                // After the uploads, configured entries are walked in order. A non-empty error
                // string from downloadTable aborts the sync with that text.
                for (int i = 0; i < tables.Count; i++)
                {
                    RapTable tbl = parent.activePanel.findTableByName(tables[i].tableName);
                    if (tbl != null)
                    {
                        //1 - import file - sincroniza uma tabela do server para o cliente
                        if (tbl.tableType == RapTable.TABLE_TYPE_IMPORT_FILE && tables[i].sync)
                        {
                            string error = DorsatecUtils.downloadTable(parent, appPanel, syncServer, tbl);
                            if (!error.Equals(""))
                            {
                                throw new Exception(error);
                            }
                        }
                    }
                }

                //client status
                JObject request = new JObject();
                request.Add("cmd", "status");
                request.Add("appid", DorsatecUtils.setting.AppID);
                request.Add("client", "CE");
                request.Add("ver", JaltaRio.MainForm.VERSION);
                request.Add("app", DorsatecUtils.setting.App);
                request.Add("msg", parent.activePanel.serverMessage);

                // The reply is parsed as JSON, and a non-empty error field aborts the sync.
                JObject response = JObject.Parse(DorsatecUtils.HttpRequest(syncServer, request.ToString()));

                if (!((string)response["error"]).Equals(""))
                {
                    throw new Exception((string)response["error"]);
                }

                // A devicename in the reply overwrites the stored setting and saves it, so later
                // requests send the new name.
                if (response["devicename"] != null)
                {
                    DorsatecUtils.setting.DeviceName = (string)response["devicename"];
                    DorsatecUtils.setting.Save();
                }

                // The status value is tested as bit flags with IsBitSet for 1 and for 2. Either
                // flag that is set marks the app as updated.
                bool updated = false;
                //check for app update
                if (DorsatecUtils.IsBitSet((int)(response["status"]), 1))
                {
                    //execute actions DownloadApp
                    parent.executeDownloadApp(false);
                    updated = true;
                }
                if (DorsatecUtils.IsBitSet((int)(response["status"]), 2))
                {
                    Newtonsoft.Json.Linq.JObject request2 = new JObject();
                    request2.Add("cmd", "getclient");
                    request2.Add("appid", DorsatecUtils.setting.AppID);
                    request2.Add("client", "CE");
                    request2.Add("ver", JaltaRio.MainForm.VERSION);
                    request2.Add("app", DorsatecUtils.setting.App);
                    request2.Add("msg", parent.activePanel.serverMessage);

                    Newtonsoft.Json.Linq.JObject response2 = Newtonsoft.Json.Linq.JObject.Parse(DorsatecUtils.HttpRequest(syncServer, request2.ToString()));
                    // Unlike the status reply, a reply with no error field is accepted here.
                    if (response2["error"] != null)
                        if (! ((string)response2["error"]).Equals(""))
                        {
                            throw new Exception((string)response2["error"]);
                        }

                    string base64 = (string)response2["data"];

                    string folder = parent.getFolder("");
                    // Any earlier JaltaRio_new.exe is deleted first because FileMode.CreateNew
                    // throws when the file already exists.
                    if (File.Exists(folder + "JaltaRio_new.exe"))
                    {
                        File.Delete(folder + "JaltaRio_new.exe");
                    }
                    // The data field is decoded from base64 and written as the new executable.
                    byte[] data = Convert.FromBase64String(base64);
                    FileStream fs = new FileStream(folder + "JaltaRio_new.exe", FileMode.CreateNew);
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                    updated = true;
                }
                // After an update, DorsatecUpgrade.exe from the app folder is started, the thread
                // sleeps 2000 ms, and the main form is closed. This is the last step of the
                // method.
                if (updated)
                {
                    string folder = parent.getFolder(""); 
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = folder + "DorsatecUpgrade.exe",
                        Arguments = ""
                    });

                    Thread.Sleep(2000);
                    parent.Close();
                }

            }
        }

        /// <summary>
        /// Sends a getapp request to syncServer and throws when the reply's error field is
        /// non-empty.
        /// </summary>
        private void downloadNewVersion()
        {
            JObject request = new JObject();
            request.Add("cmd", "getapp");
            request.Add("appid", DorsatecUtils.setting.AppID);
            request.Add("client", "CE");
            request.Add("ver", JaltaRio.MainForm.VERSION);
            request.Add("app", DorsatecUtils.setting.App);
            request.Add("msg", parent.activePanel.serverMessage);

            JObject response = JObject.Parse(DorsatecUtils.HttpRequest(syncServer, request.ToString()));

            if (!((string)response["error"]).Equals(""))
            {
                throw new Exception((string)response["error"]);
            }

            JArray tables = (JArray)response["forms"];
            List<string> lstTables = new List<string>();
            for (int i = 0; i < tables.Count; i++)
            {
                JObject response2 = (JObject)tables[i];
            }
        }


        /// <summary>
        /// Fills the [FileName] and [Extension] placeholders in customFileName. With useAction the
        /// SQLite table name supplies the name, otherwise tableNameNoExt does. For example,
        /// "[FileName]_out.[Extension]" with Orders and csv gives "Orders_out.csv".
        /// </summary>
        private string getCustomFileName(RapTable tbl, string tableName)
        {
            string res;
            if (tbl.useAction)
            {
                res = tbl.customFileName.Replace("[FileName]", tableName);
            }
            else
            {
                res = tbl.customFileName.Replace("[FileName]", (tbl.tableNameNoExt));
            }
            return res.Replace("[Extension]", tbl.ext);

        }

        /// <summary>
        /// Each table goes up in one JSON request. With useAction the filename is the SQLite name
        /// plus the extension, otherwise it is the RapTable's name.
        /// </summary>
        private void uploadTable(RapTable tbl, string tableName, SyncTable syncTbl)
        {
            JObject request = new JObject();
            request.Add("cmd", "tbl");
            request.Add("appid", DorsatecUtils.setting.AppID);
            request.Add("client", "CE");
            request.Add("ver", JaltaRio.MainForm.VERSION);
            request.Add("app", DorsatecUtils.setting.App);
            if (tbl.useAction)
                request.Add("filename", tableName+'.'+tbl.ext);
            else
                request.Add("filename", tbl.name);
            request.Add("customname", getCustomFileName(tbl, tableName));
            request.Add("msg", parent.activePanel.serverMessage);
            // getTableData runs while this request is built and sets count, which the next line
            // adds.
            request.Add("data", getTableData(tbl, tableName));
            request.Add("count", count);

            JObject response = JObject.Parse(DorsatecUtils.HttpRequest(syncServer, request.ToString()));
            if (!((string)response["error"]).Equals(""))
            {
                throw new Exception((string)response["error"]);
            }

            // Local rows are deleted only after the reply shows an empty error, and only when the
            // entry's delete flag is set.
            if (syncTbl.delete)
            {
                SQLiteCommand command = new SQLiteCommand("DELETE FROM " + quoteIdentifier(tableName), parent.DBConnection);
                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// The whole file is sent base64-encoded inside a SendImg JSON request, along with the Cds
        /// database name and credentials. The file is deleted only when the reply's error is empty.
        /// </summary>
        private void uploadImage(string fileName)
        {

            JObject request = new JObject();
            request.Add("cmd", "SendImg");
            request.Add("appid", DorsatecUtils.setting.AppID);
            request.Add("client", "CE");
            request.Add("ver", JaltaRio.MainForm.VERSION);
            request.Add("app", DorsatecUtils.setting.App);
            request.Add("dbname", DorsatecUtils.CdsServer);
            request.Add("user", DorsatecUtils.CdsUserName);
            request.Add("pass", DorsatecUtils.CdsPassword);
            request.Add("filename", Path.GetFileName(fileName));
            request.Add("msg", parent.activePanel.serverMessage);
            request.Add("data", DorsatecUtils.fileToBase64(fileName));

            JObject response = JObject.Parse(DorsatecUtils.HttpRequest(syncServer, request.ToString()));
            if (((string)response["error"]).Equals(""))
            {
                File.Delete(fileName);
            }
            else
            {
                throw new Exception((string)response["error"]);
            }

            
        }

        /// <summary>
        /// The raw file bytes are posted in 4 KB chunks, with the metadata sent as headers,
        /// including script and the params built from syncParams.
        /// </summary>
        private void uploadImage2(string fileName)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(syncServer);

            webRequest.Headers.Add("cmd", "img");
            webRequest.Headers.Add("appid", DorsatecUtils.setting.AppID);
            webRequest.Headers.Add("ver", JaltaRio.MainForm.VERSION);
            webRequest.Headers.Add("client", "CE");
            webRequest.Headers.Add("devicename", DorsatecUtils.setting.DeviceName);
            webRequest.Headers.Add("app", DorsatecUtils.setting.App);
            webRequest.Headers.Add("dbname", DorsatecUtils.CdsServer);
            webRequest.Headers.Add("user", DorsatecUtils.CdsUserName);
            webRequest.Headers.Add("pass", DorsatecUtils.CdsPassword);
            webRequest.Headers.Add("filename", Path.GetFileName(fileName));
            webRequest.Headers.Add("msg", parent.activePanel.serverMessage);
            webRequest.Headers.Add("script", syncScript);
            webRequest.Headers.Add("params", DorsatecUtils.getScriptCds(syncParams, null, parent, null));

            webRequest.Method = "POST";
            webRequest.ContentType = "application/octet-stream";
            webRequest.AllowWriteStreamBuffering = true;

            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var stream = webRequest.GetRequestStream())
                {
                    var buffer = new byte[4096];
                    int bytesRead = 0;

                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, bytesRead);
                    }
                }
            }


            // An "error" header throws at once. Otherwise only a status of exactly "ok" deletes
            // the local file, and any other status throws.
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            string status = "";
            for (int i = 0; i < webResponse.Headers.Count; i++)
            {
                if (webResponse.Headers.GetKey(i).Equals("error"))
                {
                    throw new System.Exception(webResponse.Headers[i]);
                }
                else if (webResponse.Headers.GetKey(i).Equals("status"))
                {
                    status = webResponse.Headers[i];
                }
            }
            if (status.Equals("ok"))
            {
                File.Delete(fileName);
            }
            else
            {
                throw new Exception("Send image status " + status);
            }

            webResponse.Close();
        }

        /// <summary>
        /// Matches names exactly and case-sensitively. The first match wins, and null means the
        /// table is not configured.
        /// </summary>
        private SyncTable findSyncTable(string tableName)
        {
            for (int i = 0; i < tables.Count; i++)
            {
                if (tables[i].tableName.Equals(tableName))
                {
                    return tables[i];
                }
            }
            return null;
        }

        public string getName()
        {
            return name;
        }

        /// <summary>
        /// The sync trigger ignores every notification.
        /// </summary>
        public void notify(int type)
        {
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any embedded quote, so names with spaces or
        /// quotes still form valid SQL text. For example, my"tbl becomes "my""tbl".
        /// </summary>
        private static string quoteIdentifier(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Builds one line per row, with the fields in tbl.fields order joined by tbl.delimiter and
        /// each line ended with CRLF. Each column is found by its localName. Fields A and B with
        /// delimiter ';' and a row (1, x) give "1;x" plus CRLF.
        /// </summary>
        private String getTableData(RapTable tbl, string tableName)
        {
            // The count is reset on every call, so it reflects only this table's rows.
            this.count = 0;
            StringBuilder data = new StringBuilder();
            SQLiteCommand command = new SQLiteCommand("SELECT * FROM " + quoteIdentifier(tableName), parent.DBConnection);
            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string linha = "";
                string delim = "";
                for (int i = 0; i < tbl.fields.Count; i++)
                {
                    string f = tbl.fields[i].localName;
                    int colIndex = DorsatecUtils.colIndex(reader, f);
                    // Values are converted with ToString, so a database null becomes an empty
                    // string.
                    linha = linha + delim + reader.GetValue(colIndex).ToString();
                    delim = tbl.delimiter;
                }

                data.Append(linha + "\r\n");

                this.count++;
            }
            reader.Close();

            return data.ToString();
        }
    }
}
