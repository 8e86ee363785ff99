/*
 * xUnit tests that build an app definition as text, run it, seed an Items table and open a screen
 * holding a FileView grid. App assembles the definition from column strings made by Col, and Start
 * inserts the rows before clicking Open so the grid has them when its screen shows. Clicks and key
 * presses are raised through reflection on protected handlers. Grid state is read back from
 * private fields through Field, Rows, Shown, Ink and Highlighted, and database state through Sql
 * on the client's own SQLite connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Job 10: FileView over a local table and over a search result.</summary>
    public class TableTests
    {
        // One column of $0105: width, field, button, go to, return value, x, y, -, height, colour,
        // text size, bold, alignment, text colour, prefix, postfix, transparent (char 11 apart).
        static string Col(int width, string field, string button = "0", string goTo = "", string ret = "")
        {
            // All but the first five values are fixed, so Col(100, "Qty") becomes "100", "Qty",
            // "0", two empty values, then the shared defaults ending in "1".
            return string.Join("\v", new[] { width.ToString(), field, button, goTo, ret, "0", "0", "0", "20", "16777215", "8", "0", "Left", "0", "", "", "1" });
        }

        static string App(string grid, string cols, string more = "")
        {
            // The text passed as more goes on the same screen just before Grid, which is how the
            // search test places its Find action ahead of the grid. Wait and Picked are the stops
            // the tests check, and Picked is the go-to target of the clickable columns.
            return @"app begin
app end
export begin
Items|x|$002659|$0027Code;Code;Text;20;Qty;Qty;Integer;0;Pic;Pic;Text;20
export end
Action begin
Open|Button|$00040100|$00030020|$00068|$0019S1
Idle|Holde
S1|Newscreen
" + more + "Grid|FileView|$00040240|$00030200|$010320|$01011|$01021|$02101|$025565280|$0067" + grid + "|$0105" + cols + @"
Wait|Holde
Picked|Holde
Action end";
        }

        /// <summary>
        /// Code is a clickable column that goes to Picked and returns the cell value, while Qty is
        /// plain; the last segment holds the image settings that
        /// WithoutPagerLoadMoreAddsTheNextRows trims.
        /// </summary>
        static readonly string Cols = string.Join("\v", Col(100, "Code", "1", "Picked", "Cell Value"), Col(100, "Qty")) + "|$0088Code;Qty|$0069Code;Qty|$01740\u00010";

        static Client Start(string app, int rows)
        {
            Client c = Client.Run(app);
            // Both arrays have twelve entries, so rows may be at most 12.
            string[] codes = { "B", "A", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
            // The Qty values were chosen so that numeric and text order differ: numerically 9 < 10
            // < 100, but as text "10" < "100" < "9", so the sort asserts show which of the two the
            // grid uses.
            int[] qtys = { 10, 9, 100, 1, 2, 3, 4, 5, 6, 7, 8, 11 };
            for (int i = 0; i < rows; i++)
            {
                // Every row gets the same picture name, which
                // ImageCellShowsTheRowsPictureAndRunsItsAction writes to disk.
                Sql(c, "INSERT INTO Items (Code, Qty, Pic) VALUES ('" + codes[i] + "', " + qtys[i] + ", 'ok.png')");
            }
            // Opening the screen only after the inserts lets the grid load the seeded rows.
            c.Action<ActionButton>("Open").button_Click(null, null);
            return c;
        }

        static long Sql(Client c, string sql)
        {
            // A statement with no result set gives null from ExecuteScalar, which becomes 0 here,
            // so one helper serves both INSERTs and count queries.
            return Convert.ToInt64(new SQLiteCommand(sql, c.Form.DBConnection).ExecuteScalar() ?? 0L);
        }

        internal static object Field(object o, string name)
        {
            // If no such field exists, GetField returns null and the call throws a
            // NullReferenceException.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Tap(Control control)
        {
            // OnClick is protected, so it is invoked by reflection; this raises Click as a real
            // click would, without a shown window.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        static void Key(Client c, Keys key)
        {
            // Keys go to the form rather than to a control, which exercises the form's routing of
            // keys to its active table.
            typeof(MainForm).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c.Form, new object[] { new KeyEventArgs(key) });
        }

        internal static List<Panel> Rows(ActionTable t)
        {
            // Only visible panels count, so rows the grid keeps but hides are not seen as shown.
            return ((IList)Field(t, "rows")).Cast<Panel>().Where(r => r.Visible).ToList();
        }

        /// <summary>The rows the user sees, each as its cells' texts.</summary>
        internal static List<string> Shown(ActionTable t)
        {
            // Only label texts are joined, so a row with Code C and Qty 100 reads "C,100" and
            // picture cells add nothing.
            return Rows(t).Select(r => string.Join(",", r.Controls.OfType<Label>().Select(l => l.Text))).ToList();
        }

        /// <summary>Pixels a control paints in another colour than its back colour: its text as the user sees it.</summary>
        static int Ink(Control control)
        {
            using (Bitmap b = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                // A blank label would count 0; the tests require more than 10 inked pixels to
                // prove that text is really painted.
                int ink = 0;
                for (int x = 0; x < b.Width; x++)
                    for (int y = 0; y < b.Height; y++)
                        if (b.GetPixel(x, y).ToArgb() != control.BackColor.ToArgb()) ink++;
                return ink;
            }
        }

        static int Highlighted(ActionTable t)
        {
            // A pure green back colour marks the highlighted row; FindIndex gives -1 when no row
            // has it.
            return Rows(t).FindIndex(r => r.BackColor.ToArgb() == Color.FromArgb(0, 255, 0).ToArgb());
        }

        /// <summary>
        /// The grid shows rows newest first (C, A, B). Tapping Qty toggles between ascending and
        /// descending numeric order, clicks and arrow keys move the selection, and the trash cell
        /// deletes the row from the database.
        /// </summary>
        [Fact]
        public void LocalTableShowsSortsSelectsMovesWithKeysAndDeletesRows()
        {
            using (Client c = Start(App("Items", Cols + "|$00580005|$00621"), 3))
            {
                ActionTable grid = c.Action<ActionTable>("Grid");
                // Being the form's active table is what lets Key reach this grid.
                Assert.Same(grid, c.Form.activeTable);
                Assert.Equal(new[] { "C,100", "A,9", "B,10" }, Shown(grid));

                Panel header = (Panel)Field(grid, "header");
                Label qty = header.Controls.OfType<Label>().Single(h => h.Text == "Qty");
                Assert.True(Ink(qty) > 10);
                Tap(qty);
                // The ascending order is numeric: text order would have put C,100 before A,9.
                Assert.Equal(new[] { "A,9", "B,10", "C,100" }, Shown(grid));
                Assert.False(((Control)Field(c.Form, "lblWorking")).Visible);
                Tap(qty);
                Assert.Equal(new[] { "C,100", "B,10", "A,9" }, Shown(grid));

                // Row 1 is B; tapping its Code label runs that column's go-to and stores the
                // value.
                Tap(Rows(grid)[1].Controls.OfType<Label>().First());
                Assert.Equal("Picked", DorsatecUtils.lastStop);
                Assert.Equal("B", c.Value("Grid.Code"));
                Key(c, Keys.Down);
                Assert.Equal("A", c.Value("Grid.Code"));
                // Down moved the selection from row 1 to row 2, which is A.
                Assert.Equal(2, Highlighted(grid));
                Key(c, Keys.Up);
                Key(c, Keys.Up);
                // Two Up presses go from row 2 back to row 0, which is C.
                Assert.Equal("C", c.Value("Grid.Code"));

                PictureBox trash = Rows(grid)[0].Controls.OfType<PictureBox>().First();
                Assert.True(Look.Is(Color.LightGray, trash, trash.Width / 2, trash.Height / 2));
                Tap(trash);
                Assert.Equal(new[] { "B,10", "A,9" }, Shown(grid));
                // The list was descending (C, B, A) before the delete left B, A, so this tap
                // switches it to ascending.
                Tap(qty);
                Assert.Equal(new[] { "A,9", "B,10" }, Shown(grid));
                Assert.Equal(0, Sql(c, "SELECT count(*) FROM Items WHERE Code = 'C'"));
                Assert.Equal(2, Sql(c, "SELECT count(*) FROM Items"));
                Assert.Empty(c.Messages);
            }
        }

        /// <summary>
        /// With two rows per page, three rows make two pages. Footer control 3 moves forward and
        /// control 0 moves back, and the arrow keys cross page edges.
        /// </summary>
        [Fact]
        public void PagerPagesWithFooterAndKeysKeepsTheSelectedRowsValueAndDeletesOnItsPage()
        {
            using (Client c = Start(App("Items", Cols + "|$01791|$00580002|$00621"), 3))
            {
                ActionTable grid = c.Action<ActionTable>("Grid");
                Control[] footer = ((Panel)Field(grid, "footer")).Controls.Cast<Control>().ToArray();
                Assert.Equal(new[] { "C,100", "A,9" }, Shown(grid));
                Assert.Equal("1 / 2", footer[2].Text);
                Assert.All(footer, f => Assert.True(Ink(f) > 10));
                Tap(footer[3]);
                Assert.Equal(new[] { "B,10" }, Shown(grid));
                Assert.Equal("2 / 2", footer[2].Text);
                Tap(Rows(grid)[0].Controls.OfType<Label>().First());
                Assert.Equal("B", c.Value("Grid.Code"));
                Tap(footer[0]);

                Key(c, Keys.Down);
                Assert.Equal("A", c.Value("Grid.Code"));
                Key(c, Keys.Down);
                // Down on the last row of page 1 turns the page and highlights its row 0.
                Assert.Equal(new[] { "B,10" }, Shown(grid));
                Assert.Equal(0, Highlighted(grid));
                Assert.Equal("B", c.Value("Grid.Code"));
                Key(c, Keys.Down);
                // Down on the very last row changes nothing.
                Assert.Equal("B", c.Value("Grid.Code"));
                Key(c, Keys.Up);
                // Up on the first row of page 2 goes back to page 1 with its last row highlighted.
                Assert.Equal(new[] { "C,100", "A,9" }, Shown(grid));
                Assert.Equal(1, Highlighted(grid));
                Assert.Equal("A", c.Value("Grid.Code"));

                Tap(footer[3]);
                Tap(Rows(grid)[0].Controls.OfType<PictureBox>().First());
                Assert.Equal(new[] { "C,100", "A,9" }, Shown(grid));
                // Deleting the only row on page 2 leaves one page, so the grid falls back to page
                // 1.
                Assert.Equal("1 / 1", footer[2].Text);
                Assert.Equal(0, Sql(c, "SELECT count(*) FROM Items WHERE Code = 'B'"));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void WithoutPagerLoadMoreAddsTheNextRows()
        {
            // Image settings for the first column only: the second column shows its text.
            using (Client c = Start(App("Items", Cols.Replace("|$01740\u00010", "|$01740") + "|$00631|$00580005"), 12))
            {
                ActionTable grid = c.Action<ActionTable>("Grid");
                Button more = (Button)Field(grid, "lblMoreRows");
                // Only the first 10 of 12 rows show; the rest wait for the load-more button.
                Assert.Equal(10, Shown(grid).Count);
                Assert.True(more.Visible);
                more.PerformClick();
                Assert.Equal(12, Shown(grid).Count);
                // The appended rows keep the newest-first order, so B, the first row inserted,
                // comes last.
                Assert.Equal("B,10", Shown(grid)[11]);
                Assert.False(more.Visible);
            }
        }

        [Fact]
        public void SearchResultIsShownInTheSortColumnsOrder()
        {
            // The search keeps rows with Qty greater than 9, so A is left out and only B and C
            // reach the grid.
            string find = "Find|Search|$0071Items|$01101|$0109Greater than|$00739|$0076Qty|$0077Grid|$0078Wait|$00271;Code;;Code;1;Qty;;Qty\n";
            using (Client c = Start(App("Find", Cols + "|$0153Qty|$01541", find), 3))
            {
                ActionTable grid = c.Action<ActionTable>("Grid");
                // C comes before B, largest Qty first, as the grid's sort columns say and not in
                // insertion order.
                Assert.Equal(new[] { "C,100", "B,10" }, Shown(grid));
                Tap(Rows(grid)[1].Controls.OfType<Label>().First());
                Assert.Equal("B", c.Value("Grid.Code"));
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void ImageCellShowsTheRowsPictureAndRunsItsAction()
        {
            string images = Client.Folder + "Images/";
            Directory.CreateDirectory(images);
            // The file name matches the Pic value that Start writes in every row.
            using (Bitmap b = new Bitmap(4, 4)) b.Save(images + "ok.png", ImageFormat.Png);
            string pic = "0\u0001" + string.Join("\v", "", "", "", "", "", "1");
            try
            {
                string cols = string.Join("\v", Col(100, "Code"), Col(40, "Pic", "1", "Picked"));
                // One row is seeded, so the grid holds only B.
                using (Client c = Start(App("Items", cols + "|$0088Code;Pic|$0069Code;Pic|$0174" + pic), 1))
                {
                    ActionTable grid = c.Action<ActionTable>("Grid");
                    PictureBox cell = Rows(grid)[0].Controls.OfType<PictureBox>().Single();
                    Assert.NotNull(cell.Image);
                    // The picture cell runs its column's go-to (Picked) just as a label cell does.
                    Tap(cell);
                    Assert.Equal("Picked", DorsatecUtils.lastStop);
                    Assert.Equal("B", c.Value("Grid.Code"));
                }
            }
            finally
            {
                // The picture is deleted even if an assert fails, so no image is left behind for
                // other tests.
                File.Delete(images + "ok.png");
            }
        }
    }
}
