/*
 * The client's main window. It loads the settings, opens RTDatabase, downloads the app from the
 * server when none is stored and runs it in an AppPanel inside pMain. It scales the app's design
 * units to the window, shows errors and the working notice, passes keys to the KeyPress triggers,
 * refreshes the battery and Wi-Fi outputs and runs the background synchronisation. When the app's
 * flow ends, the start menu (Start, Download app, Exit) is left.
 */
using System;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Dorsatec;
using RPNExpression;

namespace JaltaRio
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Client version sent as "ver" in the getapp request that executeDownloadApp builds.
        /// </summary>
        public static string VERSION = "1.0.0";
        public static string REQUIRED_SERVER_VERSION = "1.0";

        /// <summary>
        /// Host for every AppPanel: startApp adds panels here and logout removes each screen from
        /// it.
        /// </summary>
        public Panel pMain;
        /// <summary>
        /// Screen the client currently runs. While it is null, the Start menu item may start the
        /// app, backgroundSync does nothing and keys skip the KeyPress triggers.
        /// </summary>
        public AppPanel activePanel = null;
        /// <summary>
        /// Table that receives the Up and Down keys in OnKeyDown. onChangeScreen clears it, so it
        /// only applies to the screen that set it.
        /// </summary>
        public ActionTable activeTable = null;
        public SQLiteConnection DBConnection = null;
        public RPNEnvironment environment = new RPNEnvironment();
        /// <summary>
        /// The real client size that hPx, vPx and vPFont scale to. It is read once in the
        /// constructor.
        /// </summary>
        public int displayWidth;
        public int displayHeight;
        /// <summary>
        /// Action name that GoToActionAndRun jumps to. It must be set before that call.
        /// </summary>
        public string continueAction = "";

        /// <summary>
        /// Design size of the running app. startApp resets it to 240 by 320 and initScreen replaces
        /// it, and it is the divisor in hPx, vPx and vPFont.
        /// </summary>
        private int designWidth = 240;
        private int designHeight = 320;
        private Label lblWorking;
        private ActionOutput batteryOutput = null;
        private ActionOutput wifiOutput = null;
        private Timer statusTimer = new Timer();
        private Timer syncTimer = new Timer();
        /// <summary>
        /// Number of syncTimer ticks, one per minute, since the app started or since the last
        /// background synchronisation.
        /// </summary>
        private int syncMinutes = 0;
        /// <summary>
        /// While true, PreFilterMessage drops left-button messages. See ClearMouseClickQueue.
        /// </summary>
        private bool dropClicks = false;

        public MainForm()
        {
            Text = "JaltaRio";
            ClientSize = new Size(240, 320);
            KeyPreview = true;
            MainMenu menu = new MainMenu();
            // Start only acts when no app is running, so a second AppPanel is never stacked over
            // the first.
            menu.MenuItems.Add("Start", delegate { if (activePanel == null) startApp(); });
            menu.MenuItems.Add("Download app", delegate { executeDownloadApp(true); });
            menu.MenuItems.Add("Exit", delegate { exitMenu(); });
            Menu = menu;

            // pMain fills the window. The working notice is docked on top and stays hidden until
            // showWorkingDialog is called.
            pMain = new Panel();
            pMain.Dock = DockStyle.Fill;
            Controls.Add(pMain);
            lblWorking = new Label();
            lblWorking.Dock = DockStyle.Top;
            lblWorking.Height = 24;
            lblWorking.TextAlign = ContentAlignment.MiddleCenter;
            lblWorking.BackColor = Color.LightYellow;
            lblWorking.Visible = false;
            Controls.Add(lblWorking);
            displayWidth = ClientSize.Width;
            displayHeight = ClientSize.Height;

            // Registers the functions the app's RPN expressions can call in the shared
            // environment.
            RPNFunctionUtils.RegisterFunctions(environment);
            // Refreshes the battery and Wi-Fi outputs every five seconds. It only runs once
            // setBatteryOutput or setWifiOutput has switched it on.
            statusTimer.Interval = 5000;
            statusTimer.Tick += delegate { refreshStatusOutputs(); };
            // Ticks each minute: the app may change SyncInterval while it runs.
            syncTimer.Interval = 60000;
            syncTimer.Tick += delegate { backgroundSync(); };
            // Registering the form as a message filter lets PreFilterMessage see every queued
            // message before it is dispatched.
            Application.AddMessageFilter(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Settings live next to the executable in settings.xml. getFolder("") also creates
            // that folder if it is missing.
            DorsatecUtils.setting.fileName = getFolder("") + "settings.xml";
            DorsatecUtils.setting.Load();
            // The first start takes the device ID as AppID. The settings are saved straight away,
            // so later starts keep the same ID.
            if (DorsatecUtils.setting.AppID.Equals(""))
            {
                DorsatecUtils.setting.AppID = DorsatecUtils.GetDeviceID();
            }
            DorsatecUtils.setting.Save();
            ServicePointManager.CertificatePolicy = new TrustAllCertificatePolicy();
            DorsatecUtils.barcodeReader.init_reader();
            OpenDB();

            // Started once the window is up, as the app's flow may close it (ExitToOS, an upgrade).
            BeginInvoke(new MethodInvoker(delegate
            {
                // An 'A' row marks a stored app. Without one, the app is downloaded and started;
                // otherwise the stored app is started.
                SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM DorsaTecSystemTable WHERE rectype = 'A'", DBConnection);
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                {
                    executeDownloadApp(true);
                }
                else
                {
                    startApp();
                }
            }));
        }

        private void startApp()
        {
            // An expiry from the USB communicator waits in an 'E' row until the app reads it.
            string expiry = DorsatecUtils.setting.Expiry;
            // A stored 'E' row overrides the expiry held in the settings.
            SQLiteCommand cmd = new SQLiteCommand("SELECT datafield FROM DorsaTecSystemTable WHERE rectype = 'E'", DBConnection);
            object row = cmd.ExecuteScalar();
            if (row != null)
            {
                expiry = row.ToString();
            }
            DateTime date;
            // An empty expiry means no limit. Text that does not parse with the invariant culture
            // counts as expired. A date equal to today still starts, because only earlier days are
            // rejected.
            if (!expiry.Equals("") && (!DateTime.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) || date.Date < DateTime.Today))
            {
                reportError("The app has expired", "Expiry date " + expiry);
                return;
            }

            // The app's design size, kept by its sub-forms unless they name their own.
            designWidth = 240;
            designHeight = 320;
            activePanel = new AppPanel(this);
            pMain.Controls.Add(activePanel);
            try
            {
                // init builds the first screen and runs the app's flow.
                activePanel.init("", true);
            }
            catch (Exception e)
            {
                // A faulty app must not stop the client: the start menu can download it again.
                reportError("Can not start the app", e.Message);
                // logout removes the half-built panel and clears activePanel, so Start can be used
                // again.
                logout();
                return;
            }
            // If the flow cleared activePanel during init, for example through logout, the sync
            // timer stays off.
            syncMinutes = 0;
            syncTimer.Enabled = activePanel != null;
        }

        private void exitMenu()
        {
            // The dialog is disposed after the choice. Only OK shuts the client down.
            ExitForm form = new ExitForm();
            if (form.ShowDialog() == DialogResult.OK)
            {
                ExitClient();
            }
            form.Dispose();
        }

        public string getFolder(string sub)
        {
            // Path.Combine with "" gives the base directory itself. The trailing separator lets
            // callers append a file name directly, as OnLoad and OpenDB do. CreateDirectory does
            // nothing when the folder already exists.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sub);
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folder += Path.DirectorySeparatorChar;
            }
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void OpenDB()
        {
            // A connection that is already open is reused. A new one is made only when none exists
            // or the old one is closed.
            if (DBConnection == null || DBConnection.State == System.Data.ConnectionState.Closed)
            {
                DBConnection = new SQLiteConnection("Data Source=" + getFolder("") + "RTDatabase");
                DBConnection.Open();
                // Holds the client's own rows: 'A' and 'F' rows for the downloaded app and 'E' for
                // an expiry.
                SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS DorsaTecSystemTable (keyfield TEXT, rectype TEXT, datafield TEXT)", DBConnection);
                cmd.ExecuteNonQuery();
            }
        }

        public bool tableExists(string name)
        {
            SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @name", DBConnection);
            // Backticks are trimmed so that a quoted name such as `orders` matches the plain name
            // stored in sqlite_master.
            cmd.Parameters.AddWithValue("@name", name.Trim('`'));
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Inserts delimited text lines into the table's local columns, in field order. The first
        /// skip lines, such as a header, are ignored.
        /// </summary>
        public void importRecords(RapTable tbl, List<string> lines, int skip)
        {
            string names = "";
            string values = "";
            for (int i = 0; i < tbl.fields.Count; i++)
            {
                // Column names are double-quoted and values are bound as @p0, @p1 and so on, one
                // per field of tbl.
                names += (i > 0 ? ", " : "") + "\"" + tbl.fields[i].localName + "\"";
                values += (i > 0 ? ", " : "") + "@p" + i;
            }
            // All rows go in one transaction. If an insert throws before Commit, disposing the
            // transaction rolls back every row of this import.
            using (SQLiteTransaction transaction = DBConnection.BeginTransaction())
            {
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO " + DorsatecUtils.getTableName(tbl, activePanel) + " (" + names + ") VALUES (" + values + ")", DBConnection, transaction);
                for (int i = skip; i < lines.Count; i++)
                {
                    // Blank lines are skipped and do not count as records.
                    if (lines[i].Equals(""))
                    {
                        continue;
                    }
                    List<string> fields = DorsatecUtils.getList2(lines[i], tbl.delimiter);
                    cmd.Parameters.Clear();
                    for (int j = 0; j < tbl.fields.Count; j++)
                    {
                        // A short line is padded with empty strings, and fields beyond tbl.fields
                        // are ignored. For example, with three fields and delimiter ';', the line
                        // "a;b" inserts "a", "b" and "".
                        cmd.Parameters.AddWithValue("@p" + j, j < fields.Count ? fields[j] : "");
                    }
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public void reportError(string title, string detail)
        {
            // Hides the working notice first, so it does not stay up behind or after the message
            // box. An empty detail shows the title alone.
            hideWorkingDialog();
            MessageBox.Show(title + (detail.Equals("") ? "" : "\n" + detail), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
        }

        public void warning(string text, string detail)
        {
            hideWorkingDialog();
            MessageBox.Show(text + (detail.Equals("") ? "" : "\n" + detail), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }

        public void showWorkingDialog(string text)
        {
            lblWorking.Text = text;
            lblWorking.Visible = true;
            // BringToFront keeps the notice above pMain. Refresh paints it at once, because the
            // work that follows blocks the UI thread, as in executeDownloadApp.
            lblWorking.BringToFront();
            lblWorking.Refresh();
        }

        public void hideWorkingDialog()
        {
            lblWorking.Visible = false;
        }

        public int hPx(int x)
        {
            // Multiplies before dividing to keep precision, then truncates. With displayWidth 480
            // and designWidth 240, x = 100 gives 200.
            return x * displayWidth / designWidth;
        }

        public int vPx(int y)
        {
            // With displayHeight 320 and designHeight 240, y = 7 gives 2240 / 240, which is 9
            // after integer truncation.
            return y * displayHeight / designHeight;
        }

        public float vPFont(Control control, int size)
        {
            // Float arithmetic, so no truncation: size 10 with displayHeight 320 and designHeight
            // 240 gives 13.33.
            return (float)size * displayHeight / designHeight;
        }

        public void positionControl(Control control, List<string> properties)
        {
            // Property "$0001" gives the left and "$0002" the top, both in design units and scaled
            // to the window.
            control.Left = hPx(DorsatecUtils.asInteger("$0001", properties));
            control.Top = vPx(DorsatecUtils.asInteger("$0002", properties));
        }

        public void initScreen(List<string> rap)
        {
            // Values missing from the app section keep the current design size.
            designWidth = Convert.ToInt32(appProperty(rap, "ScreenWidth", designWidth.ToString()));
            designHeight = Convert.ToInt32(appProperty(rap, "ScreenHeight", designHeight.ToString()));
        }

        public void initCDS(List<string> rap)
        {
            // Each value comes from the app's "app begin"/"app end" section, falling back to the
            // default given here. Only the text "1" turns on ExitToOS, LoadAll and Profile.
            DorsatecUtils.NetServer = appProperty(rap, "NetServer", DorsatecUtils.setting.getServer());
            DorsatecUtils.IntegrationServer = appProperty(rap, "IntegrationServer", "");
            DorsatecUtils.SOAPServer = appProperty(rap, "SOAPServer", "");
            DorsatecUtils.CdsApiServer = appProperty(rap, "CdsApiServer", "");
            DorsatecUtils.CdsServer = appProperty(rap, "CdsServer", "");
            DorsatecUtils.CdsUserName = appProperty(rap, "CdsUserName", "");
            DorsatecUtils.CdsPassword = appProperty(rap, "CdsPassword", "");
            DorsatecUtils.exitToOS = appProperty(rap, "ExitToOS", "0").Equals("1");
            DorsatecUtils.exitPassword = appProperty(rap, "ExitPassword", "");
            DorsatecUtils.loadAll = appProperty(rap, "LoadAll", "0").Equals("1");
            DorsatecUtils.profile = appProperty(rap, "Profile", "0").Equals("1");
            DorsatecUtils.replacements = DorsatecUtils.getSection(rap, "replacements begin", "replacements end");
        }

        private string appProperty(List<string> rap, string key, string def)
        {
            // The section is scanned on every call. An empty value, whether missing or blank,
            // returns def.
            string value = DorsatecUtils.readProp(DorsatecUtils.getSection(rap, "app begin", "app end"), key + "=");
            return value.Equals("") ? def : value;
        }

        public void logout()
        {
            // The sync timer stops first, so no background synchronisation runs while the screens
            // are taken down.
            syncTimer.Enabled = false;
            for (int i = 0; i < DorsatecUtils.screens.Count; i++)
            {
                AppPanel panel = DorsatecUtils.screens[i];
                for (int j = 0; j < panel.triggers.Count; j++)
                {
                    // Every trigger of every screen is deactivated before its panel is removed
                    // from pMain.
                    panel.triggers[j].deactivate();
                }
                pMain.Controls.Remove(panel);
            }
            DorsatecUtils.screens.Clear();
            activePanel = null;
            // Also drops the screen-bound table and status outputs and stops the status timer.
            onChangeScreen();
        }

        public void ExitClient()
        {
            // Screens and triggers go first. Then the barcode reader is released and the database
            // closed before the window closes.
            logout();
            DorsatecUtils.barcodeReader.release_reader();
            if (DBConnection != null)
            {
                DBConnection.Close();
            }
            Close();
        }

        public void executeDownloadApp(bool run)
        {
            showWorkingDialog("Downloading app...");
            JObject request = new JObject();
            request.Add("cmd", "getapp");
            request.Add("appid", DorsatecUtils.setting.AppID);
            request.Add("client", "CE");
            request.Add("ver", VERSION);
            request.Add("app", DorsatecUtils.setting.App);
            // Sends the running app's serverMessage, or an empty string when no app runs.
            request.Add("msg", activePanel == null ? "" : activePanel.serverMessage);

            JObject response = JObject.Parse(DorsatecUtils.HttpRequest(DorsatecUtils.setting.getServer(), request.ToString()));
            // An empty "error" means success. On error the stored app is left untouched.
            if (!((string)response["error"]).Equals(""))
            {
                reportError("Can not download the app", (string)response["error"]);
                return;
            }

            using (SQLiteTransaction transaction = DBConnection.BeginTransaction())
            {
                // Only the app's 'A' and 'F' rows are replaced, so an 'E' expiry row survives.
                // Delete and inserts share one transaction, so a failed insert rolls back and
                // keeps the old app.
                new SQLiteCommand("DELETE FROM DorsaTecSystemTable WHERE rectype = 'A' OR rectype = 'F'", DBConnection, transaction).ExecuteNonQuery();
                JArray forms = (JArray)response["forms"];
                for (int i = 0; i < forms.Count; i++)
                {
                    SQLiteCommand cmd = new SQLiteCommand("INSERT INTO DorsaTecSystemTable (keyfield, rectype, datafield) VALUES (@keyfield, @rectype, @datafield)", DBConnection, transaction);
                    cmd.Parameters.AddWithValue("@keyfield", (string)forms[i]["keyfield"]);
                    cmd.Parameters.AddWithValue("@rectype", (string)forms[i]["rectype"]);
                    cmd.Parameters.AddWithValue("@datafield", (string)forms[i]["datafield"]);
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            hideWorkingDialog();

            if (run)
            {
                // logout clears the old screens before startApp builds the new app from the stored
                // rows.
                logout();
                startApp();
            }
        }

        public void checkForNewVersion()
        {
            // The status request of a synchronisation without tables: an app update is downloaded,
            // a client update is handed to the upgrader, and both restart the client.
            TriggerSync sync = new TriggerSync(this);
            sync.appPanel = activePanel;
            sync.init(new List<string>());
            try
            {
                sync.SyncProc();
            }
            catch (Exception e)
            {
                reportError("Error in check version", e.Message);
            }
            // The flow may have closed the window or logged out during the sync. The app's flow
            // only resumes, at the next action, when both the window and the panel remain.
            if (!IsDisposed && activePanel != null)
            {
                activePanel.goToNextAction();
                activePanel.run();
            }
        }

        public void GoToActionAndRun()
        {
            // Calls from another thread are marshalled synchronously onto the UI thread, because
            // the panel's controls belong to it.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(GoToActionAndRun));
                return;
            }
            activePanel.goToAction(continueAction);
            activePanel.run();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // With KeyPreview on, the form sees keys first. Up and Down move the active table's
            // current row, and every other key goes to the screen's triggers.
            if (activeTable != null && e.KeyCode == Keys.Up)
            {
                activeTable.Prior();
                e.Handled = true;
            }
            else if (activeTable != null && e.KeyCode == Keys.Down)
            {
                activeTable.Next();
                e.Handled = true;
            }
            else if (activePanel != null)
            {
                // KeyPress triggers are tried in list order. The first whose checkKey returns true
                // marks the key handled and ends the loop.
                for (int i = 0; i < activePanel.triggers.Count && !e.Handled; i++)
                {
                    TriggerKeyPress trigger = activePanel.triggers[i] as TriggerKeyPress;
                    e.Handled = trigger != null && trigger.checkKey((int)e.KeyCode);
                }
            }
        }

        public void onChangeScreen()
        {
            activeTable = null;
            batteryOutput = null;
            wifiOutput = null;
            // The new screen has to call setBatteryOutput or setWifiOutput again to restart the
            // refresh.
            statusTimer.Enabled = false;
        }

        public void setBatteryOutput(ActionOutput o)
        {
            batteryOutput = o;
            // Shows a value at once instead of waiting for the first five-second tick.
            refreshStatusOutputs();
            statusTimer.Enabled = true;
        }

        public void setWifiOutput(ActionOutput o)
        {
            wifiOutput = o;
            refreshStatusOutputs();
            statusTimer.Enabled = true;
        }

        private void refreshStatusOutputs()
        {
            if (batteryOutput != null)
            {
                SYSTEM_POWER_STATUS_EX2 status = new SYSTEM_POWER_STATUS_EX2();
                // The battery output keeps its last value when the power status can not be read.
                if (Dorsatec.PowerStatus.GetStatus(ref status))
                {
                    batteryOutput.setValue("", status.BatteryLifePercent.ToString());
                }
            }
            if (wifiOutput != null)
            {
                // Only two states are reported: Good when any network is available, otherwise
                // NotAssociated. The output shows the enum's integer value times 20.
                RadioLineQuality quality = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? RadioLineQuality.Good : RadioLineQuality.NotAssociated;
                wifiOutput.setValue("", ((int)quality * 20).ToString());
            }
        }

        public void ClearMouseClickQueue()
        {
            // Taps queued before this call are dropped until the posted reset is reached. A flow
            // that closed the window (a client update) has no queue left.
            if (IsHandleCreated)
            {
                // BeginInvoke posts the reset behind the taps already queued. Those taps reach
                // PreFilterMessage while dropClicks is true and are discarded, and later taps
                // pass.
                dropClicks = true;
                BeginInvoke(new MethodInvoker(delegate { dropClicks = false; }));
            }
        }

        public bool PreFilterMessage(ref Message m)
        {
            // WM_LBUTTONDOWN, WM_LBUTTONUP
            return dropClicks && (m.Msg == 0x201 || m.Msg == 0x202);
        }

        private void backgroundSync()
        {
            // The count grows on every tick, even while skipping. A sync skipped because one was
            // already running happens on the first tick after it ends. With SyncInterval 5, the
            // first sync comes on the fifth tick after startApp.
            syncMinutes++;
            if (activePanel == null || DorsatecUtils.syncRunning || DorsatecUtils.syncInterval <= 0 || syncMinutes < DorsatecUtils.syncInterval)
            {
                return;
            }
            syncMinutes = 0;
            // Only the first TriggerSync of the active screen runs. The return after it ends the
            // loop.
            for (int i = 0; i < activePanel.triggers.Count; i++)
            {
                TriggerSync trigger = activePanel.triggers[i] as TriggerSync;
                if (trigger != null)
                {
                    // syncRunning guards against a second background run while this one is in
                    // progress. finally clears it even when SyncProc throws.
                    DorsatecUtils.syncRunning = true;
                    try
                    {
                        trigger.SyncProc();
                        DorsatecUtils.syncInfo = "Synchronized " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    catch (Exception e)
                    {
                        // A failure only lands in syncInfo; no message box is shown.
                        DorsatecUtils.syncInfo = e.Message;
                    }
                    finally
                    {
                        DorsatecUtils.syncRunning = false;
                    }
                    return;
                }
            }
        }
    }
}
