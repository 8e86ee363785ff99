/*
 * Checks what controls look like and how they react, by rendering them to bitmaps, sampling screen
 * pixels and feeding them keys or taps. Look writes solid-colour pictures for apps to use,
 * compares pixels with a tolerance, finds where dark text lies and sends WM_CHAR messages straight
 * into a control's window procedure. Each test builds an app with App and runs it through Client.
 * It then asserts on text, values, pixels, DorsatecUtils.lastStop and the recorded messages.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>What the user sees of a control, and keys typed into it.</summary>
    internal static class Look
    {
        public const string Green = "65280", Blue = "255";

        public static void Image(string name, Color colour, int width, int height)
        {
            // Pictures go into the Images folder under the test folder; the apps in these tests
            // name them by file name only.
            Directory.CreateDirectory(Client.Folder + "Images");
            using (Bitmap b = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(colour);
                b.Save(Client.Folder + "Images/" + name);
            }
        }

        public static Bitmap Shot(Control c)
        {
            // DrawToBitmap renders the control's own painting, not what the screen shows behind a
            // transparent control; Seen covers that case.
            Bitmap b = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
            return b;
        }

        public static bool Is(Color want, Control c, int x, int y)
        {
            Color p;
            using (Bitmap b = Shot(c)) p = b.GetPixel(x, y);
            return Near(want, p);
        }

        static bool Near(Color want, Color p)
        {
            // The sum of the channel differences must stay under 60: pure red against (250, 5, 5)
            // differs by 15 and matches.
            return Math.Abs(p.R - want.R) + Math.Abs(p.G - want.G) + Math.Abs(p.B - want.B) < 60;
        }

        /// <summary>The colour the display shows at a point of a control, as painted so far.</summary>
        public static bool Seen(Color want, Control c, int x, int y)
        {
            Color p;
            using (Bitmap b = new Bitmap(1, 1))
            {
                // Copies one screen pixel, so the window must be shown and painted; the pixel
                // includes whatever shows through a transparent control.
                using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(c.PointToScreen(new Point(x, y)), Point.Empty, new Size(1, 1));
                p = b.GetPixel(0, 0);
            }
            return Near(want, p);
        }

        /// <summary>Where the dark (text) pixels lie: "left", "center", "right" or "" (none).</summary>
        public static string Side(Control c)
        {
            using (Bitmap b = Shot(c))
            {
                // l ends as the leftmost and r as the rightmost column holding a pixel darker than
                // 0.4.
                int l = -1, r = -1;
                for (int x = 0; x < b.Width; x++)
                    for (int y = 0; y < b.Height; y++)
                        if (b.GetPixel(x, y).GetBrightness() < 0.4) { if (l < 0) l = x; r = x; }
                int right = b.Width - 1 - r;
                // Centred when the left and right margins differ by at most 4; in a 100 pixel wide
                // control with text in columns 10 to 40 the margins are 10 and 59, giving left.
                return l < 0 ? "" : Math.Abs(l - right) <= 4 ? "center" : l < right ? "left" : "right";
            }
        }

        /// <summary>Keys typed into a control as the window system delivers them (WM_CHAR); '\r' is Enter.</summary>
        public static void Type(Control box, string keys)
        {
            // WndProc is protected, so it is reached by reflection; the keys skip the message
            // queue and are handled at once.
            MethodInfo wndProc = box.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each char becomes one 0x102 (WM_CHAR) message; reading box.Handle creates the handle
            // if it does not exist yet.
            foreach (char ch in keys)
                wndProc.Invoke(box, new object[] { Message.Create(box.Handle, 0x102, (IntPtr)ch, IntPtr.Zero) });
        }
    }

    /// <summary>Jobs 5-9: Label, OutBox, Barcode Textbox, its "Check" mode and Button.</summary>
    public class ControlTests
    {
        /// <summary>
        /// Layout properties appended to most controls in these tests.
        /// </summary>
        const string Box = "|$000110|$0004200|$000320|$000612|$00080";

        static string App(string actions, string variables = "")
        {
            // With no variables the section stays empty, without a blank line.
            return "app begin\napp end\nvariables begin\n" + variables + (variables == "" ? "" : "\n") + "variables end\nAction begin\n" + actions + "\nAction end";
        }

        [Fact]
        public void LabelShowsItsTextInItsColoursOverItsImageOrTheScreenBehindIt()
        {
            // Each picture is a solid square of one colour, so any pixel of it shows that colour.
            Look.Image("ctl-red.png", Color.Red, 8, 8);
            Look.Image("ctl-blue.png", Color.Blue, 8, 8);
            using (Client c = Client.Run(App("Main|Newscreen|$0128ctl-blue.png\nTitle|Label|$000210|$00071|$00802|$0018Hello|$0128ctl-red.png" + Box +
                "\nPlain|Label|$000240|$0005" + Look.Green + "|$0018Plain" + Box + "\nGlass|Label|$000270|$0005" + Look.Green + "|$01271|$0018Glass" + Box + "\nWait|Holde")))
            {
                ActionText title = c.Action<ActionText>("Title");
                Assert.Equal("Hello", title.Text);
                Assert.Equal("center", Look.Side(title));
                Assert.True(Look.Is(Color.Red, title, 15, 10));
                Assert.Equal("left", Look.Side(c.Action<ActionText>("Plain")));
                Assert.True(Look.Is(Color.Lime, c.Action<ActionText>("Plain"), 1, 1));
                // Glass is sampled from the screen, since a rendering of the control alone would
                // not show the blue screen picture behind it.
                Assert.True(Look.Seen(Color.Blue, c.Action<ActionText>("Glass"), 1, 1));
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("0", "left")]
        [InlineData("1", "right")]
        [InlineData("2", "center")]
        public void EveryControlAlignsItsTextTheSameWay(string code, string side)
        {
            string look = Box + "|$0080" + code;
            using (Client c = Client.Run(App("L|Label|$000210|$0018Hi" + look + "\nO|OutBox|$000250|$0020V" + look +
                "\nB|Button|$000290|$0018Hi" + look + "\nI|Barcode Textbox|$0002130" + look, "V=Hi")))
            {
                // The textbox starts empty; typed text gives it dark pixels for Side to find.
                Look.Type(c.Action<ActionInput>("I"), "Hi");
                // All four controls get the same alignment code and must put their text on the
                // same side.
                Assert.Equal(new[] { side, side, side, side },
                    new Control[] { c.Action<ActionText>("L"), c.Action<ActionOutput>("O"), c.Action<ActionButton>("B"), c.Action<ActionInput>("I") }.Select(Look.Side));
            }
        }

        [Fact]
        public void OutBoxShowsAnotherActionsValueOrTheClientId()
        {
            using (Client c = Client.Run(App("In|Barcode Textbox|$000210" + Box + "\nEcho|OutBox|$000240|$0020In" + Box +
                "\nId|OutBox|$000270|$0020Client ID" + Box + "\nWait|Holde")))
            {
                // Echo starts empty because In holds nothing yet.
                Assert.Equal("", c.Action<ActionOutput>("Echo").Text);
                // Enter ends the entry, after which Echo shows In's value.
                Look.Type(c.Action<ActionInput>("In"), "Anna\r");
                Assert.Equal("Anna", c.Action<ActionOutput>("Echo").Text);
                Assert.Equal("left", Look.Side(c.Action<ActionOutput>("Echo")));
                // AppID must be non-empty so the next comparison cannot pass with two empty
                // strings.
                Assert.NotEqual("", DorsatecUtils.setting.AppID);
                Assert.Equal(DorsatecUtils.setting.AppID, c.Action<ActionOutput>("Id").Text);
                Assert.Equal("Wait", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void OutBoxShowsThePictureItsValueNamesAndAClearedTransparentBoxShowsTheScreen()
        {
            // A 16 by 8 red picture; P names it, and both Pic and Fit show P's value.
            Look.Image("ctl-wide.png", Color.Red, 16, 8);
            string box = "|$000110|$000460|$000360|$000610|$01411|$0020P";
            using (Client c = Client.Run(App("Main|Newscreen|$00061\nPic|OutBox|$000210" + box + "\nShow|Button|$0002200|$0019Fit" + Box +
                "\nWait|Holde\nFit|OutBox|$0002100|$02391|$01271|$0005" + Look.Green + box + "\nEnd|Holde", "P=ctl-wide.png")))
            {
                Assert.Empty(c.Messages);
                Assert.Equal("Wait", DorsatecUtils.lastStop);
                Assert.True(Look.Is(Color.Red, c.Action<ActionOutput>("Pic"), 30, 30));
                // Run on the screen already shown, the picture is painted when the action runs.
                ActionOutput fit = c.Action<ActionOutput>("Fit");
                // Fit comes after Wait, so before the tap nothing has drawn it and the screen
                // shows white there.
                Assert.True(Look.Seen(Color.White, fit, 30, 30));
                Ui.Tap(c.Action<ActionButton>("Show"));
                // The pump lets the jump to Fit run and its painting reach the screen.
                c.Pump(100);
                Assert.Equal("End", DorsatecUtils.lastStop);
                Assert.True(Look.Seen(Color.Red, fit, 30, 30));
                // Kept in aspect the picture fills the middle; above it the screen shows through, not the box's green.
                Assert.True(Look.Is(Color.Red, fit, 30, 30));
                Assert.True(Look.Is(Color.White, fit, 30, 3));
            }
        }

        [Fact]
        public void SystemViewerModeHandsTheNamedFileToTheDesktopsOpener()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ctl-viewer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The script writes its first argument to o and then renames it to opened, so once
            // opened exists its content is complete.
            File.WriteAllText(dir + "/xdg-open", "#!/bin/sh\necho \"$1\" > " + dir + "/o && mv " + dir + "/o " + dir + "/opened\n");
            Process.Start(new ProcessStartInfo("chmod", "+x " + dir + "/xdg-open") { UseShellExecute = false }).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The script's folder goes first on PATH so it is found before any installed xdg-open;
            // finally restores PATH and deletes the folder even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                // The file name contains a space, so the expected text shows it reached the opener
                // as one argument.
                using (Client c = Client.Run(App("Doc|OutBox|$000110|$000210|$000450|$000320|$000610|$01421|$0020F\nWait|Holde", "F=" + dir + "/order 17.pdf")))
                {
                    // Waits up to five seconds for the opener to run.
                    c.PumpUntil(() => File.Exists(dir + "/opened"), 5000);
                    Assert.Empty(c.Messages);
                    Assert.Equal(dir + "/order 17.pdf\n", File.ReadAllText(dir + "/opened"));
                    Assert.Equal("Wait", DorsatecUtils.lastStop);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void BatteryAndWifiGaugesShowTheDevicesStateOnTheirScreen()
        {
            string dir = "/sys/class/power_supply";
            // Takes the first power supply, in ordinal order, that reports a capacity; with none
            // the test expects a full gauge of 100.
            string[] caps = Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => d + "/capacity").Where(File.Exists).ToArray() : new string[0];
            int percent = caps.Length > 0 ? int.Parse(File.ReadAllText(caps[0]).Trim()) : 100;
            // Four bars are expected with a network available and one without.
            int bars = NetworkInterface.GetIsNetworkAvailable() ? 4 : 1;
            string look = "|$000110|$000610|$00080";
            using (Client c = Client.Run(App("Main|Newscreen\nBat|OutBox|$000210|$0004100|$000320|$02621" + look +
                "\nWifi|OutBox|$000240|$000450|$000330|$02631" + look + "\nWait|Holde")))
            using (Bitmap bat = Look.Shot(c.Action<ActionOutput>("Bat")))
            using (Bitmap wifi = Look.Shot(c.Action<ActionOutput>("Wifi")))
            {
                // The test takes the gauge body as the width less 15 percent and one pixel; a 100
                // pixel gauge gives 84.
                int body = bat.Width - (int)(15F * bat.Width / 100F) - 1;
                // Counts dark pixels along row 3 inside the body, leaving out its two edge
                // columns.
                int dark = Enumerable.Range(1, body - 2).Count(x => bat.GetPixel(x, 3).GetBrightness() < 0.4);
                // At 50 percent of an 84 pixel body the filled part is expected at 42 pixels,
                // accepted from 39 to 43.
                Assert.InRange(dark, body * percent / 100 - 3, body * percent / 100 + 1);
                // The width is split into five bar slots, each sampled at its middle near the
                // bottom; a 51 pixel gauge gives slots of 10 and samples at 5, 15, 25, 35 and 45.
                int w = (wifi.Width - 1) / 5;
                Assert.Equal(bars, Enumerable.Range(0, 5).Count(z => wifi.GetPixel(z * w + w / 2, wifi.Height - 3).GetBrightness() < 0.4));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void TypedOrScannedEntryGoesOnToTheNextAction()
        {
            using (Client c = Client.Run(App("In|Barcode Textbox|$000210" + Box + "\nPin|Barcode Textbox|$000240|$01241" + Box +
                "\nCode|Barcode Textbox|$000270|$01231" + Box + "\nEcho|OutBox|$0002100|$0020Code" + Box + "\nWait|Holde")))
            {
                Look.Type(c.Action<ActionInput>("In"), "A-17\r");
                Assert.Equal("A-17", c.Value("In"));
                // Enter in In passes the focus on to the next entry box.
                Assert.True(c.Action<ActionInput>("Pin").Focused);
                Look.Type(c.Action<ActionInput>("Pin"), "s3cr3t\r");
                Assert.Equal('*', c.Action<ActionInput>("Pin").PasswordChar);
                Assert.Equal("s3cr3t", c.Value("Pin"));
                // The handheld's scanner types a code into the focused scan box and presses Enter.
                Assert.True(c.Action<ActionInput>("Code").Focused);
                // Prepare deletes scan.txt before each run; the line appended here is expected to
                // arrive in the focused Code box followed by Enter.
                File.AppendAllText(Client.Folder + "scan.txt", "4006381333931\n");
                // Waits up to three seconds for the scanned code to carry the run on to Wait.
                c.PumpUntil(() => DorsatecUtils.lastStop == "Wait", 3000);
                Assert.Equal("4006381333931", c.Action<ActionOutput>("Echo").Text);
            }
        }

        [Theory]
        [InlineData("$01161|$00133|$00125", "ab\r", "ab", "Bad")]          // too short
        [InlineData("$01161|$00133|$00125", "abcdefg\r", "abcde", "Good")]  // no more than the maximum can be typed
        [InlineData("$01170|$01161|$00133", "ab\r", "ab", "In")]             // no mismatch jump: the box keeps the entry
        [InlineData("$01161|$001210|$0014A-|$0015-Z", "A-1-Z\r", "A-1-Z", "Good")]
        [InlineData("$01161|$001210|$0014A-", "B-1\r", "B-1", "Bad")]
        [InlineData("$01161|$001210|$0015-Z", "A-1\r", "A-1", "Bad")]
        [InlineData("$00162|$00171", "xxabcy\r", "abc", "Good")]            // strip from the start and the end
        [InlineData("$00101|$00131", "1a2\r", "12", "Good")]                // numbers only
        [InlineData("$00101|$00131", "\r", "", "Bad")]                      // something must be entered
        [InlineData("$00131", "\rFGH\r", "FGH", "Good")]                  // the refused Enter's line break is not kept
        [InlineData("$00111", "ab1c\r", "abc", "Good")]                     // letters only
        [InlineData("$01911", "ab1\r", "AB1", "Good")]                      // upper case
        [InlineData("$01911|$00111", "ab1\r", "AB", "Good")]
        [InlineData("$01641|$0165Bad", "x", "x", "Bad")]                    // change jump
        public void EntryChecksDecideBetweenGoingOnAndTheMismatchJump(string checks, string keys, string shown, string stop)
        {
            using (Client c = Client.Run(App("In|Barcode Textbox|" + checks + "|$000210|$01171|$0118Bad" + Box +
                "\nEcho|OutBox|$000240|$0020In" + Box + "\nGood|Holde\nBad|Holde")))
            {
                // checks are written before the properties every row shares, so each row changes
                // only how In judges its entry.
                Look.Type(c.Action<ActionInput>("In"), keys);
                Assert.Equal(stop, DorsatecUtils.lastStop);
                // A refused Enter is left in the box as a line break.
                Assert.Equal(shown, stop == "Good" ? c.Action<ActionOutput>("Echo").Text : c.Action<ActionInput>("In").Text.TrimEnd());
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void CheckBoxesTickRadioGroupsUntickTheOthersAndAChangeJumps()
        {
            string look = "|$0137Check|$000210|$000420|$000320|$000610|$0005" + Look.Blue;
            using (Client c = Client.Run(App("A|Barcode Textbox|$000110|$01551" + look + "\nB|Barcode Textbox|$000140|$01551|$01641|$0165Changed" + look +
                "\nC|Barcode Textbox|$000170" + look + "\nWait|Holde\nChanged|OutBox|$000110|$000250|$000450|$000320|$000610|$0020B\nEnd|Holde")))
            {
                // A ticked box is taken to be white at (10, 12).
                Func<string, bool> ticked = n => Look.Is(Color.White, c.Action<ActionInputCheck>(n), 10, 12);
                Ui.Tap(c.Action<ActionInputCheck>("A"));
                Assert.Equal("1", c.Value("A"));
                Assert.True(ticked("A"));
                Assert.Equal("Wait", DorsatecUtils.lastStop);

                Ui.Tap(c.Action<ActionInputCheck>("B"));
                // A and B carry the same extra property; ticking B unticks A, and B's change jump
                // leads to Changed, which shows B's value 1 and halts at End.
                Assert.Equal(new[] { "0", "1" }, new[] { c.Value("A"), c.Value("B") });
                Assert.False(ticked("A"));
                Assert.Equal("1", c.Action<ActionOutput>("Changed").Text);
                Assert.Equal("End", DorsatecUtils.lastStop);

                Ui.Tap(c.Action<ActionInputCheck>("C"));
                // C lacks that property, so ticking it leaves B ticked, and a second tap unticks C
                // again.
                Assert.Equal(new[] { "0", "1", "1" }, new[] { c.Value("A"), c.Value("B"), c.Value("C") });
                Ui.Tap(c.Action<ActionInputCheck>("C"));
                Assert.Equal("0", c.Value("C"));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void ButtonValidatesTheScreenThenWritesItsValueAndGoesToTheActionAValueNames()
        {
            using (Client c = Client.Run(App("Main|Newscreen\nQty|Barcode Textbox|$000210|$00131" + Box +
                "\nMsg|Label|$000240|$0018Type a quantity" + Box + "\nSave|Button|$000270|$0018Save|$01401|$0270Saved|$0271Msg|$0019Next|$01611" + Box +
                "\nWait|Holde\nDone|OutBox|$0002100|$0020Qty" + Box + "\nEnd|Holde", "Next=Done")))
            {
                Ui.Tap(c.Action<ActionButton>("Save"));
                // With Qty empty the tap shows one validation warning, leaves Msg unchanged and
                // returns to Qty.
                Assert.Equal(new[] { "Warning: Validation errors\nInsert something" }, c.Messages);
                Assert.Equal("Type a quantity", c.Action<ActionText>("Msg").Text);
                Assert.Equal("Qty", DorsatecUtils.lastStop);

                // Without Enter the entry does not go on by itself; the tap on Save carries it
                // forward.
                Look.Type(c.Action<ActionInput>("Qty"), "5");
                Ui.Tap(c.Action<ActionButton>("Save"));
                Assert.Equal("Saved", c.Action<ActionText>("Msg").Text);
                // Next holds Done, so the button goes to Done, which shows Qty's value.
                Assert.Equal("5", c.Action<ActionOutput>("Done").Text);
                Assert.Equal("End", DorsatecUtils.lastStop);
                // Only the earlier warning is recorded, so the second save raised none.
                Assert.Single(c.Messages);
            }
        }
    }
}
