/*
 * Drives the client inside the test process. Prepare wipes files and static state left by an
 * earlier run and writes settings.xml. Run then stores the app and its sub-forms in a fresh
 * RTDatabase, and Show opens MainForm with a timer that closes or hands over every other window.
 * Tests pump the message loop with Pump or PumpUntil and read the active panel's actions. Dispose
 * logs out and drops pooled SQLite connections so the next Prepare can delete the database. Server
 * starts the Python server on a free loopback port with its own temporary data folder and waits
 * until it accepts connections.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dorsatec;
using JaltaRio;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JaltaRio.Tests
{
    /// <summary>
    /// Starts the client as Program.Main does, in the test's folder: settings.xml, RTDatabase
    /// holding the given app (lines joined by "\r" as the server sends them) and its sub-forms,
    /// then MainForm shown. Message boxes and dialogs are answered by OnDialog, or recorded in
    /// Messages and closed.
    /// </summary>
    public sealed class Client : IDisposable
    {
        /// <summary>
        /// TrimEnd removes every trailing slash before one is added, so paths built as Folder +
        /// name have exactly one separator.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        public MainForm Form;
        public List<string> Messages = new List<string>();
        /// <summary>
        /// Gets the first look at each new window; returning true leaves the window open and
        /// unrecorded, while false lets answerDialogs record and close it.
        /// </summary>
        public Func<Form, bool> OnDialog;
        /// <summary>
        /// A Windows Forms timer ticks through the message loop, so it also fires while a modal
        /// dialog runs its own loop.
        /// </summary>
        private System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer();

        /// <summary>
        /// forms holds name/text pairs; an unpaired last element is skipped because the loop needs
        /// both i and i + 1.
        /// </summary>
        public static Client Run(string app, string server = "http://127.0.0.1:9/", params string[] forms)
        {
            Prepare(server);
            // The connection is disposed before Show, so MainForm finds the rows already written
            // when it opens the database.
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Folder + "RTDatabase"))
            {
                db.Open();
                new SQLiteCommand("CREATE TABLE DorsaTecSystemTable (keyfield TEXT, rectype TEXT, datafield TEXT)", db).ExecuteNonQuery();
                // The app row has an empty key and type A; each sub-form row is keyed by its name
                // with type F.
                Insert(db, "", "A", app);
                for (int i = 0; i + 1 < forms.Length; i += 2)
                {
                    Insert(db, forms[i], "F", forms[i + 1]);
                }
            }
            return Show();
        }

        /// <summary>Removes what an earlier run left and writes settings.xml.</summary>
        public static void Prepare(string server, string expiry = "")
        {
            // Pooled connections are dropped first so none still points at the RTDatabase file
            // deleted next.
            SQLiteConnection.ClearAllPools();
            foreach (string f in new[] { "RTDatabase", "settings.xml", "scan.txt", "usb.cfg", "JaltaRio_new.exe" })
            {
                // File.Delete does not throw for a missing file, whereas Directory.Delete does,
                // hence the Exists test for the folders below.
                File.Delete(Folder + f);
            }
            foreach (string d in new[] { "Capture", "backup" })
            {
                if (Directory.Exists(Folder + d)) Directory.Delete(Folder + d, true);
            }
            // These statics outlive each client in the test process, so they are reset here before
            // the next MainForm reads them.
            DorsatecUtils.screens.Clear();
            DorsatecUtils.globals = new string[9] { "", "", "", "", "", "", "", "", "" };
            DorsatecUtils.setting = new Settings();
            DorsatecUtils.setting.Server = server;
            DorsatecUtils.setting.App = "Demo";
            DorsatecUtils.setting.Expiry = expiry;
            DorsatecUtils.setting.fileName = Folder + "settings.xml";
            DorsatecUtils.setting.Save();
        }

        public static Client Show()
        {
            Client c = new Client();
            // The watcher starts before MainForm is built, so dialogs raised while it loads are
            // handled once messages are pumped.
            c.watcher.Interval = 50;
            c.watcher.Tick += delegate { c.answerDialogs(); };
            c.watcher.Start();
            c.Form = new MainForm();
            c.Form.Show();
            // Gives the form 100 ms of message pumping so its first actions can run before the
            // test looks.
            c.Pump(100);
            return c;
        }

        private static void Insert(SQLiteConnection db, string key, string type, string rap)
        {
            SQLiteCommand cmd = new SQLiteCommand("INSERT INTO DorsaTecSystemTable VALUES (@k, @t, @d)", db);
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@t", type);
            // Line ends become a single \r; \r\n is replaced first so it does not turn into two
            // breaks, and "a\r\nb\nc" becomes "a\rb\rc".
            cmd.Parameters.AddWithValue("@d", rap.Replace("\r\n", "\r").Replace("\n", "\r"));
            cmd.ExecuteNonQuery();
        }

        private void answerDialogs()
        {
            // Walks backwards because closing a form removes it from Application.OpenForms and
            // would shift the later indexes.
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                Form f = Application.OpenForms[i];
                // Skips the main form, hidden windows and any window already tagged, so a window
                // closed here but still listed is not recorded twice.
                if (f == Form || !f.Visible || f.Tag != null)
                {
                    continue;
                }
                if (OnDialog != null && OnDialog(f))
                {
                    continue;
                }
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // Records "caption: text", taking the text from a private msgbox_text field when
                // the window's type has one; a box titled Error with text Too many gives "Error:
                // Too many".
                Messages.Add(f.Text + ": " + (text != null ? text.GetValue(f) : ""));
                f.Tag = "closed";
                f.Close();
            }
        }

        /// <summary>Lets the window run for a while: timers, invokes and dialogs.</summary>
        public void Pump(int ms)
        {
            Stopwatch w = Stopwatch.StartNew();
            // Each round lets queued messages and timer ticks, including the watcher, run, then
            // sleeps 5 ms so the loop does not spin.
            while (w.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public bool PumpUntil(Func<bool> done, int ms = 10000)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done() && w.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // The condition is checked once more so a condition met during the last round still
            // counts as success.
            return done();
        }

        /// <summary>
        /// This and the two helpers below all go through activePanel, so they see only the screen
        /// shown at the moment.
        /// </summary>
        public AppPanel Panel { get { return Form.activePanel; } }

        public string Value(string name)
        {
            return Form.activePanel.getActionValueEx(name);
        }

        public T Action<T>(string name) where T : class
        {
            // as T gives null when the action is missing or of another type.
            return Form.activePanel.findAction(name) as T;
        }

        public void Dispose()
        {
            // The watcher stops first so no dialog is handled while the form is torn down.
            watcher.Stop();
            DorsatecUtils.barcodeReader.disable_reader();
            if (!Form.IsDisposed)
            {
                Form.logout();
                if (Form.DBConnection != null) Form.DBConnection.Close();
                Form.Close();
                Form.Dispose();
            }
            // A short pump lets messages queued by the close run before the next test starts.
            Pump(20);
            SQLiteConnection.ClearAllPools();
        }
    }

    /// <summary>The server replacement (stubs/server/server.py) on a free port of 127.0.0.1 over a fresh data folder.</summary>
    public sealed class Server : IDisposable
    {
        public readonly int Port;
        public readonly string Data;
        private Process process;

        public static string Root
        {
            get
            {
                // Climbs from the test folder to the first parent that holds a stubs folder.
                string d = Client.Folder;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d + "/";
            }
        }

        public Server(bool shippedData = false, string arguments = "")
        {
            Data = Path.Combine(Path.GetTempPath(), "jaltario-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            if (shippedData)
            {
                // Copying data/. puts the folder's contents into Data rather than nesting a data
                // folder inside it.
                Process.Start("cp", "-r " + Root + "stubs/server/data/. " + Data).WaitForExit();
            }
            // Binding to port 0 makes the system choose a free port; the listener is stopped at
            // once so the server can bind the same number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            ProcessStartInfo psi = new ProcessStartInfo("python3", Root + "stubs/server/server.py --port " + Port + " --data " + Data + " " + arguments);
            psi.UseShellExecute = false;
            process = Process.Start(psi);
            // Polls up to 100 times, 50 ms apart, about five seconds in all, and returns at the
            // first accepted connection; if none succeeds the constructor still returns.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) { return; } }
                catch (SocketException) { Thread.Sleep(50); }
            }
        }

        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        public string File(string relative)
        {
            return Path.Combine(Data, relative);
        }

        public void Dispose()
        {
            // The process is waited for before the folder is deleted, so the server no longer
            // writes into it.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(Data, true);
        }
    }
}
