/*
 * xUnit tests for the trigger section of an app definition: key-press, scan, clear-screen, timer
 * and background synchronization triggers, which Synce actions switch on and off. Each test runs a
 * small app, raises the trigger's event through the Ui helpers, a line in the scan file or pumped
 * time, then checks the active screen, the last stop reached, values and the absence of messages.
 * The timer and sync tests depend on time, so they pump the message loop or call the timer's tick
 * handler directly.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    public class TriggerTests
    {
        /// <summary>
        /// A shared target screen whose output shows LastScan, followed by the Hold stop that the
        /// scan and timer tests wait for.
        /// </summary>
        const string Result = "Result|Newscreen\nShown|OutBox|$000450|$000320|$000610|$0020LastScan\nHold|Holde\n";

        static void Scan(string barcode)
        {
            // One barcode per line; the Scan trigger picks the line up asynchronously, so callers
            // pump until the expected stop is reached.
            File.AppendAllText(Client.Folder + "scan.txt", barcode + "\n");
        }

        [Fact]
        public void SynceActivatesAndDeactivatesATrigger()
        {
            // 112 is the numeric value of Keys.F1; Target both deactivates the trigger and leads
            // to the Back button.
            using (Client c = Client.Run("triggers begin\nKeys|KeyPress|$0002x;F1;Target;112\ntriggers end\nAction begin\n" +
                "Main|Newscreen\nOn|Synce|$0001Keys;1;0;0\nWait|Holde\n" +
                "Second|Newscreen\nTarget|Synce|$0001Keys;0;1;0\nBack|Button|$000450|$000320|$000610|$0018Back|$0019Wait\nHold|Holde\nAction end"))
            {
                Ui.Key(c.Panel.activeScreen, Keys.F1);
                Assert.Equal("Second", c.Panel.activeScreen.name);
                Ui.Tap(c.Action<ActionButton>("Back"));
                Assert.Equal("Main", c.Panel.activeScreen.name);
                // The trigger was deactivated on Second, so F1 now leaves Main in place.
                Ui.Key(c.Panel.activeScreen, Keys.F1);
                Assert.Equal("Main", c.Panel.activeScreen.name);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void ScanGoesToItsAction()
        {
            using (Client c = Client.Run("triggers begin\nReader|Scan|$0002Result\ntriggers end\nAction begin\n" +
                "On|Synce|$0001Reader;1;0;0\nWait|Holde\n" + Result + "Action end"))
            {
                Scan("4006381333931");
                // The scan is read outside the test's thread of calls, so the loop is pumped until
                // Hold is reached.
                Assert.True(c.PumpUntil(() => DorsatecUtils.lastStop == "Hold"));
                Assert.True(c.Action<ActionScreen>("Result").Visible);
                // The output shows LastScan, which now holds the scanned barcode.
                Assert.Equal("4006381333931", c.Action<ActionOutput>("Shown").Text);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void KeyPressedInTheFormGoesToItsAction()
        {
            using (Client c = Client.Run("triggers begin\nKeys|KeyPress|$0002x;F1;One;112;x;F2;Two;113\ntriggers end\nAction begin\n" +
                "On|Synce|$0001Keys;1;0;0\nCode|Barcode Textbox|$000450|$000320|$000610\n" +
                "One|Newscreen\nHold1|Holde\nTwo|Newscreen\nHold2|Holde\nAction end"))
            {
                ActionInput code = c.Action<ActionInput>("Code");
                // A key with no mapping leaves the flow waiting at the input.
                Ui.Key(code, Keys.A);
                Assert.Equal("Code", DorsatecUtils.lastStop);
                // The trigger maps two keys; F2 (113) goes to its own target, Two.
                Ui.Key(code, Keys.F2);
                Assert.Equal("Hold2", DorsatecUtils.lastStop);
                Assert.True(c.Action<ActionScreen>("Two").Visible);
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("Keys|KeyPress|$0002x;F1;Target;112", "1", "Second")]
        [InlineData("Keys|KeyPress|$0002x;F1;Target;112", "0", "Third")]
        [InlineData("Keys|Scan|$0002Target", "1", "Second")]
        [InlineData("Keys|Scan|$0002Target", "0", "Third")]
        public void TriggerSetToDeactivateOnScreenChangeStops(string trigger, string auto, string shown)
        {
            // With the flag at "1" the trigger stops once Next has changed the screen, so Second
            // stays; at "0" it still fires and goes on to Target on Third.
            using (Client c = Client.Run("triggers begin\n" + trigger + "|$0215" + auto + "\ntriggers end\nAction begin\n" +
                "Main|Newscreen\nOn|Synce|$0001Keys;1;0;0\nNext|Button|$000450|$000320|$000610|$0018Next|$0019Second\nWait|Holde\n" +
                "Second|Newscreen\nHold|Holde\nThird|Newscreen\nTarget|Holde\nAction end"))
            {
                Ui.Tap(c.Action<ActionButton>("Next"));
                if (trigger.Contains("KeyPress"))
                {
                    Ui.Key(c.Panel.activeScreen, Keys.F1);
                }
                else
                {
                    Scan("123");
                    // When the trigger stays stopped, Target is never reached, so the wait is
                    // capped at 500 ms and its result is ignored.
                    c.PumpUntil(() => DorsatecUtils.lastStop == "Target", 500);
                }
                Assert.Equal(shown, c.Panel.activeScreen.name);
            }
        }

        [Theory]
        [InlineData("1", 0)]
        [InlineData("0", 1)]
        public void ClearScreenClearsTheScreensFieldsAndSearchesWhenSet(string alsoSearch, int found)
        {
            using (Client c = Client.Run("triggers begin\nClear|Clear Screen|$0190" + alsoSearch + "\ntriggers end\nAction begin\n" +
                "Code|Barcode Textbox|$000450|$000320|$000610\nFiles|Search|$01103\nWipe|Synce|$0001Clear;1;0;0\nWait|Holde\nAction end"))
            {
                // Puts one file into the Capture folder for the Files search to find.
                File.WriteAllText(c.Form.getFolder("Capture") + "photo.jpg", "");
                ActionInput code = c.Action<ActionInput>("Code");
                Ui.Enter(code, "abc");
                Assert.Equal("Wait", DorsatecUtils.lastStop);
                Assert.Equal("", code.Text);
                // The expected counts are 0 when the flag is "1" and 1 when it is "0", as the
                // InlineData pairs set.
                Assert.Equal(found, c.Action<ActionSearch>("Files").getDataset().getRecordCount());
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("", "Hold")]
        [InlineData("Cancel", "Stopped")]
        [InlineData("Restart", "Hold")]
        public void TimerGoesToItsActionAfterItsIntervalUnlessDeactivated(string tap, string stop)
        {
            // Cancel deactivates the timer, so the flow stops at Stopped; Restart activates it
            // again, and it then still fires and reaches Hold.
            using (Client c = Client.Run("triggers begin\nTick|Timer|$0002Result|$00031000\ntriggers end\nAction begin\n" +
                "On|Synce|$0001Tick;1;0;0\nCancel|Button|$000450|$000320|$000610|$0018Cancel|$0019Off\n" +
                "Restart|Button|$000230|$000450|$000320|$000610|$0018Restart|$0019Again\nWait|Holde\n" +
                "Off|Synce|$0001Tick;0;1;0\nStopped|Holde\nAgain|Synce|$0001Tick;1;1;0\nWaiting|Holde\n" + Result + "Action end"))
            {
                Assert.Empty(c.Messages);
                // 400 ms is too short for the timer, so the flow is still at Wait.
                c.Pump(400);
                Assert.Equal("Wait", DorsatecUtils.lastStop);
                if (tap != "") Ui.Tap(c.Action<ActionButton>(tap));
                if (tap == "Restart")
                {
                    // Restarted half-way: the first start no longer counts.
                    c.Pump(700);
                    Assert.Equal("Waiting", DorsatecUtils.lastStop);
                }
                // The wait is capped; in the Cancel case Hold never comes, and the assert below
                // finds Stopped.
                c.PumpUntil(() => DorsatecUtils.lastStop == "Hold", 1500);
                Assert.Equal(stop, DorsatecUtils.lastStop);
                // The Result screen shows only when the timer really fired.
                Assert.Equal(stop == "Hold", c.Action<ActionScreen>("Result").Visible);
            }
        }

        [Fact]
        public void BackgroundSyncRunsTheSynchronizationTriggerEverySyncIntervalMinutes()
        {
            // The local server serves csv/Items as two rows of Items.
            using (Server s = new Server())
            {
                Directory.CreateDirectory(s.File("csv"));
                File.WriteAllText(s.File("csv/Items"), "1,Apple\n2,Pear\n");
                using (Client c = Client.Run("app begin\nSyncInterval=2\napp end\nimport begin\nItems|$0026,|$0027code;Code;TEXT;20;name;Name;TEXT;40\nimport end\n" +
                    "triggers begin\nSync|Synchronization|$0002Items;1;0;0\ntriggers end\nAction begin\n" +
                    "Off|Button|$000450|$000320|$000610|$0018Off|$02700|$0271SyncInterval|$0019Wait\n" +
                    "On|Button|$000230|$000450|$000320|$000610|$0018On|$02701|$0271SyncInterval|$0019Wait\nWait|Holde\nAction end", s.Url))
                {
                    // Minutes pass: the sync timer ticks as often as its interval says.
                    Timer timer = Ui.Field<Timer>(c.Form, "syncTimer");
                    // OnTick is protected; invoking it simulates minutes passing without waiting
                    // for real time.
                    MethodInfo tick = typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
                    int elapsed = 0;
                    Action<int> minutes = n =>
                    {
                        // Ticks fire only while the timer is enabled, and elapsed time piles up
                        // while it is off, so time spent off can produce several ticks once it is
                        // on again.
                        for (elapsed += n * 60000; timer.Enabled && elapsed >= timer.Interval; elapsed -= timer.Interval)
                            tick.Invoke(timer, new object[] { EventArgs.Empty });
                    };
                    string table = DorsatecUtils.getTableName(c.Panel.tableByName("Items"), c.Panel);
                    // With SyncInterval=2 the first minute is short of the interval, so no sync
                    // has created the table yet.
                    minutes(1);
                    Assert.False(c.Form.tableExists(table));
                    minutes(1);
                    // The second minute reaches the interval, so one tick runs the Items import.
                    Assert.Equal("Apple,Pear", new SQLiteCommand("SELECT group_concat(name) FROM " + table, c.Form.DBConnection).ExecuteScalar());
                    Assert.StartsWith("Synchronized ", c.Value("SyncInfo"));
                    Assert.Equal("0", c.Value("SyncRunning"));

                    // The app turns it off and on again; with the server out of reach the outcome says why.
                    c.Panel.setActionValue("NetServer", "http://127.0.0.1:9/");
                    Ui.Tap(c.Action<ActionButton>("Off"));
                    minutes(5);
                    // While the timer is off, five minutes pass without a sync, and the earlier
                    // outcome stays.
                    Assert.StartsWith("Synchronized ", c.Value("SyncInfo"));
                    Ui.Tap(c.Action<ActionButton>("On"));
                    minutes(1);
                    // SyncInfo now holds the failure text instead of a success line; SyncRunning
                    // is back at 0, and the flow stays at Wait.
                    Assert.DoesNotContain("Synchronized", c.Value("SyncInfo"));
                    Assert.NotEqual("", c.Value("SyncInfo"));
                    Assert.Equal("0", c.Value("SyncRunning"));
                    Assert.Equal("Wait", DorsatecUtils.lastStop);
                    Assert.Empty(c.Messages);
                }
            }
        }
    }
}
