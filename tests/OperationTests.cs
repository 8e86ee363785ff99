/*
 * Runs Mathematical actions through Client.Run and reads their results from variables, labels,
 * local SQLite tables and exported CSV files. App puts fixed variables before the actions (A=7,
 * B=2, T=abcdef, C a red HTML colour, N=Lbl) and appends End, an Err action that writes failed
 * into W, and Stop, so a normal run stops at End and an error jump ends at Stop. Table tests
 * insert rows straight through the client's database connection before a button starts the chain,
 * and the scan test appends to scan.txt and pumps the UI until the flow moves on.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Job 17: the Mathematical action (ActionOperation) in each of its modes.</summary>
    public class OperationTests
    {
        /// <summary>Types text into a Barcode Textbox and presses Enter, as the user does.</summary>
        internal static void Enter(Client c, string input, string text)
        {
            ActionInput i = c.Action<ActionInput>(input);
            i.Text = text;
            // The protected OnKeyPress is invoked with a carriage return, the character Enter
            // delivers, so the input's own Enter handling continues the flow.
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(i, new object[] { new KeyPressEventArgs('\r') });
        }

        /// <summary>The given actions, then End (a stop), then Err (writes "failed" to W) for error jumps.</summary>
        static string App(string actions)
        {
            // N holds the name of the label Lbl, so list modes can name an action through a value.
            return "variables begin\nV=\nW=\nA=7\nB=2\nT=abcdef\nC=#FF0000\nN=Lbl\nvariables end\nAction begin\n" + actions +
                "\nEnd|Holde\nErr|Mathematical|$00371|$0031failed|$0029W\nStop|Holde\nAction end";
        }

        [Fact]
        public void TypedQuantityTimesThreeShowsOnTheLabel()
        {
            using (Client c = Client.Run(App("In|Barcode Textbox|$000450|$000320|$00068\nOp|Mathematical|$00331|$0034*|$00301|$0032In|$00433|$0029Out\nOut|Label|$000450|$000320|$00068")))
            {
                // 7 typed into In times 3 gives 21 on Out, and the flow then runs on to End.
                Enter(c, "In", "7");
                Assert.Equal("21", c.Action<ActionText>("Out").Text);
                Assert.Equal("End", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        /// <summary>
        /// Worked cases: empty minus 2 is -2; 1,5 * 2 is 3; 7 / 2 is 3.5, 7 div 2 is 3, 7 mod 2 is
        /// 1. On abcdef, Delete (1,2) from the start drops "ab", (2,3) drops "bc"; from the end
        /// (1,2) drops "ef" and (2,3) drops "de". Text copy (2,4) gives "bcd", (4,9) stops at the
        /// end with "def", and from the end (2,3) gives "de".
        /// </summary>
        [Theory]
        [InlineData("$00371|$0031abc", "abc")]                          // copy a fixed value
        [InlineData("$00371|$00301|$0032A", "7")]                       // copy an action value
        [InlineData("$00381|$00301|$0032T", "6")]                       // length
        [InlineData("$00331|$0034+|$00301|$0032A|$00421|$0044B", "9")]
        [InlineData("$00331|$0034-|$0031|$00432", "-2")]                // empty counts as 0
        [InlineData("$00331|$0034*|$00311,5|$00432", "3")]              // decimal comma
        [InlineData("$00331|$0034/|$00301|$0032A|$00432", "3.5")]
        [InlineData("$00331|$0034div|$00301|$0032A|$00432", "3")]
        [InlineData("$00331|$0034mod|$00301|$0032A|$00432", "1")]
        [InlineData("$00331|$0034ceil|$00312.1", "3")]
        [InlineData("$00331|$0034floot|$00312.9", "2")]
        [InlineData("$00351|$0036Add|$00301|$0032T|$0043gh", "abcdefgh")]
        [InlineData("$00351|$0036Delete|$00301|$0032T|$00401|$00412", "cdef")]       // from the start
        [InlineData("$00351|$0036Delete|$00301|$0032T|$00402|$00413", "adef")]
        [InlineData("$00351|$0036Delete|$01151|$00301|$0032T|$00401|$00412", "abcd")] // from the end
        [InlineData("$00351|$0036Delete|$01151|$00301|$0032T|$00402|$00413", "abcf")]
        [InlineData("$00391|$00301|$0032T|$00402|$00414", "bcd")]                     // text copy
        [InlineData("$00391|$00301|$0032T|$00404|$00419", "def")]
        [InlineData("$00391|$01151|$00301|$0032T|$00402|$00413", "de")]
        [InlineData("$02681|$0168^a.C|$0043ABC", "1")]                  // regex, case ignored
        [InlineData("$02681|$0168^b|$00421|$0044T", "0")]
        [InlineData("$01671|$0168[A] * 2 + 1", "15")]                   // expression
        [InlineData("$01891|$0031Site", "North")]                       // startup.json parameter
        [InlineData("$01891|$0031Nope", "")]
        public void ModeSendsItsResultToTheTarget(string props, string expected)
        {
            // startup.json is written before the run so the parameter mode can read Site; the
            // finally block deletes it even when an assertion fails, so no other test sees it.
            File.WriteAllText(Client.Folder + "startup.json", "{\"Site\": \"North\"}");
            try
            {
                using (Client c = Client.Run(App("Op|Mathematical|" + props + "|$0029V")))
                {
                    Assert.Empty(c.Messages);
                    Assert.Equal(expected, c.Value("V"));
                    Assert.Equal("End", DorsatecUtils.lastStop);
                }
            }
            finally
            {
                File.Delete(Client.Folder + "startup.json");
            }
        }

        /// <summary>
        /// ^ is no known operator. Without flags the error is reported and the flow stops at Op;
        /// the second flag set jumps to Err, which writes failed to W before Stop; the third
        /// reports nothing, but LastError is still set.
        /// </summary>
        [Theory]
        [InlineData("", "Error: Error in action Op\nUnknown operator >^< for math operation.", "Op", "")]
        [InlineData("|$02530|$0241Err", "Error: Error in action Op\nUnknown operator >^< for math operation.", "Stop", "failed")]
        [InlineData("|$02171", null, "Op", "")]
        public void ErrorIsReportedThenStopsOrJumps(string flags, string message, string stop, string w)
        {
            using (Client c = Client.Run(App("Op|Mathematical|$00331|$0034^|$00311" + flags + "|$0029V")))
            {
                Assert.Equal(message == null ? new string[0] : new[] { message }, c.Messages);
                Assert.Equal("Unknown operator >^< for math operation.", c.Value("LastError"));
                Assert.Equal(stop, DorsatecUtils.lastStop);
                Assert.Equal(w, c.Value("W"));
            }
        }

        [Fact]
        public void ListModesChangeTheNamedActions()
        {
            // Replace gives V the starting value x, so Clear emptying V is visible; Cp copies v
            // into itself before Clear empties it too.
            string app = App("Cp|Mathematical|$00371|$0031v|$0029Cp\n" +
                "Hide|Mathematical|$0144Hide|$0143Lbl;Lbl2\nShow|Mathematical|$0144Show|$0143Lbl2\n" +
                "Dis|Mathematical|$0144Disable|$0143Btn;Btn2\nEn|Mathematical|$0144Enable|$0143Btn2\n" +
                "Col|Mathematical|$0144Color|$0143N|$01721|$0005255\n" +             // the list names a value holding the action's name
                "Txt|Mathematical|$0144TextColor|$0143Btn|$01691|$0170C\n" +        // an HTML colour from an action value
                "Clr|Mathematical|$0144Clear|$0143V;Cp\nRef|Mathematical|$0144Refresh|$0143Lbl\n" +
                "Lbl|Label|$000450|$000320|$00068\nLbl2|Label|$000450|$000320|$00068\nBtn|Button|$000450|$000320|$00068\nBtn2|Button|$000450|$000320|$00068")
                .Replace("V=\n", "V=x\n");
            using (Client c = Client.Run(app))
            {
                Assert.Empty(c.Messages);
                Assert.Equal("End", DorsatecUtils.lastStop);
                Assert.False(c.Action<ActionText>("Lbl").Visible);
                Assert.True(c.Action<ActionText>("Lbl2").Visible);
                Assert.False(c.Action<ActionButton>("Btn").Enabled);
                Assert.True(c.Action<ActionButton>("Btn2").Enabled);
                // Col reaches Lbl through N, and the colour 255 shows as pure blue, (0,0,255).
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), c.Action<ActionText>("Lbl").BackColor.ToArgb());
                // C's HTML red becomes Btn's text colour.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), c.Action<ActionButton>("Btn").ForeColor.ToArgb());
                Assert.Equal("", c.Value("V"));
                Assert.Equal("", c.Value("Cp"));
            }
        }

        /// <summary>
        /// Items has Code and Qty columns. GoSearch starts Find and the lookups, SetValues and
        /// export chain ending at End1; GoTable starts the column sums and the row counts taken
        /// around deleting one row, all rows and the table itself, ending at End2.
        /// </summary>
        const string TableApp = "export begin\nItems|x|$002659|$0027Code;Code;Text;10;Qty;Qty;Integer;5\nexport end\n" +
            "variables begin\nV1=\nV2=\nVI=\nVC=\nVQ=\nVS=\nVMin=\nVMax=\nVAvg=\nVD=\nN1=\nN2=\nN3=\nN4=\nvariables end\nAction begin\n" +
            "GoSearch|Button|$00068|$0019Find\nGoTable|Button|$00068|$0019Sum\nWait|Holde\n" +
            "Find|Search|$0071Items|$01101|$01141|$0116Qty > 0|$00271;Code;x;Code;1;Qty;x;Qty|$0077Look|$0078Look\n" +
            "Look|Mathematical|$01851|$0184Find|$0031B|$0043none|$0029V1\n" +
            "Miss|Mathematical|$01851|$0184Find|$0031Z|$0043none|$0029V2\n" +
            "Set|Mathematical|$0144SetValues|$0184Find|$0143i=VI;c=VC;q=VQ\n" +
            "Exp|Mathematical|$026926|$0184Find|$02401|$02581|$0236found.csv\nEnd1|Holde\n" +
            "Sum|Mathematical|$00991|$0100Sum|$0093Items|$0104Qty|$0105VS\n" +
            "Min|Mathematical|$00991|$0100Min|$0093Items|$0104Qty|$0105VMin\n" +
            "Max|Mathematical|$00991|$0100Max|$0093Items|$0104Qty|$0105VMax\n" +
            "Avg|Mathematical|$00991|$0100Average|$0093Items|$0104Qty|$0105VAvg\n" +
            "Dist|Mathematical|$00991|$0100Count distinct|$0093Items|$0104Code|$0105VD\n" +
            "Cnt1|Mathematical|$00971|$0098Num of Rows|$0093Items|$0105N1\n" +
            "Del|Mathematical|$00971|$0098Delete Single Row|$0093Items|$01011\n" +
            "Cnt2|Mathematical|$00971|$0098Num of Rows|$0093Items|$0105N2\n" +
            "TExp|Mathematical|$00951|$0096Export|$0093Items|$02401|$02581|$0236items.csv\n" +
            "DelAll|Mathematical|$00971|$0098Delete All Rows|$0093Items\n" +
            "Cnt3|Mathematical|$00971|$0098Num of Rows|$0093Items|$0105N3\n" +
            "Drop|Mathematical|$00951|$0096Delete|$0093Items\n" +
            "Cnt4|Mathematical|$00971|$0098Num of Rows|$0093Items|$0105N4\nEnd2|Holde\nAction end";

        static Client RunWithItems()
        {
            Client c = Client.Run(TableApp);
            // Quantities 2, 4 and 20000006; A appears twice, so a distinct count differs from the
            // row count.
            foreach (string row in new[] { "'A', 2", "'B', 4", "'A', 20000006" })
            {
                new SQLiteCommand("INSERT INTO Items (Code, Qty) VALUES (" + row + ")", c.Form.DBConnection).ExecuteNonQuery();
            }
            return c;
        }

        [Fact]
        public void SearchResultLookupSetValuesAndExport()
        {
            using (Client c = RunWithItems())
            {
                c.Action<ActionButton>("GoSearch").button_Click(null, null);
                Assert.Empty(c.Messages);
                Assert.Equal("End1", DorsatecUtils.lastStop);
                // Look finds B in Find's result and yields its Qty 4; Miss finds no Z and falls
                // back to "none".
                Assert.Equal("4", c.Value("V1"));
                Assert.Equal("none", c.Value("V2"));
                // SetValues fills VI, VC and VQ with 2, B and 4, the row that holds B.
                Assert.Equal("2|B|4", c.Value("VI") + "|" + c.Value("VC") + "|" + c.Value("VQ"));
                // All three rows have Qty > 0, so the export holds the header and every row in
                // insert order.
                Assert.Equal(new[] { "Code;Qty", "A;2", "B;4", "A;20000006" }, File.ReadAllLines(Client.Folder + "Export/found.csv"));
            }
        }

        [Fact]
        public void LocalTableColumnRowAndTableModes()
        {
            using (Client c = RunWithItems())
            {
                c.Action<ActionButton>("GoTable").button_Click(null, null);
                Assert.Empty(c.Messages);
                Assert.Equal("End2", DorsatecUtils.lastStop);
                // Sum 2 + 4 + 20000006 = 20000012, minimum 2, maximum 20000006, average 20000012 /
                // 3 = 6666670.66666667, and two distinct codes, A and B.
                Assert.Equal("20000012 2 20000006 6666670.66666667 2", string.Join(" ", c.Value("VS"), c.Value("VMin"), c.Value("VMax"), c.Value("VAvg"), c.Value("VD")));
                // Three rows, two after the single-row delete, none after deleting all rows, and
                // none once the table is dropped.
                Assert.Equal("3 2 0 0", string.Join(" ", c.Value("N1"), c.Value("N2"), c.Value("N3"), c.Value("N4")));
                // The export runs after the single-row delete, so the first row, A;2, is missing.
                Assert.Equal(new[] { "Code;Qty", "B;4", "A;20000006" }, File.ReadAllLines(Client.Folder + "Export/items.csv"));
                Assert.False(c.Form.tableExists("Items"));
            }
        }

        [Fact]
        public void ScanWaitsForABarcodeThenGoesOn()
        {
            using (Client c = Client.Run(App("Scan|Mathematical|$02561|$0029Out\nOut|Label|$000450|$000320|$00068\nAfter|Mathematical|$00371|$0031done|$0029V")))
            {
                // Before any barcode arrives the flow is stopped at Scan.
                Assert.Equal("Scan", DorsatecUtils.lastStop);
                // A line appended to scan.txt delivers the barcode 4711.
                File.AppendAllText(Client.Folder + "scan.txt", "4711\n");
                // The UI is pumped until the flow reaches End or the 5000 limit passes, so a scan
                // that is never picked up fails here and does not hang the run.
                Assert.True(c.PumpUntil(() => DorsatecUtils.lastStop == "End", 5000));
                Assert.Equal("4711", c.Action<ActionText>("Out").Text);
                Assert.Equal("done", c.Value("V"));
                // The scanned code is also kept in LastScan.
                Assert.Equal("4711", c.Value("LastScan"));
            }
        }
    }
}
