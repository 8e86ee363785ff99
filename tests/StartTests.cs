/*
 * Checks how the client starts and stops: from an app already stored, from a first download off a
 * local Server, on an expired app, on failed starts, when the flow ends, and through the Exit
 * menu. Client.Run starts a given app text directly, while Client.Prepare followed by Client.Show
 * starts the client the way its users do. StartWithExpiry writes the stored app into RTDatabase
 * itself before Show, so the expiry checks run on the normal start path.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Its line endings follow this source file, so tests that write it out normalise \r\n
        /// first.
        /// </summary>
        const string App = @"app begin
ScreenWidth=120
ScreenHeight=160
ExitPassword=secret
app end
variables begin
Count=0
variables end
Action begin
Title|Label|$000110|$000220|$000450|$000310|$000610|$0018Hello
Wait|Holde
Action end";

        [Fact]
        public void StoredAppShowsItsFirstScreenScaledToTheWindow()
        {
            using (Client c = Client.Run(App))
            {
                ActionText title = c.Action<ActionText>("Title");
                Assert.Equal("Hello", title.Text);
                Assert.True(title.Visible);
                Assert.Equal(20, title.Left);
                Assert.Equal(100, title.Width);
                Assert.Equal("Wait", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void FirstStartDownloadsTheAppAndShowsItsFirstScreenScaled()
        {
            using (Server s = new Server())
            {
                Directory.CreateDirectory(s.File("apps/Demo/forms"));
                // The server copy gets \n endings however this source file is saved.
                File.WriteAllText(s.File("apps/Demo/app.rap"), App.Replace("\r\n", "\n"));
                // A form Order on the server, which the database check below expects the client to
                // keep along with the app.
                File.WriteAllText(s.File("apps/Demo/forms/Order.rap"), "Action begin\nWait|Holde\nAction end");
                Client.Prepare(s.Url);
                using (Client c = Client.Show())
                {
                    ActionText title = c.Action<ActionText>("Title");
                    Assert.Equal("Hello", title.Text);
                    Assert.True(title.Visible);
                    Assert.Equal(new Rectangle(20, 40, 100, 20), title.Bounds);
                    Assert.Equal("Wait", DorsatecUtils.lastStop);
                    Assert.Empty(c.Messages);
                    // The device id went into settings.xml; RTDatabase keeps the app and its form.
                    Assert.NotEqual("", DorsatecUtils.setting.AppID);
                    Assert.Contains("<AppID>" + DorsatecUtils.setting.AppID + "</AppID>", File.ReadAllText(Client.Folder + "settings.xml"));
                    SQLiteCommand cmd = new SQLiteCommand("SELECT group_concat(rectype || keyfield) FROM DorsaTecSystemTable", c.Form.DBConnection);
                    // One A row for the app with an empty keyfield and one F row keyed Order,
                    // joined by group_concat's default comma.
                    Assert.Equal("A,FOrder", cmd.ExecuteScalar());

                    // "Download app" fetches the changed app and starts it.
                    File.WriteAllText(s.File("apps/Demo/app.rap"), App.Replace("\r\n", "\n").Replace("Hello", "Hello again"));
                    // The server copy changed after the first download, so only a fresh fetch
                    // shows Hello again.
                    Menu(c, "Download app");
                    Assert.Equal("Hello again", c.Action<ActionText>("Title").Text);
                    Assert.Empty(c.Messages);
                }
            }
        }

        static void Menu(Client c, string text)
        {
            foreach (MenuItem item in c.Form.Menu.MenuItems)
            {
                // PerformClick runs the item's handler at once, so its effect is done when Menu
                // returns. Every item with that text is clicked.
                if (item.Text == text) item.PerformClick();
            }
        }

        [Fact]
        public void ExitMenuClosesTheClientOnlyOnTheAppsExitPassword()
        {
            using (Client c = Client.Run(App))
            {
                // "wrong" + OK leaves the dialog open, Cancel closes it and the app goes on.
                string[] steps = { "wrong", null };
                int step = 0;
                // The lambda captures steps and step, so assigning them again later changes its
                // answers for the next Exit.
                c.OnDialog = f =>
                {
                    if (!(f is ExitForm)) return false;
                    string typed = steps[step++];
                    Ui.Field<TextBox>(f, "eExitPassword").Text = typed ?? "";
                    // Typing wrong and pressing OK keeps the dialog open, so it is handled again:
                    // the second step, null, presses Cancel and leaves step at 2.
                    Ui.Field<Button>(f, typed != null ? "btnOk" : "btnCancel").PerformClick();
                    return true;
                };
                Menu(c, "Exit");
                Assert.Equal(2, step);
                Assert.False(c.Form.IsDisposed);
                Assert.True(c.Action<ActionText>("Title").Visible);

                steps = new[] { "secret" };
                step = 0;
                // The right password closes the client on the first try.
                Menu(c, "Exit");
                Assert.Equal(1, step);
                Assert.True(c.Form.IsDisposed);
                Assert.Empty(c.Messages);
            }
        }

        const string Ok = "Ok|Button|$000450|$000320|$000610|$0018OK|$0019End\nWait|Holde\n";

        [Theory]
        [InlineData("1", Ok)]
        [InlineData("1", "")]  // ends as it starts
        [InlineData("0", Ok)]
        public void AppFlowThatEndsClosesTheClientOnExitToOSElseLeavesTheStartMenu(string exitToOS, string first)
        {
            // With first empty the flow starts at End and ends at once, so that row checks the
            // close during start itself.
            using (Client c = Client.Run("app begin\nExitToOS=" + exitToOS + "\napp end\nAction begin\n" + first + "End|Label|$000610\nAction end"))
            {
                if (first != "") Ui.Tap(c.Action<ActionButton>("Ok"));
                Assert.Equal(exitToOS == "1", c.Form.IsDisposed);
                if (exitToOS == "1") return;

                // With ExitToOS=0 the ended app leaves no panel, an empty pMain and the three-item
                // start menu.
                Assert.Null(c.Form.activePanel);
                Assert.Empty(c.Form.pMain.Controls);
                Assert.Equal(new[] { "Start", "Download app", "Exit" }, new[] { c.Form.Menu.MenuItems[0].Text, c.Form.Menu.MenuItems[1].Text, c.Form.Menu.MenuItems[2].Text });
                Menu(c, "Start");
                Assert.True(c.Action<ActionButton>("Ok").Visible);
                Assert.Equal("Wait", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        /// <summary>Starts the stored app with an expiry in settings.xml and/or in an 'E' row (as the USB communicator leaves it).</summary>
        static Client StartWithExpiry(string setting, string row)
        {
            // The second argument carries the expiry that goes into settings.xml.
            Client.Prepare("http://127.0.0.1:9/", setting);
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Client.Folder + "RTDatabase"))
            {
                db.Open();
                new SQLiteCommand("CREATE TABLE DorsaTecSystemTable (keyfield TEXT, rectype TEXT, datafield TEXT)", db).ExecuteNonQuery();
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO DorsaTecSystemTable VALUES ('', 'A', @a)", db);
                // The stored app uses \r as its line separator, so both \r\n and \n in App become
                // \r.
                cmd.Parameters.AddWithValue("@a", App.Replace("\r\n", "\r").Replace("\n", "\r"));
                cmd.ExecuteNonQuery();
                // No E row is written when row is empty.
                if (row != "")
                {
                    cmd = new SQLiteCommand("INSERT INTO DorsaTecSystemTable VALUES ('', 'E', @e)", db);
                    cmd.Parameters.AddWithValue("@e", row);
                    cmd.ExecuteNonQuery();
                }
            }
            return Client.Show();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PassedExpiryKeepsTheAppFromStartingWithAMessage(bool inRow)
        {
            // Yesterday in yyyy-MM-dd form, so the date has passed whichever place holds it.
            string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            using (Client c = StartWithExpiry(inRow ? "" : yesterday, inRow ? yesterday : ""))
            {
                Assert.Null(c.Form.activePanel);
                Assert.Empty(c.Form.pMain.Controls);
                Assert.Equal(new[] { "Error: The app has expired\nExpiry date " + yesterday }, c.Messages);
                // Start does not get past it either.
                Menu(c, "Start");
                Assert.Null(c.Form.activePanel);
                // Start shows the expiry message again, which makes two.
                Assert.Equal(2, c.Messages.Count);
            }
        }

        [Theory]
        [InlineData(null, "Error: Can not download the app")]
        [InlineData("Action begin\nTitle|Label|$0006big\nAction end", "Error: Can not start the app")]
        public void StartThatFailsSaysWhyAndLeavesTheStartMenu(string app, string message)
        {
            // The test expects nothing to answer at this address, so the download fails.
            if (app == null) Client.Prepare("http://127.0.0.1:9/");
            using (Client c = app == null ? Client.Show() : Client.Run(app))
            {
                Assert.Null(c.Form.activePanel);
                Assert.Empty(c.Form.pMain.Controls);
                // Only the start of the single message is fixed here.
                Assert.StartsWith(message, Assert.Single(c.Messages));
                Assert.False(c.Form.IsDisposed);
            }
        }
    }
}
