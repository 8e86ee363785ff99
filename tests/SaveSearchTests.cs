/*
 * Tests the Files and Search actions on local SQLite tables and on a server table saved offline.
 * App declares an import table Imp, export tables Items and Log, a server table Stock kept locally
 * as T7, and variables C1 to Q3 for three sample rows, and ends the actions with Done. Rows reads
 * a table back as ItemNom:Code:Qty strings ordered by ItemNom, so each assertion shows both the
 * saved values and the row numbers they received.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Jobs 11 and 12 on local tables: Files (save) and Search.</summary>
    public class SaveSearchTests
    {
        static string App(string actions, string vars = "")
        {
            return @"app begin
NewApi=1
app end
import begin
Imp|x|$002659|$0027Code;Code;Text;20
import end
export begin
Items|x|$002659|$0027Code;Code;Text;20;Qty;Qty;Integer;0
Log|x|$002659|$0027Code;Code;Text;20;Qty;Qty;Integer;0
export end
Toserver begin
Stock|x|$0126T7|$01521|$0027Code;Code;1;x;Qty;Qty;2;x
Toserver end
variables begin
C1=A1
Q1=5
C2=B2
Q2=7
C3=A3
Q3=10
Out=
" + vars + @"variables end
Action begin
" + actions + @"
Done|Holde
Action end";
        }

        // Add1..Add3 add the rows 1:A1:5, 2:B2:7, 3:A3:10 to Items.
        const string Add1 = "Add1|Files|$0023Items|$00851|$00271;Code;C1;Code;1;Qty;Q1;Qty\n";
        /// <summary>
        /// Adds writes all three rows, 1:A1:5, 2:B2:7 and 3:A3:10.
        /// </summary>
        const string Add2 = "Add2|Files|$0023Items|$00851|$00271;Code;C2;Code;1;Qty;Q2;Qty\n";
        const string Adds = Add1 + Add2 + "Add3|Files|$0023Items|$00851|$00271;Code;C3;Code;1;Qty;Q3;Qty\n";
        /// <summary>
        /// Open is a button leading to Go, and the flow first stops at Idle; tests replace Go or
        /// the button's target to choose what a tap runs.
        /// </summary>
        const string Open = "Open|Button|$00040100|$00030020|$00068|$0019Go\nIdle|Holde\nGo|Holde\n";

        static string Rows(Client c, string table)
        {
            // group_concat joins the ordered rows with spaces; an empty table gives NULL, which
            // Convert.ToString returns as "".
            return Convert.ToString(new SQLiteCommand("SELECT group_concat(r, ' ') FROM (SELECT ItemNom || ':' || Code || ':' || Qty AS r FROM " + table + " ORDER BY ItemNom)", c.Form.DBConnection).ExecuteScalar());
        }

        [Fact]
        public void CapturedRowsStayWhenTheClientStartsAgain()
        {
            using (Client c = Client.Run(App(Add1)))
            {
                Assert.Equal("1:A1:5", Rows(c, "Items"));
            }
            // After the restart row 1 is still there, and Add1 runs again, adding a second A1:5
            // row as 2.
            using (Client c = Client.Show())
            {
                Assert.Empty(c.Messages);
                Assert.Equal("1:A1:5 2:A1:5", Rows(c, "Items"));
            }
        }

        [Fact]
        public void FilesAddsUpdatesAndUpdatesOrAddsRowsOfALocalTable()
        {
            // Upd sets row Id (1) to Q3, 10; Both updates row 9 or adds it, and since there is no
            // row 9 it is added as 9:A3:5.
            string actions = Add1 + Add2 + "Upd|Files|$0023Items|$00861|$0087Id|$00271;Qty;Q3;Qty\n"
                + "Both|Files|$0023Items|$00861|$01511|$0087Id9|$00271;Code;C3;Code;1;Qty;Q1;Qty";
            using (Client c = Client.Run(App(actions, "Id=1\nId9=9\n")))
            {
                Assert.Equal("1:A1:10 2:B2:7 9:A3:5", Rows(c, "Items"));
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        /// <summary>
        /// The script deletes rows whose Code equals C1 (A1), leaving rows 2 and 3; the other case
        /// empties Items first, so the new row B2:5 restarts at 1.
        /// </summary>
        [Theory]
        [InlineData("Scr|Files|$0023Items|$00851|$02191|$0220DELETE FROM Items WHERE [@Code] = '[C1]'", "2:B2:7 3:A3:10")]
        [InlineData("New|Files|$0023Items|$00851|$01101|$00271;Code;C2;Code;1;Qty;Q1;Qty", "1:B2:5")]
        public void FilesRunsAScriptOrEmptiesTheTableBeforeSaving(string save, string rows)
        {
            using (Client c = Client.Run(App(Adds + save)))
            {
                Assert.Equal(rows, Rows(c, "Items"));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void FilesSavesEveryRowOfASearchResult()
        {
            // Find keeps rows with Qty > 5, A3:10 and B2:7; Copy saves each one to Log, and Bump
            // sets its Qty in Items to Q1, 5, through Find.Row Number.
            string actions = Adds
                + "Find|Search|$0071Items|$01101|$0109Greater than|$0076Qty|$00735|$0077Copy|$0078Done|$00271;Code;;Code;1;Qty;;Qty\n"
                + "Copy|Files|$0023Log|$00851|$00271;Code;Find.Code;Code;1;Qty;Find.Qty;Qty\n"
                + "Bump|Files|$0023Items|$00861|$0087Find.Row Number|$00271;Qty;Q1;Qty";
            using (Client c = Client.Run(App(actions)))
            {
                Assert.Equal("1:A3:10 2:B2:7", Rows(c, "Log"));
                Assert.Equal("1:A1:5 2:B2:5 3:A3:5", Rows(c, "Items"));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void OfflineServerTableIsSavedAndSearchedInItsLocalCopy()
        {
            string actions = Open.Replace("Go|Holde\n", "")
                + "Go|Files|$0023Stock|$00851|$00271;Code;C1;Code;1;Qty;Q1;Qty\n"
                + "Get|Search|$0071Stock|$0076Code|$0073A1|$0077Done|$0078Idle|$00271;Code;;Code;1;Qty;;Qty";
            using (Client c = Client.Run(App(actions)))
            {
                // the local copy as the database synchronisation delivers it
                new SQLiteCommand("CREATE TABLE T7 (ItemNom integer primary key, last_changed TEXT, Code TEXT, Qty INTEGER)", c.Form.DBConnection).ExecuteNonQuery();
                c.Action<ActionButton>("Open").button_Click(null, null);
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Equal("5", c.Value("Get.Qty"));
                Assert.Equal("1", c.Value("Go.Id"));
                Assert.Equal("1:A1:5", Rows(c, "`T7`"));
                // Only the saved row gets a last_changed value.
                Assert.Equal(1L, new SQLiteCommand("SELECT count(*) FROM T7 WHERE last_changed <> ''", c.Form.DBConnection).ExecuteScalar());
                Assert.Empty(c.Messages);
            }
        }

        /// <summary>
        /// A1 matches with Qty 5 and Z matches nothing; the SQL case matches B2 and A3, and with
        /// the codes descending B2 (Qty 7) comes first. NumOfRows is 1 whenever a row is found,
        /// here too, and 0 otherwise.
        /// </summary>
        [Theory]
        [InlineData("$00741|$0075Key|$0076Code", "A1", "Found", "5")]
        [InlineData("$00741|$0075Key|$0076Code", "Z", "Missing", "")]
        [InlineData("$01131|$0115[@Qty] > [Key] ORDER BY [@Code] DESC", "5", "Found", "7")]
        public void SearchJumpsToFoundOrNotFound(string how, string key, string stop, string qty)
        {
            string actions = Adds + "Find|Search|$0071Items|" + how + "|$0077Found|$0078Missing|$00271;Code;;Code;1;Qty;;Qty\n"
                + "Missing|Holde\nFound|Holde";
            using (Client c = Client.Run(App(actions, "Key=" + key + "\n")))
            {
                Assert.Equal(stop, DorsatecUtils.lastStop);
                Assert.Equal(qty, c.Value("Find.Qty"));
                Assert.Equal(qty == "" ? "0" : "1", c.Value("Find.NumOfRows"));
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("Equal|$0076Code|$0073B2", "B2")]
        [InlineData("Equal|$0076Code|$0073Z", "")]
        [InlineData("Not Equal|$0076Code|$0073B2", "A1A3")]
        [InlineData("Containing|$0076Code|$0073A", "A1A3")]
        [InlineData("Less than|$0076Qty|$00737", "A1")]
        [InlineData("Greater than|$0076Qty|$00735", "A3B2")]
        [InlineData("Between|$0076Qty|$00735|$010610", "B2")]
        [InlineData("Between|$0076Qty|$00741|$0075Q1|$01071|$0108Q3", "B2")]
        [InlineData("Unique|$0076Code", "A1A3B2")]
        [InlineData("x|$01141|$0116[@Qty] >= [Q2]", "B2A3")]
        [InlineData("x|$01141|$0116SELECT * FROM Items WHERE [@Code] LIKE 'A%' ORDER BY [@Qty] DESC", "A3A1")]
        public void MultiSearchFindsRowsThatGotodLoopsOver(string how, string codes)
        {
            // Acc appends Find.Code to Out for each found row, and Loop goes back to Find, so Out
            // ends as the found codes in result order before Done.
            string actions = Adds + "Find|Search|$0071Items|$01101|$0109" + how + "|$0077Acc|$0078Done|$00271;Code;;Code;1;Qty;;Qty\n"
                + "Acc|Mathematical|$00351|$0036Add|$00301|$0032Out|$00421|$0044Find.Code|$0029Out\n"
                + "Loop|Gotod|Find|$02141";
            using (Client c = Client.Run(App(actions)))
            {
                Assert.Equal(codes, c.Value("Out"));
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void UniqueSearchResultHasEachColumnOnce()
        {
            // With C3 replaced by C1, Add3 writes A1 again, so Code holds A1, B2 and A1, and the
            // Unique export lists A1 and B2 once each.
            string actions = Adds.Replace("C3", "C1") + "Find|Search|$0071Items|$01101|$0109Unique|$0076Code|$0077Out|$0078Done|$00271;Code;;Code\n"
                + "Out|Mathematical|$026926|$0184Find|$02401|$02581|$0236unique.csv";
            using (Client c = Client.Run(App(actions)))
            {
                Assert.Equal(new[] { "Code", "A1", "B2" }, File.ReadAllLines(c.Form.getFolder("Export") + "unique.csv"));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void SplitsAValueIntoFieldsAndListsCapturedFiles()
        {
            // fields: -, name, separator, separator as a character code, drop the separator
            string parts = string.Join("\u0001", "", "F1", "-", "0", "0", "", "F2", "59", "1", "1", "", "F3", "#", "0", "1");
            // On Raw AB-12;X: F1 ends at '-', which is kept and starts F2, so F1 is AB; F2 ends at
            // character code 59, the ';', which is dropped, giving -12; F3 takes the rest, X.
            string actions = Open + "Split|Search|$01102|$0112Raw|$0111" + parts + "\n"
                + "List|Search|$01103|$00271;Name;;Name\nShow|FileView|$00040240|$00030100|$010320|$02101|$00580005|$0067List|$0105"
                + string.Join("\v", "100", "Name", "0", "", "", "0", "0", "0", "20", "0", "8", "0", "Left", "0", "", "", "1")
                + "|$0088Name|$0069Name|$01740";
            // The button is pointed at Split, so the tap runs the split, the file listing and the
            // table view.
            using (Client c = Client.Run(App(actions.Replace("$0019Go", "$0019Split"), "Raw=AB-12;X\n")))
            {
                // Both files are created before the tap, so List finds exactly two.
                Directory.CreateDirectory(Client.Folder + "Capture");
                File.WriteAllText(Client.Folder + "Capture/sign1.png", "");
                File.WriteAllText(Client.Folder + "Capture/sign2.png", "");
                c.Action<ActionButton>("Open").button_Click(null, null);
                Assert.Equal(new[] { "AB", "-12", "X" }, new[] { c.Value("Split.F1"), c.Value("Split.F2"), c.Value("Split.F3") });
                Assert.Equal("2", c.Value("List.NumOfRows"));
                Assert.Equal(new[] { "sign2.png", "sign1.png" }, TableTests.Shown(c.Action<ActionTable>("Show")));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void FailedSaveOrSearchReportsAndJumpsOrCreatesTheMissingTable()
        {
            // Bad saves to Stock before T7 exists, so it fails, is reported and goes to Find; Find
            // fails on the missing Imp without a message and goes to Make; Make creates Imp, finds
            // nothing and stops at Missing.
            string actions = "Bad|Files|$0023Stock|$00851|$00271;Code;C1;Code|$02530|$0078Find\n"
                + "Find|Search|$0071Imp|$0076Code|$0073x|$0077Done|$0078Done|$02530|$02171|$0245Make\n"
                + "Make|Search|$0071Imp|$0076Code|$0073x|$00891|$0077Done|$0078Missing|$00271;Code;;Code\nMissing|Holde";
            using (Client c = Client.Run(App(actions)))
            {
                Assert.Equal("Missing", DorsatecUtils.lastStop);
                Assert.Contains("no such table: Imp", DorsatecUtils.lastError);
                Assert.True(c.Form.tableExists("Imp"));
                Assert.Equal(1, c.Messages.Count);
                Assert.StartsWith("Error: Error in action Bad\n", c.Messages[0]);
                Assert.Contains("no such table", c.Messages[0]);
            }
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void UnknownSearchFieldOfAServerTableIsReportedOnce(string newApi)
        {
            // Srv is a server table on T8 with only Code, so the search field Nope is unknown and
            // is reported once, with NewApi set to 1 and to 0 alike.
            string app = App("Find|Search|$0071Srv|$0076Nope|$0073x|$0077Done|$0078Done|$00271;Code;;Code")
                .Replace("NewApi=1", "NewApi=" + newApi).Replace("Toserver begin\n", "Toserver begin\nSrv|x|$0126T8|$0027Code;Code;1;x\n");
            using (Client c = Client.Run(app))
            {
                Assert.Equal(new[] { "Error: Error in action Find\nCannot find search field Nope" }, c.Messages);
                Assert.Equal("Cannot find search field Nope", DorsatecUtils.lastError);
            }
        }
    }
}
