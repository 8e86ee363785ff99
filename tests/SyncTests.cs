/*
 * Exercises the actions that talk to a server: syncing tables, images and a whole database, server
 * errors, upgrades handed to DorsatecUpgrade.exe, waiting for the network or the USB side, version
 * checks, the device message, and HTTPS. App builds one client app around a trigger list. Its
 * button Open runs Go, and Go activates the triggers named in activate. Tests start it against a
 * local Server and read results from the server's files and, through Sql, from the client's SQLite
 * connection. Several tests remove the Idle stop so that Go runs as soon as the app starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dorsatec;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Jobs 23, 24, 25, 29 and 30: the triggers that reach the server, and HTTPS.</summary>
    public class SyncTests
    {
        // Open saves Code into Items.csv; its button runs Go, which activates the triggers named.
        static string App(string triggers, string activate, string app = "")
        {
            // Save writes the variable Code, A1, into Items.csv before Idle, so each sync has one
            // row to send. Products.csv is the import that the server fills.
            return "app begin\n" + app + "app end\n"
                + "import begin\nProducts.csv|x|$00831|$0026;|$0027Code;Code;Text;30;Name;Name;Text;60\nimport end\n"
                + "export begin\nItems.csv|x|$00220|$0023Items|$0025csv|$002659|$0111[FileName].[Extension]|$0027Code;Code;Text;30\nexport end\n"
                + "triggers begin\n" + triggers + "\ntriggers end\nvariables begin\nCode=A1\nNote=Dock 7 shift 2\nvariables end\n"
                + "Action begin\nSave|Files|$0023Items.csv|$00851|$00271;Code;Code;Code\nOpen|Button|$00040100|$00030020|$00068|$0019Go\n"
                + "Idle|Holde\nGo|Synce|$0001" + activate + "\nDone|Holde\nAction end";
        }

        static void Write(Server s, string file, string text)
        {
            // Creating the folder first lets nested paths such as csv/ or scripts/ be written.
            Directory.CreateDirectory(Path.GetDirectoryName(s.File(file)));
            File.WriteAllText(s.File(file), text);
        }

        static string Sql(SQLiteConnection db, string sql)
        {
            // A NULL result comes back as an empty string.
            return Convert.ToString(new SQLiteCommand(sql, db).ExecuteScalar());
        }

        [Theory]
        [InlineData("")]
        [InlineData("|$0260thumb")]
        public void SyncUploadsTablesAndImagesDownloadsImportsPageByPageAndTakesTheDeviceName(string headerMode)
        {
            using (Server s = new Server(false, "--page-lines 2"))
            {
                Write(s, "csv/Products.csv", "Code;Name\n1;One\n2;Two\n3;Three\n4;Four\n");
                // Both theory rows expect the same outcome, with and without the extra trigger
                // property.
                string trigger = "Sync|Synchronization|$0002Items.csv;1;1;0;Products.csv;1;0;0|$0156Net server|$01571" + headerMode;
                using (Client c = Client.Run(App(trigger, "Sync;1;0;0"), s.Url))
                {
                    Directory.CreateDirectory(Client.Folder + "Capture");
                    // A file in Capture, which the sync should upload and then delete.
                    File.WriteAllBytes(Client.Folder + "Capture/sign1.png", new byte[] { 1, 2, 3 });
                    // Written after the client started, so the device name can only come from this
                    // sync.
                    Write(s, "devices.json", "{\"" + DorsatecUtils.setting.AppID + "\": \"Dock 7\"}");
                    // button_Click is called directly, so Go runs synchronously before the
                    // asserts.
                    c.Action<ActionButton>("Open").button_Click(null, null);
                    Assert.Empty(c.Messages);
                    Assert.Equal("Done", DorsatecUtils.lastStop);
                    Assert.Equal("A1\r\n", File.ReadAllText(s.File("uploads/Items.csv")));
                    // Rows that were sent are gone from the local Itemscsv table.
                    Assert.Equal("0", Sql(c.Form.DBConnection, "SELECT count(*) FROM Itemscsv"));
                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(s.File("uploads/sign1.png")));
                    Assert.False(File.Exists(Client.Folder + "Capture/sign1.png"));
                    Assert.Equal("1:One 2:Two 3:Three 4:Four", Sql(c.Form.DBConnection, "SELECT group_concat(Code || ':' || Name, ' ') FROM Productscsv"));
                    Assert.Equal("Dock 7", DorsatecUtils.setting.DeviceName);
                    Assert.Contains("Dock 7", File.ReadAllText(Client.Folder + "settings.xml"));
                }
            }
        }

        [Fact]
        public void DatabaseModeSendsTheDatabaseAndUsesTheOneTheServerSendsBack()
        {
            using (Server s = new Server())
            {
                // The script's :params receives what the trigger passes, here [Code], so Mark ends
                // up holding A1.
                Write(s, "scripts/mark.sql", "CREATE TABLE Mark (v TEXT);\nINSERT INTO Mark VALUES (:params);\n");
                using (Client c = Client.Run(App("Sync|Synchronization|$02621|$0260mark|$0261[Code]|$0156Net server", "Sync;1;0;0"), s.Url))
                {
                    c.Action<ActionButton>("Open").button_Click(null, null);
                    Assert.Empty(c.Messages);
                    // The uploaded database is named after the device's AppID.
                    Assert.True(File.Exists(s.File("uploads/" + DorsatecUtils.setting.AppID + ".db")));
                    // Mark exists only in the database the server sent back, so this reads the
                    // returned file.
                    Assert.Equal("A1", Sql(c.Form.DBConnection, "SELECT v FROM Mark"));
                }
            }
        }

        /// <summary>
        /// The first two rows stop at Go after the message, and the third adds an error action and
        /// ends at Err.
        /// </summary>
        [Theory]
        [InlineData("$02621|$0260none", "Error: Error in action Sync\nUnknown script none", "Go")]
        [InlineData("$0002Products.csv;1;0;0", "Error: Error in action Sync\nUnknown table Products.csv", "Go")]
        [InlineData("$0002Products.csv;1;0;0|$02530|$0078Err", "Error: Error in action Sync\nUnknown table Products.csv", "Err")]
        public void SyncShowsTheServerErrorThenStopsOrGoesToTheErrorAction(string props, string message, string stop)
        {
            using (Server s = new Server())
            using (Client c = Client.Run(App("Sync|Synchronization|$0156Net server|" + props, "Sync;1;0;0").Replace("Action end", "Err|Holde\nAction end"), s.Url))
            {
                c.Action<ActionButton>("Open").button_Click(null, null);
                Assert.Equal(new[] { message }, c.Messages);
                Assert.Equal(stop, DorsatecUtils.lastStop);
                // The failure must leave the local database connection open.
                Assert.Equal(ConnectionState.Open, c.Form.DBConnection.State);
            }
        }

        /// <summary>The upgraders this test process started (the client hands over to DorsatecUpgrade.exe).</summary>
        static List<int> Upgraders()
        {
            List<int> found = new List<int>();
            // Only upgraders whose parent is this test process count.
            int me = Process.GetCurrentProcess().Id;
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string stat = File.ReadAllText(d + "/stat");
                    // /proc/<pid>/stat holds the pid, the name in parentheses, then the state and
                    // the parent pid. Cutting after the last ')' and its space makes field 1 the
                    // parent pid. The last ')' is used because the name itself can contain one.
                    if (File.ReadAllText(d + "/cmdline").Contains("DorsatecUpgrade.exe") && stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == me.ToString())
                        found.Add(int.Parse(Path.GetFileName(d)));
                }
                catch (Exception) { }
            }
            return found;
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ServerStatusUpdatesTheAppOrTheClientAndHandsOverToTheUpgrader(int bit)
        {
            using (Server s = new Server())
            {
                string app = App("Sync|Synchronization|$0156Net server", "Sync;1;0;0");
                Write(s, "apps/Demo/app.rap", app);
                Client.Prepare(s.Url);
                using (Client c = Client.Show())
                {
                    // Row 1 changes the app on the server. Row 2 publishes client version 9.9.9
                    // along with a two-byte executable.
                    Write(s, bit == 1 ? "apps/Demo/app.rap" : "client/version", bit == 1 ? app + "\nNew|Holde" : "9.9.9");
                    Directory.CreateDirectory(s.File("client"));
                    File.WriteAllBytes(s.File("client/JaltaRio.exe"), new byte[] { 7, 7 });
                    try
                    {
                        c.Action<ActionButton>("Open").button_Click(null, null);
                        Assert.Empty(c.Messages);
                        // After the handover the client's form is disposed, and exactly one
                        // upgrader child must be running.
                        Assert.True(c.Form.IsDisposed);
                        Assert.Single(Upgraders());
                        // Only the client upgrade downloads JaltaRio_new.exe.
                        Assert.Equal(bit == 2, File.Exists(Client.Folder + "JaltaRio_new.exe"));
                        if (bit == 2)
                            Assert.Equal(new byte[] { 7, 7 }, File.ReadAllBytes(Client.Folder + "JaltaRio_new.exe"));
                        else
                            Assert.EndsWith("\rNew|Holde", Sql(c.Form.DBConnection, "SELECT datafield FROM DorsaTecSystemTable WHERE rectype = 'A'"));
                    }
                    finally
                    {
                        // Upgraders are killed and the downloaded file and connection are
                        // released, so that later tests do not find them.
                        foreach (int pid in Upgraders()) Process.GetProcessById(pid).Kill();
                        File.Delete(Client.Folder + "JaltaRio_new.exe");
                        c.Form.DBConnection.Close();
                    }
                }
            }
        }

        [Fact]
        public void NetworkDetectionWaitsForTheServerThenGoesToItsAction()
        {
            using (Server s = new Server())
            using (Client c = Client.Run(App("Net|On Network Detection|$0002Done", "Net;1;0;0").Replace("Idle|Holde\n", "")))
            {
                // NetServer is not set yet, so Go is still waiting after 1.5 s.
                c.Pump(1500);
                Assert.Equal("Go", DorsatecUtils.lastStop);
                DorsatecUtils.NetServer = s.Url;
                // Once NetServer names the running server, the wait ends and the flow reaches Done
                // within 5 s.
                Assert.True(c.PumpUntil(() => DorsatecUtils.lastStop == "Done", 5000));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void UsbSyncClosesTheDatabaseUntilThePcSideIsDone()
        {
            using (Client c = Client.Run(App("Usb|UsbSync", "Usb;1;0;0").Replace("Idle|Holde\n", "")))
            {
                string[] cfg = File.ReadAllLines(Client.Folder + "usb.cfg");
                // While the PC side works, usb.cfg holds today's date, the AppID, an empty line,
                // CE and the client version, and the database is closed.
                Assert.Equal(new[] { DateTime.Now.ToString("yyyy-MM-dd"), DorsatecUtils.setting.AppID, "", "CE", MainForm.VERSION }, cfg);
                Assert.Null(c.Form.DBConnection);
                c.Pump(1500);
                Assert.Equal("Go", DorsatecUtils.lastStop);
                // Emptying usb.cfg lets the client reopen the database and go on to Done.
                File.WriteAllText(Client.Folder + "usb.cfg", "");
                Assert.True(c.PumpUntil(() => DorsatecUtils.lastStop == "Done", 5000));
                Assert.Equal(ConnectionState.Open, c.Form.DBConnection.State);
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CheckVersionGoesOnWhenNothingIsNewerOrTheServerFails(bool serverUp)
        {
            // With the server down the check reports one error but still goes on to Done.
            using (Server s = new Server())
            using (Client c = Client.Run(App("Check|CheckVersion", "Check;1;0;0").Replace("Idle|Holde\n", ""), serverUp ? s.Url : "http://127.0.0.1:9/"))
            {
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Equal(serverUp ? 0 : 1, c.Messages.Count);
                if (!serverUp) Assert.StartsWith("Error: Error in check version\n", c.Messages[0]);
            }
        }

        [Fact]
        public void NetServerMessageGoesWithEachRequest()
        {
            // Msg sets the message from Note before Sync runs, and the server records it per AppID
            // in state.json.
            using (Server s = new Server())
            using (Client c = Client.Run(App("Msg|Net Server Message|$0002Note\nSync|Synchronization|$0156Net server", "Msg;1;0;0;Sync;1;0;0").Replace("Idle|Holde\n", ""), s.Url))
            {
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
                Assert.Equal("Dock 7 shift 2", (string)JObject.Parse(File.ReadAllText(s.File("state.json")))["msg"][DorsatecUtils.setting.AppID]);
            }
        }

        [Fact]
        public void AppIsDownloadedOverHttpsFromAServerWithItsOwnCertificate()
        {
            using (Server s = new Server())
            {
                Write(s, "apps/Demo/app.rap", App("Info|Info", "").Replace("Idle|Holde\n", ""));
                string cert = s.File("cert.pem"), key = s.File("key.pem");
                Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 1 -keyout " + key + " -out " + cert) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
                // Binding to port 0 lets the OS pick a free port, which is freed again for the
                // Python server.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                // Runs the same stub server module on this server's data folder, with its socket
                // wrapped in TLS using the new certificate.
                string py = "import sys, ssl; sys.path.insert(0, '" + Server.Root + "stubs/server'); import server as s; s.DATA = '" + s.Data + "'; "
                    + "h = s.ThreadingHTTPServer(('127.0.0.1', " + port + "), s.Handler); c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); "
                    + "c.load_cert_chain('" + cert + "', '" + key + "'); h.socket = c.wrap_socket(h.socket, server_side=True); h.serve_forever()";
                Process https = Process.Start(new ProcessStartInfo("python3", "-c \"" + py + "\"") { UseShellExecute = false });
                try
                {
                    // Waits up to 100 × 50 ms = 5 s for the port to accept connections.
                    for (int i = 0; i < 100 && !Listening(port); i++) System.Threading.Thread.Sleep(50);
                    Client.Prepare("https://127.0.0.1:" + port + "/");
                    using (Client c = Client.Show())
                    {
                        Assert.Empty(c.Messages);
                        Assert.Equal("Done", DorsatecUtils.lastStop);
                    }
                }
                finally
                {
                    // Kill and WaitForExit stop the HTTPS server even when the test fails.
                    https.Kill();
                    https.WaitForExit();
                }
            }
        }

        static bool Listening(int port)
        {
            // A TCP connect that succeeds means the server is listening, and a refused connect
            // throws SocketException.
            try { using (new TcpClient("127.0.0.1", port)) { return true; } }
            catch (SocketException) { return false; }
        }
    }
}
