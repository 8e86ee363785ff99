/*
 * Drives the client as a user would and checks switching screens, opening and leaving a sub-form,
 * and the fallback background of a screen. Ui reaches the protected Windows Forms handlers by
 * reflection, so a tap or an Enter runs the same Click and KeyPress code a real event would. The
 * tests then read panels and actions straight from the client.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>What a user's tap or key does, through the control's own handlers.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Public and non-public instance members, so protected handlers and private fields can be
        /// reached.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public static T Field<T>(object o, string name)
        {
            // If GetField does not find the name it gives null, and GetValue then throws.
            return (T)o.GetType().GetField(name, Any).GetValue(o);
        }

        public static void Tap(Control c)
        {
            // Looked up on Control, but Invoke dispatches virtually, so an override in the
            // control's own class runs.
            typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>Types text into a box and presses Enter.</summary>
        public static void Enter(Control box, string text)
        {
            // Set first so the Enter handler sees the typed text.
            box.Text = text;
            typeof(Control).GetMethod("OnKeyPress", Any).Invoke(box, new object[] { new KeyPressEventArgs('\r') });
        }

        /// <summary>A key pressed on the control, passed on as Windows Forms does (form's KeyPreview first).</summary>
        public static void Key(Control target, Keys key)
        {
            // 0x100 is the Windows key-down message; reading Handle creates the window handle if
            // there is none yet.
            object[] m = { Message.Create(target.Handle, 0x100, (IntPtr)(int)key, IntPtr.Zero) };
            typeof(Control).GetMethod("ProcessKeyMessage", Any).Invoke(target, m);
        }
    }

    public class ScreenTests
    {
        const string Order = "Action begin\nOrder|Newscreen\nQty|Barcode Textbox|$000450|$000320|$000610\nAction end";

        /// <summary>
        /// clear is written into the screens Second and Sub. The theory rows show its effect: with
        /// "1" the inputs are empty on entry, and with "0" they keep their text.
        /// </summary>
        static string App(string clear)
        {
            return "app begin\nScreenWidth=120\nScreenHeight=160\napp end\nAction begin\nMain|Newscreen\n" +
                "Fill|Button|$000450|$000320|$000610|$0018Fill|$0019Second|$0270xyz|$0271Code\nWait|Holde\n" +
                "Second|Newscreen|$0006" + clear + "\nCode|Barcode Textbox|$000450|$000320|$000610\n" +
                "Go|Button|$000230|$000450|$000320|$000610|$0018Go|$0019Sub\n" +
                "Sub|Newscreen|$00021|$0004Order|$0006" + clear + "\nBack|Gotod|Second\nAction end";
        }

        [Theory]
        [InlineData("1", "", "")]
        [InlineData("0", "xyz", "5")]
        public void NewscreenSwitchesScreenOpensSubFormReturnsAndClearsOnEntry(string clear, string code, string qty)
        {
            using (Client c = Client.Run(App(clear), "http://127.0.0.1:9/", "Order", Order))
            {
                AppPanel main = c.Panel;
                Ui.Tap(c.Action<ActionButton>("Fill"));
                Assert.Equal("Second", main.activeScreen.name);
                Assert.True(main.activeScreen.Visible);
                Assert.False(c.Action<ActionScreen>("Main").Visible);
                Assert.Equal(code, c.Action<ActionInput>("Code").Text);

                Ui.Tap(c.Action<ActionButton>("Go"));
                Assert.Equal("Order", c.Panel.rapx);
                // The sub-form's panel replaces the caller's in pMain instead of lying on top of
                // it.
                Assert.Same(c.Panel, Assert.Single(c.Form.pMain.Controls));
                Assert.True(c.Action<ActionInput>("Qty").Visible);
                Assert.Equal(100, c.Action<ActionInput>("Qty").Width); // scaled as the app that opened it
                Ui.Enter(c.Action<ActionInput>("Qty"), "5");

                // The sub-form's flow ended: back in the caller after Sub, on its screen Second.
                Assert.Same(main, c.Panel);
                Assert.Same(main, Assert.Single(c.Form.pMain.Controls));
                Assert.Equal("Code", DorsatecUtils.lastStop);
                Assert.True(c.Action<ActionInput>("Code").Visible);

                // Opened again, the kept sub-form starts over.
                Ui.Tap(c.Action<ActionButton>("Go"));
                Assert.Equal("Order", c.Panel.rapx);
                Assert.True(c.Action<ActionInput>("Qty").Visible);
                // With "0", Qty still shows the 5 typed in the first round.
                Assert.Equal(qty, c.Action<ActionInput>("Qty").Text);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void ScreenWithoutItsImageShowsTheFallbackBackground()
        {
            string file = Client.Folder + "Images/background.jpg";
            Directory.CreateDirectory(Client.Folder + "Images");
            // An 8x8 red JPEG saved as Images/background.jpg. The screen below asks for
            // missing.jpg, which does not exist.
            using (Bitmap red = new Bitmap(8, 8))
            {
                using (Graphics g = Graphics.FromImage(red)) g.Clear(Color.Red);
                red.Save(file, ImageFormat.Jpeg);
            }
            try
            {
                using (Client c = Client.Run("app begin\napp end\nAction begin\nMain|Newscreen|$0128missing.jpg\nWait|Holde\nAction end"))
                using (Bitmap shot = new Bitmap(c.Panel.activeScreen.Width, c.Panel.activeScreen.Height))
                {
                    c.Panel.activeScreen.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                    Color p = shot.GetPixel(shot.Width / 2, shot.Height / 2);
                    // Loose bounds on the centre pixel allow for JPEG changing the exact red.
                    Assert.True(p.R > 200 && p.G < 60 && p.B < 60, p.ToString());
                }
            }
            finally
            {
                // Removed even on failure so other tests do not pick up the background.
                File.Delete(file);
            }
        }
    }
}
