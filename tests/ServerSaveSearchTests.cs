/*
 * Runs the client against a local Server and checks what saving, searching, column operations and
 * file views on server tables leave in the server's tables. Each test writes an app into the
 * server's apps/Demo folder and lets the client download and run it through Start. Stored then
 * reads the server's SQLite file directly. Most tests run twice, with NewApi=1 and NewApi=0, and
 * expect the same rows from both.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Jobs 10, 11, 12 and 17 on server tables: the data service, new API and old API.</summary>
    public class ServerSaveSearchTests
    {
        // Stock: the server table T7 with the fields F1 (Code) and F2 (Qty).
        static string App(string api, string actions)
        {
            // Stock and Log map the same two fields onto T7 and T8, while Bad names no table,
            // which the FileView error row relies on. Every flow ends at Done, so a lastStop of
            // Done means the actions ran through.
            return "app begin\nNewApi=" + api + "\nCdsApiServer=%SERVER%\napp end\n"
                + "Toserver begin\nStock|x|$0126T7|$0027Code;Code;F1;x;Qty;Qty;F2;x\nLog|x|$0126T8|$0027Code;Code;F1;x;Qty;Qty;F2;x\n"
                + "Bad|x|$0126|$0027Code;Code;F1;x\nToserver end\n"
                + "variables begin\nC1=A1\nQ1=5\nC2=B2\nQ2=7\nC3=A1\nQ3=12\nId=1\nOut=\nOut2=\nOut3=\nOut4=\nOut5=\nOut6=\nvariables end\n"
                + "Action begin\n" + actions + "\nDone|Holde\nAction end";
        }

        /// <summary>
        /// The Add lines insert one row each from a pair of variables: A1/5, B2/7 and, in Add3,
        /// A1/12. Two rows therefore share the code A1, and the quantities in id order are 5, 7 and
        /// 12.
        /// </summary>
        const string Add1 = "Add1|Files|$0023Stock|$00851|$00271;Code;C1;Code;1;Qty;Q1;Qty\n";
        const string Add2 = "Add2|Files|$0023Stock|$00851|$00271;Code;C2;Code;1;Qty;Q2;Qty\n";
        const string Adds = Add1 + Add2 + "Add3|Files|$0023Stock|$00851|$00271;Code;C3;Code;1;Qty;Q3;Qty\n";

        /// <summary>The client as its users start it: it downloads the app from the server.</summary>
        static Client Start(Server s, string app)
        {
            // The app is on the server before Prepare, so the client's first start downloads it.
            Directory.CreateDirectory(s.File("apps/Demo"));
            File.WriteAllText(s.File("apps/Demo/app.rap"), app);
            Client.Prepare(s.Url);
            return Client.Show();
        }

        /// <summary>The rows the server keeps in a table, as id:F1:F2.</summary>
        static string Stored(Server s, string table = "T7")
        {
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + s.File("cds.sqlite")))
            {
                db.Open();
                // Joins the rows as id:F1:F2 with spaces, in id order. An empty table gives NULL,
                // which Convert.ToString turns into an empty string.
                return Convert.ToString(new SQLiteCommand("SELECT group_concat(r, ' ') FROM (SELECT id || ':' || F1 || ':' || F2 AS r FROM " + table + " ORDER BY id)", db).ExecuteScalar());
            }
        }

        [Theory]
        [InlineData("1", "2")]
        [InlineData("0", null)]
        public void FilesSavesIntoTheServerTableAndKeepsTheNewId(string api, string id)
        {
            using (Server s = new Server())
            using (Client c = Start(s, App(api, Add1 + Add2 + "Upd|Files|$0023Stock|$00861|$0087Id|$00271;Qty;Q3;Qty")))
            {
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
                // Add1 and Add2 make rows 1 and 2, then Upd writes Q3=12 into row Id=1, giving
                // 1:A1:12 2:B2:7.
                Assert.Equal("1:A1:12 2:B2:7", Stored(s));
                // Only the new API row checks the id kept after Add2; the old API row passes null
                // and skips this check.
                if (id != null) Assert.Equal(id, c.Value("Add2.Id"));
            }
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void SearchFindsWhatWasSaved(string api)
        {
            string actions = Adds + "Find|Search|$0071Stock|$0076Code|$0073B2|$0077Done|$0078Missing|$00271;Code;;Code;1;Qty;;Qty\nMissing|Holde";
            using (Server s = new Server())
            using (Client c = Start(s, App(api, actions)))
            {
                Assert.Equal("Done", DorsatecUtils.lastStop);
                // B2 was added second, so its row number is 2 and its quantity 7.
                Assert.Equal(new[] { "B2", "7", "2" }, new[] { c.Value("Find.Code"), c.Value("Find.Qty"), c.Value("Find.Row Number") });
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void FilesUpdatesOrAddsAndRunsAScriptThroughTheNewApi()
        {
            // Both targets the row named by Id9, which is 9 after the Replace below. No row 9
            // exists after Add1, so B2 is added with id 9. Scr then runs an UPDATE in which [@Qty]
            // and [@Code] name fields and [Q3] and [C1] are variables, which sets row 1's Qty to
            // 12.
            string actions = Add1 + "Both|Files|$0023Stock|$00861|$01511|$0087Id9|$00271;Code;C2;Code;1;Qty;Q2;Qty\n"
                + "Scr|Files|$0023Stock|$00851|$02191|$0220UPDATE T7 SET [@Qty] = '[Q3]' WHERE [@Code] = '[C1]'|$00270;Code;;Code;0;Qty;;Qty";
            using (Server s = new Server())
            using (Client c = Start(s, App("1", actions).Replace("Id=1", "Id9=9")))
            {
                Assert.Empty(c.Messages);
                Assert.Equal("1:A1:12 9:B2:7", Stored(s));
            }
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void FilesSavesEveryRowOfAServerSearchResult(string api)
        {
            // Greater than 6 matches B2/7 and A1/12. Copy runs once per match, so Log holds them
            // as rows 1 and 2 in the order T7 has them.
            string actions = Adds + "Find|Search|$0071Stock|$01101|$0109Greater than|$0076Qty|$00736|$0077Copy|$0078Done|$00271;Code;;Code;1;Qty;;Qty\n"
                + "Copy|Files|$0023Log|$00851|$00271;Code;Find.Code;Code;1;Qty;Find.Qty;Qty";
            using (Server s = new Server())
            using (Client c = Start(s, App(api, actions)))
            {
                Assert.Empty(c.Messages);
                Assert.Equal("1:B2:7 2:A1:12", Stored(s, "T8"));
            }
        }

        [Fact]
        public void FilesUpdatesEveryRowThatAServerMultiSearchFound()
        {
            // Equal A1 finds rows 1 and 3, and Upd writes Q2=7 into each by its Row Number. Row 2
            // is left alone and already held 7.
            string actions = Adds + "Find|Search|$0071Stock|$01101|$0109Equal|$0076Code|$0073A1|$0077Upd|$0078Done|$00271;Code;;Code;1;Qty;;Qty\n"
                + "Upd|Files|$0023Stock|$00861|$0087Find.Row Number|$00271;Qty;Q2;Qty";
            using (Server s = new Server())
            using (Client c = Start(s, App("1", actions)))
            {
                Assert.Empty(c.Messages);
                Assert.Equal("1:A1:7 2:B2:7 3:A1:7", Stored(s));
            }
        }

        /// <summary>
        /// Each row gives a search and the codes Acc collects in the order found. Between 6 and 13
        /// matches 7 and 12, giving B2A1. The &lt;&gt; C2 filter skips B2. Equal Z finds nothing,
        /// so Out stays empty. A1 with Qty &lt; 10 keeps only the 5. The SELECT over Qty &gt; 4
        /// ordered descending gives 12, 7, 5, which is A1B2A1.
        /// </summary>
        [Theory]
        [InlineData("1", "Between|$0076Qty|$00736|$010613", "B2A1")]
        [InlineData("0", "Between|$0076Qty|$00736;13", "B2A1")]
        [InlineData("1", "x|$01141|$0076Code|$0116[@Code] <> '[C2]'", "A1A1")]
        [InlineData("0", "x|$01141|$0076Code|$0116[@Code] <> '[C2]'", "A1A1")]
        [InlineData("0", "Equal|$0076Code|$0073Z", "")]
        [InlineData("1", "x|$01141|$0076Code|$0116[@Code] = '[C1]' AND [@Qty] < 10", "A1")]              // numbers compare as numbers
        [InlineData("1", "x|$01141|$0076Code|$0116SELECT * FROM T7 WHERE [@Qty] > 4 ORDER BY [@Qty] DESC", "A1B2A1")]
        public void MultiSearchOnTheServerFindsRowsThatGotodLoopsOver(string api, string how, string codes)
        {
            // Acc appends Find.Code to Out and Loop jumps back to Find for the next match. After
            // the last match the flow reaches Done.
            string actions = Adds + "Find|Search|$0071Stock|$01101|$0109" + how + "|$0077Acc|$0078Done|$00271;Code;;Code;1;Qty;;Qty\n"
                + "Acc|Mathematical|$00351|$0036Add|$00301|$0032Out|$00421|$0044Find.Code|$0029Out\nLoop|Gotod|Find|$02141";
            using (Server s = new Server())
            using (Client c = Start(s, App(api, actions)))
            {
                Assert.Equal(codes, c.Value("Out"));
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void FileViewOverAServerTableSortsNumbersDescendingWhenAskedAndByHeader()
        {
            string col = "\v0\v\v\v0\v0\v0\v20\v16777215\v8\v0\vLeft\v0\v\v\v1";
            string grid = "Grid|FileView|$00040240|$00030200|$010320|$01021|$00580005|$0067Stock|$0153Qty|$01541|$0105100\vCode" + col
                + "\v100\vQty" + col + "|$0088Code;Qty|$0069Code;Qty|$01740\u00010";
            using (Server s = new Server())
            using (Client c = Start(s, App("1", Adds + grid)))
            {
                ActionTable table = c.Action<ActionTable>("Grid");
                // Rows were stored as 5, 7, 12, and the view shows 12, 7, 5, which is descending
                // as numbers. Compared as text, descending would give 7, 5, 12.
                Assert.Equal(new[] { "A1,12", "B2,7", "A1,5" }, TableTests.Shown(table));
                Ui.Tap(((Panel)TableTests.Field(table, "header")).Controls.OfType<Label>().Single(h => h.Text == "Qty"));
                // Tapping the Qty header turns the order ascending.
                Assert.Equal(new[] { "A1,5", "B2,7", "A1,12" }, TableTests.Shown(table));
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void ColumnOperationsRunOnTheServer(string api)
        {
            string actions = Adds + "Sum|Mathematical|$02697|$0100Sum|$0093Stock|$0104Qty|$0105Out\n"
                + "Min|Mathematical|$02697|$0100Min|$0093Stock|$0104Qty|$0105Out2\nMax|Mathematical|$02697|$0100Max|$0093Stock|$0104Qty|$0105Out3\n"
                + "Avg|Mathematical|$02697|$0100Average|$0093Stock|$0104Qty|$0105Out4\nDist|Mathematical|$02697|$0100Count distinct|$0093Stock|$0104Code|$0105Out5\n"
                + "Rows|Mathematical|$02696|$0098Num of Rows|$0093Stock|$0105Out6";
            using (Server s = new Server())
            using (Client c = Start(s, App(api, actions)))
            {
                Assert.Empty(c.Messages);
                // With Qty values 5, 7 and 12 and codes A1, B2 and A1: the sum is 24, the minimum
                // 5, the maximum 12, the average 24/3 = 8, the distinct codes 2 and the row count
                // 3.
                Assert.Equal("24 5 12 8 2 3", string.Join(" ", c.Value("Out"), c.Value("Out2"), c.Value("Out3"), c.Value("Out4"), c.Value("Out5"), c.Value("Out6")));
            }
        }

        /// <summary>
        /// Each row expects exactly one message, with the server's text after the action name. The
        /// cases are an update of a row never added, a filter on an unknown column, a sum over
        /// Code, and a FileView over Bad.
        /// </summary>
        [Theory]
        [InlineData("1", "Upd|Files|$0023Stock|$00861|$0087Id|$00271;Qty;Q3;Qty", "Error: Error in action Upd\nRow 1 not found in table T7")]
        [InlineData("0", "Upd|Files|$0023Stock|$00861|$0087Id|$00271;Qty;Q3;Qty", "Error: Error in action Upd\nRow 1 not found in table T7")]
        [InlineData("1", Add1 + "Find|Search|$0071Stock|$01131|$0115Bogus = 1|$0077Done|$00271;Code;;Code", "Error: Error in action Find\nno such column: Bogus")]
        [InlineData("0", Add1 + "Sum|Mathematical|$02697|$0100Sum|$0093Stock|$0104Code|$0105Out", "Error: Error in action Sum\nColumn F1 holds values that are not numbers")]
        [InlineData("1", "Grid|FileView|$0067Bad|$0105100\vCode\v0\v\v\v0\v0\v0\v20\v0\v8\v0\vLeft\v0\v\v\v1|$0088Code|$0069Code", "Error: Error in action Grid\nBad table id ''")]
        public void ServerErrorIsShownToTheUser(string api, string actions, string message)
        {
            using (Server s = new Server())
            using (Client c = Start(s, App(api, actions)))
            {
                Assert.Equal(new[] { message }, c.Messages);
            }
        }

        [Theory]
        [InlineData("[@Nope]")]
        [InlineData("[?Which]")]
        public void ScriptNamingAnUnknownFieldIsReported(string field)
        {
            // With [?Which], the field name comes from the variable Which, which the Replace sets
            // to Nope, so both rows must report the column Nope.
            string actions = "Scr|Files|$0023Stock|$00851|$02191|$0220DELETE FROM T7 WHERE " + field + " = 1|$00271;Code;C1;Code";
            using (Server s = new Server())
            using (Client c = Start(s, App("1", actions).Replace("Id=1", "Which=Nope")))
            {
                Assert.Equal("Error: Error in action Scr\nCan not find column Nope", c.Messages[0]);
            }
        }
    }
}
