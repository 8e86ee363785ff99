using System;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    public class StartTests
    {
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
    }
}
