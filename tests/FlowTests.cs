/*
 * Runs small scripted apps through Client.Run and checks where each flow stopped, read from
 * DorsatecUtils.lastStop, together with screens, outputs and reported messages. App wraps one
 * action per line in the app, variables and Action sections, with optional name=value variables.
 * Dialogs are answered by handlers set on c.OnDialog, taps on buttons resume flows that wait at a
 * Holde action, and native standard error is captured around a run to learn which sound file was
 * played.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Jobs 13-16, 19 and 21: Timed, Holde, Gotod, Sound, Dialog and LImage.</summary>
    public class FlowTests
    {
        /// <summary>
        /// Appended unchanged to every Button and OutBox definition below, so all of them get the
        /// same trailing properties.
        /// </summary>
        const string Box = "|$000110|$0004200|$000320|$000610|$00080";

        static string App(string actions, string variables = "")
        {
            // The newline after variables is added only when some are given, so an empty block is
            // just "variables begin\nvariables end"; e.g. App("X|Holde", "V=on") puts V=on on its
            // own line between the two markers.
            return "app begin\napp end\nvariables begin\n" + variables + (variables == "" ? "" : "\n") + "variables end\nAction begin\n" + actions + "\nAction end";
        }

        static IEnumerable<Control> All(Control c)
        {
            // Depth-first flattening: each child comes before its own descendants, so the Label,
            // TextBox and Button lookups below reach controls nested at any depth in a dialog.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        [Theory]
        [InlineData("YYYY-MM-DD HH:NN:SS", "yyyy-MM-dd HH:mm:ss")]
        [InlineData("DD.MM.YYYY", "dd.MM.yyyy")]
        [InlineData("HH:MM", "HH:mm")]
        [InlineData("SystemDate", "d")]
        public void TimedStampShowsTheTimeItRanInTheChosenFormat(string format, string net)
        {
            // Times taken on both sides of the run bracket the stamp, so the check still passes if
            // the clock rolls over to the next second or minute during start-up.
            DateTime before = DateTime.Now;
            using (Client c = Client.Run(App("Now|Timed|$0001" + format + "\nShow|OutBox|$000210|$0020Now" + Box + "\nWait|Holde")))
            {
                DateTime after = DateTime.Now;
                // Passes when the shown text equals either bound formatted with the matching .NET
                // pattern; SystemDate is expected to render as the short date pattern "d".
                Assert.Contains(c.Action<ActionOutput>("Show").Text, new[] { before.ToString(net), after.ToString(net) });
                // Wait is the Holde after Show, so stopping there proves Timed and Show both ran
                // without an error stop.
                Assert.Equal("Wait", DorsatecUtils.lastStop);
            }
        }

        [Fact]
        public void HoldeStopsOnItsScreenUntilTheUserGoesOn()
        {
            using (Client c = Client.Run(App("Main|Newscreen\nGo|Button|$000240|$0018Go|$0019Later" + Box +
                "\nWait|Holde\nLater|OutBox|$000270|$0020V" + Box + "\nEnd|Holde", "V=on")))
            {
                // Lets pending UI work run before the screen and stop state are read.
                c.Pump(100);
                Assert.Equal("Wait", DorsatecUtils.lastStop);
                Assert.True(c.Action<ActionScreen>("Main").Visible);
                // Still empty because the flow stopped at Wait before reaching Later.
                Assert.Equal("", c.Action<ActionOutput>("Later").Text);
                // The tap resumes the flow at Later, which shows V ("on") and then stops at End.
                Ui.Tap(c.Action<ActionButton>("Go"));
                Assert.Equal("on", c.Action<ActionOutput>("Later").Text);
                Assert.Equal("End", DorsatecUtils.lastStop);
            }
        }

        [Theory]
        [InlineData("Far", "Second", "")]
        [InlineData("Where|$01621", "Second", "")]
        [InlineData("Nowhere", "DefaultScreen", "Error: Can not go to action Nowhere")]   // reported, then back to the first action
        public void GotodJumpsToAnActionOrTheActionAValueNames(string target, string screen, string message)
        {
            // Jump is reached only from the tap; Where holds Far, and Near, Second and Far follow
            // so a jump visibly skips actions.
            using (Client c = Client.Run(App("Go|Button|$000240|$0018Go|$0019Jump" + Box + "\nWait|Holde\nJump|Gotod|" + target +
                "\nNear|Holde\nSecond|Newscreen\nFar|Holde", "Where=Far")))
            {
                Ui.Tap(c.Action<ActionButton>("Go"));
                // A failed jump returns the flow to its start, where it stops again at Wait; a
                // successful one stops at Far.
                Assert.Equal(message == "" ? "Far" : "Wait", DorsatecUtils.lastStop);
                // After reaching Far the active screen is Second, the Newscreen listed before Far,
                // even though the jump passed over it.
                Assert.Equal(screen, c.Panel.activeScreen.name);
                Assert.True(c.Panel.activeScreen.Visible);
                Assert.Equal(message == "" ? new string[0] : new[] { message }, c.Messages);
            }
        }

        /// <summary>
        /// Raw descriptor calls catch output that native code writes to descriptor 2, which
        /// redirecting Console.Error would not.
        /// </summary>
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>What native code writes on standard error while run runs (the coredll stand-in reports each sound there).</summary>
        static string NativeStderr(System.Action run)
        {
            string file = Path.GetTempFileName();
            using (FileStream f = new FileStream(file, FileMode.Create))
            {
                // A duplicate of the real standard error, kept so descriptor 2 can be restored
                // afterwards.
                int saved = dup(2);
                // The FileStream stays open for the whole run, so descriptor 2 points at a valid
                // file until it is restored.
                dup2(f.SafeFileHandle.DangerousGetHandle().ToInt32(), 2);
                try { run(); }
                finally { dup2(saved, 2); close(saved); }
            }
            // Read only after the redirect is undone and the stream closed, so all output is in
            // the file.
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }

        /// <summary>
        /// The first four cases pick built-in files under Media; the last two play a file under
        /// Sounds, named directly or taken from the Tone variable (ring.wav).
        /// </summary>
        [Theory]
        [InlineData("$00280", "Media/ok.wav")]
        [InlineData("$00281", "Media/done.wav")]
        [InlineData("$00282", "Media/error.wav")]
        [InlineData("$00283", "Media/warning.wav")]
        [InlineData("$00285|$0247beep.wav", "Sounds/beep.wav")]
        [InlineData("$00285|$02461|$0143Tone", "Sounds/ring.wav")]
        public void SoundPlaysABuiltInOrTheChosenFileAndTheFlowGoesOn(string sound, string file)
        {
            string played = NativeStderr(() =>
            {
                // The client runs inside the capture so its PlaySound report lands in played.
                using (Client c = Client.Run(App("Snd|Sound|" + sound + "\nWait|Holde", "Tone=ring.wav")))
                {
                    Assert.Equal("Wait", DorsatecUtils.lastStop);
                    Assert.Empty(c.Messages);
                }
            });
            // The expected path is Client.Folder plus the relative file, and the trailing newline
            // keeps a longer file name from matching.
            Assert.Contains("PlaySound: " + Client.Folder + file + "\n", played);
        }

        /// <summary>
        /// Types 0, 3 and 4 show a message box answered with OK, 1 offers OK or Cancel, 2 offers
        /// Yes or No, and 5 is an input box; stop says whether the Yes or the No action is
        /// expected.
        /// </summary>
        [Theory]
        [InlineData("0", "OK", "Information", "Yes")]
        [InlineData("3", "OK", "Warning", "Yes")]
        [InlineData("4", "OK", "Error", "Yes")]
        [InlineData("1", "OK", "Question", "Yes")]
        [InlineData("1", "Cancel", "Question", "No")]
        [InlineData("2", "Yes", "Question", "Yes")]
        [InlineData("2", "No", "Question", "No")]
        [InlineData("5", "42", "Input", "Yes")]
        [InlineData("5", "Cancel", "Input", "No")]
        public void DialogShowsTheValueItNamesAndGoesWhereTheAnswerLeads(string type, string answer, string caption, string stop)
        {
            // Ask shows Q's value and goes on to Yes or No by the answer; Yes then shows Ask's own
            // value.
            using (Client c = Client.Run(App("Go|Button|$000240|$0018Go|$0019Ask" + Box + "\nWait|Holde\nAsk|Dialog|$0257" + type +
                "|$00451|$0047Q|$0055Yes|$0056No\nYes|OutBox|$000270|$0020Ask" + Box + "\nYesEnd|Holde\nNo|Holde", "Q=Ready?")))
            {
                List<string> shown = new List<string>();
                c.OnDialog = f =>
                {
                    // Where a message box keeps its text in the private msgbox_text field that is
                    // read; otherwise the form's single Label holds it.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    shown.Add(f.Text + ": " + (text != null ? text.GetValue(f) : All(f).OfType<Label>().Single().Text));
                    string button = answer;
                    // For an input box the answer is typed into its text box and OK is pressed;
                    // Cancel is pressed as given.
                    if (f is InputBoxForm && answer != "Cancel")
                    {
                        All(f).OfType<TextBox>().Single().Text = answer;
                        button = "OK";
                    }
                    f.Tag = "answered";
                    All(f).OfType<Button>().Single(b => b.Text == button).PerformClick();
                    // The signature test below returns false for forms it does not handle, so true
                    // marks this dialog as handled.
                    return true;
                };
                Ui.Tap(c.Action<ActionButton>("Go"));
                // Exactly one dialog appears, captioned by its type, with Q's value "Ready?" as
                // its text.
                Assert.Equal(new[] { caption + ": Ready?" }, shown);
                Assert.Equal(stop == "Yes" ? "YesEnd" : "No", DorsatecUtils.lastStop);
                // Only a confirmed input dialog gives Ask a value ("42") for Yes to show; every
                // other case leaves it empty.
                Assert.Equal(type == "5" && stop == "Yes" ? "42" : "", c.Action<ActionOutput>("Yes").Text);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SignatureIsCapturedIntoCaptureAndItsFileNameHandedOn(bool save)
        {
            using (Client c = Client.Run(App("Go|Button|$000240|$0018Sign" + Box + "|$0019Sign\nWait|Holde\n" +
                "Sign|LImage|$03011|$03031|$0305Order|$0306png|$0308Sig\nShow|OutBox|$000270|$000460|$000360|$000610|$01411|$0020Sig\nEnd|Holde",
                "Order=order17\nSig=")))
            {
                c.OnDialog = f =>
                {
                    SignatureForm form = f as SignatureForm;
                    // Any other form is left unhandled.
                    if (form == null) return false;
                    Signature pad = Ui.Field<Signature>(form, "cSignature");
                    pad.Refresh();
                    // A stroke drawn with the pen: (10,10) to (120,70).
                    foreach (int x in new[] { 10, 40, 80, 120 })
                        typeof(Control).GetMethod(x == 10 ? "OnMouseDown" : "OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(pad, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, x / 2 + 10, 0) });
                    // Through x / 2 + 10 the stroke passes (10,15), (40,30), (80,50) and (120,70),
                    // and ends at (120,70).
                    typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pad, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 120, 70, 0) });
                    f.Tag = "answered";
                    // Save or Close is chosen by the test case.
                    Ui.Tap(Ui.Field<PictureBox>(form, save ? "btnSave" : "btnClose"));
                    return true;
                };
                Ui.Tap(c.Action<ActionButton>("Go"));
                Assert.Equal("End", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
                // The saved name is Order's value plus the png extension, order17.png; closing
                // leaves Sig empty.
                Assert.Equal(save ? "order17.png" : "", c.Value("Sig"));
                Assert.Equal(save, File.Exists(Client.Folder + "Capture/order17.png"));
                if (!save) return;
                using (Bitmap sig = new Bitmap(Client.Folder + "Capture/order17.png"))
                {
                    // (40,30) is a drawn stroke point, so it must be dark; (40,60) lies well off
                    // the stroke and stays near white.
                    Assert.True(sig.GetPixel(40, 30).GetBrightness() < 0.4);
                    Assert.True(sig.GetPixel(40, 60).GetBrightness() > 0.9);
                }
            }
        }
    }
}
