/*
 * Evaluates expressions through Mathematical and Comparison actions in small apps and checks the
 * value written to V or the branch taken. The variables in App give the expressions fixed inputs.
 * Error rows check the single recorded message and that the run halts at the failing action. Other
 * tests cover a year-first culture, CHECK, and the built-in and global names an app can read and
 * write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Jobs 33 and 34: expressions of the Mathematical and Comparison actions, and the app's values.</summary>
    public class ExpressionTests
    {
        /// <summary>Calc evaluates the expression into V; End stops after it.</summary>
        static string App(string expression)
        {
            // D is written day first, as 31.05.2024, so rows using it also check that form of
            // date.
            return "variables begin\nV=\nName=bolt\nQty=7\nCode=AB12\nD=31.05.2024\nvariables end\nAction begin\n" +
                "Calc|Mathematical|$01671|$0168" + expression + "|$0029V\nEnd|Holde\nAction end";
        }

        [Fact]
        public void TypedValuesMakeTheLabelText()
        {
            string app = "Action begin\nName|Barcode Textbox|$000450|$000320|$00068\nQty|Barcode Textbox|$000450|$000320|$00068\n" +
                "Calc|Mathematical|$01671|$0168UPPER([Name]) + ' x' + NUMTOSTR(STRTONUM([Qty]) * 2)|$0029Out\n" +
                "Out|Label|$000450|$000320|$00068\nEnd|Holde\nAction end";
            using (Client c = Client.Run(app))
            {
                // Each Enter moves on to the next action, so Calc runs only after both values are
                // in.
                OperationTests.Enter(c, "Name", "bolt");
                OperationTests.Enter(c, "Qty", "7");
                // bolt in upper case, then " x", then 7 times 2 gives BOLT x14.
                Assert.Equal("BOLT x14", c.Action<ActionText>("Out").Text);
                Assert.Equal("End", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("7", "AB12", "Yes")]
        [InlineData("5", "AB12", "No")]
        [InlineData("9", "AB1", "No")]
        public void ComparisonExpressionTakesTheRightBranch(string qty, string code, string stop)
        {
            // Both conditions must hold: 7 with AB12 goes to Yes, while 5, or the three-character
            // AB1, goes to No.
            string app = "variables begin\nQty=" + qty + "\nCode=" + code + "\nvariables end\nAction begin\n" +
                "Cmp|Comparison|$01671|$0168STRTONUM([Qty]) > 5 and LEN([Code]) = 4|$0055Yes|$0056No\nYes|Holde\nNo|Holde\nAction end";
            using (Client c = Client.Run(app))
            {
                Assert.Empty(c.Messages);
                Assert.Equal(stop, DorsatecUtils.lastStop);
            }
        }

        /// <summary>
        /// Worked rows: 2 + 3 * 4 - -1 is 2 + 12 + 1 = 15; 7 div 2 + 7 mod 4 + DIV(9, 2) * MOD(9,
        /// 2) is 3 + 3 + 4 * 1 = 10; DAY 31 + 5 * 100 + 2024 * 10000 gives 20240531; DIFFDATE
        /// counts the 29 days of February 2024 and DIFFTIME 60 seconds, giving 89; INCTIME adds
        /// 50430 seconds, 14 hours and 30 seconds, to 2024-06-01.
        /// </summary>
        [Theory]
        [InlineData("2 + 3 * 4 - -1", "15")]                              // precedence, unary minus
        [InlineData("(2 + 3) * 4 / 8 - 10 - 1", "-8.5")]                  // parentheses, left to right
        [InlineData("7 div 2 + 7 mod 4 + DIV(9, 2) * MOD(9, 2)", "10")]
        [InlineData("not 1 > 2 and (1 = 1.0 or false)", "True")]          // not below comparisons
        [InlineData("1 <> 1 or 2 <= 1 or 3 >= 4 or 'a' = 'b' or 1 < 0", "False")]
        [InlineData("'It''s ' + [Qty] + 1 + ' ' + (Qty * 1 + 1)", "It's 71 8")] // values are text until a number operator
        [InlineData("UPPER(LOWER('aB')) + TRIM(' c ') + COPY('abcdef', 2, 3) + PAD('7', '0', 'L', 3) + REPLACE('a-b', '-', '+')", "ABcbcd007a+b")]
        [InlineData("POS('c', 'abc') * 100 + LEN([Code]) * 10 + ABS('-2') + IF('true', 1, 2)", "343")] // arguments converted
        [InlineData("ROUNDTO(1234.5, 2) + ROUND(2.3449)", "1202.34")]
        [InlineData("CHR(65) + CHECKSUM('79', 'renlavo') + FORMATFLOAT('0.00', 3.14159) + SQLENCODE('O''5%')", "A63.14O''5\\%")]
        [InlineData("DAY([D]) + MONTH('2024-05-31') * 100 + YEAR(#2024-05-31#) * 10000", "20240531")]
        [InlineData("DIFFDATE(#2024-03-01#, #2024-02-01#) + DIFFTIME(#2024-01-01 00:01:00#, #2024-01-01#)", "89")]
        [InlineData("INCMONTH(#2024-01-31#, 1)", "2024-02-29")]
        [InlineData("INCTIME(INCDATE([D], 1), 50430)", "2024-06-01 14:00:30")]
        [InlineData("STRTOTIME('2024-05-31 23:59:00')", "2024-05-31 23:59:00")]
        [InlineData("IF(ISDATE('x') or not ISNUM('12'), 'no', 'yes') + LEN(GUID() + NEWLINE())", "yes38")]
        [InlineData("YEAR(NOW()) = YEAR(DATE()) and TIME() <> ''", "True")]
        public void ExpressionGivesItsValue(string expression, string expected)
        {
            using (Client c = Client.Run(App(expression)))
            {
                Assert.Empty(c.Messages);
                // Value reads V from the active panel after the run has halted at End.
                Assert.Equal(expected, c.Value("V"));
            }
        }

        [Fact]
        public void DateWithTheYearLastFollowsAYearFirstCulturesMonthDayOrder()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // ja-JP writes dates year first; the test checks that a date with the year last is
            // then read month then day, so 05/06/2024 becomes 2024-05-06.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
            try
            {
                using (Client c = Client.Run(App("STRTODATE('05/06/2024')")))
                {
                    Assert.Empty(c.Messages);
                    Assert.Equal("2024-05-06", c.Value("V"));
                }
            }
            finally
            {
                // The culture is restored in finally so later tests run under the original culture
                // even if this one fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("1 +", "Syntax error in expression \"1 +\" at position 4: value expected instead of 'end of expression'.")]
        [InlineData("(1 + 2", "')' expected instead of 'end of expression'")]
        [InlineData("'abc", "unterminated string")]
        [InlineData("1 ? 2", "unexpected character '?'")]
        [InlineData("#2024-13-01#", "bad date #2024-13-01#")]
        [InlineData("1 2", "unexpected '2'")]
        [InlineData("FOO(1)", "Unknown function FOO")]
        [InlineData("LEN('a', 'b')", "Function LEN takes 1 argument(s), not 2")]
        [InlineData("[Nope] + 1", "Unknown variable Nope")]
        [InlineData("ABS('x')", "Argument 1 of ABS (x) has the wrong type")]
        public void BadExpressionIsAnErrorOfTheAction(string expression, string problem)
        {
            using (Client c = Client.Run(App(expression)))
            {
                // Single fails unless exactly one message was recorded.
                string m = Assert.Single(c.Messages);
                Assert.StartsWith("Error: Error in action Calc\n", m);
                Assert.Contains(problem, m);
                Assert.Equal("Calc", DorsatecUtils.lastStop);
                // V keeps its empty start value because the failed action writes nothing.
                Assert.Equal("", c.Value("V"));
            }
        }

        [Fact]
        public void CheckShowsItsMessageAndStops()
        {
            // The Replace adds a Check action before End; Calc's own CHECK passes since Qty 7 is
            // below 10, and the expected ok shows it then adds nothing to the text.
            string app = App("CHECK([Qty] < 10, 'Too many') + 'ok'").Replace("End|Holde", "Check|Mathematical|$01671|$0168CHECK([Qty] > 10, 'Too many')|$0029V\nEnd|Holde");
            using (Client c = Client.Run(app))
            {
                // Check's failing condition gives the bare message, without the action-name prefix
                // of other errors, and the run halts at Check.
                Assert.Equal(new[] { "Error: Too many" }, c.Messages);
                Assert.Equal("Check", DorsatecUtils.lastStop);
                Assert.Equal("ok", c.Value("V"));
            }
        }

        [Fact]
        public void AppValuesAndBuiltInNames()
        {
            string app = "app begin\nAppVersion=2.1\nBuildNumber=7\napp end\nGlobal_var begin\n1\nGlobal_var end\n" +
                "globalvariables begin\nG=g0\nglobalvariables end\nvariables begin\nV=\nL=local\nvariables end\nAction begin\n" +
                "S1|Mathematical|$00371|$0031five|$0029Global3\nS2|Mathematical|$00371|$0031g1|$0029G\n" +
                "S3|Mathematical|$00371|$00315|$0029SyncInterval\nS4|Mathematical|$00371|$0031oops|$0029LastError\n" +
                "S5|Mathematical|$00371|$0031http://127.0.0.1:1/|$0029NetServer\n" +
                "Calc|Mathematical|$01671|$0168[Global3] + ';' + [G] + ';' + [L] + ';' + [AppVersion] + ';' + [BuildNumber] + ';' + [SyncInterval]" +
                " + ';' + [LastError] + ';' + [Platform] + ';' + [NetServer] + ';' + [ClientVersion] + ';' + [SyncRunning]|$0029V\nEnd|Holde\nAction end";
            using (Client c = Client.Run(app))
            {
                Assert.Empty(c.Messages);
                Assert.Equal("five;g1;local;2.1;7;5;oops;CE;http://127.0.0.1:1/;" + MainForm.VERSION + ";0", c.Value("V"));
                // Global3 lands in globals[2], so the global names count from 1 while the array
                // counts from 0.
                Assert.Equal("five", DorsatecUtils.globals[2]);
                // The expected client ID is /etc/machine-id in upper case, split 8-4-4-4-12 like a
                // GUID.
                string id = File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant();
                Assert.Equal(id.Substring(0, 8) + "-" + id.Substring(8, 4) + "-" + id.Substring(12, 4) + "-" + id.Substring(16, 4) + "-" + id.Substring(20), c.Value("ClientId"));
            }
        }

        [Fact]
        public void GlobalNamesNeedTheGlobalSection()
        {
            using (Client c = Client.Run("Action begin\nS1|Mathematical|$00371|$0031x|$0029Global1\nEnd|Holde\nAction end"))
            {
                // Without a Global_var section Global1 is not a known name; the error is recorded
                // and the run still goes on to End.
                Assert.Equal(new[] { "Error: Can not find action Global1" }, c.Messages);
                Assert.Equal("End", DorsatecUtils.lastStop);
            }
        }
    }
}
