/*
 * Runs small apps through the Comparison action and checks where each run halts, read from
 * DorsatecUtils.lastStop, and which messages the client recorded. Every target is a Holde action,
 * so the stop names the branch taken. Error cases compare the exact text of the recorded message
 * box.
 */
using System;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Job 18: the Comparison action (ActionCompare), IF and SWITCH.</summary>
    public class CompareTests
    {
        /// <summary>Cmp jumps to T (true), F (false) or Err (error jump); each stops there.</summary>
        static string App(string cmp)
        {
            // Cmp is the first action, so it runs as soon as the client starts; End halts a run
            // that leaves Cmp without jumping.
            return "variables begin\nQ=7\nS=abcd\nvariables end\nAction begin\nCmp|Comparison|" + cmp +
                "|$0055T|$0056F\nEnd|Holde\nT|Holde\nF|Holde\nErr|Holde\nAction end";
        }

        [Fact]
        public void TypedQuantityTakesTheRightBranch()
        {
            string app = "Action begin\nIn|Barcode Textbox|$000450|$000320|$00068\n" +
                "Cmp|Comparison|$00481|$0049>|$00451|$0047In|$00535|$0055Big|$0056Small\n" +
                "Small|Mathematical|$00371|$0031small|$0029Out\nStop1|Holde\n" +
                "Big|Mathematical|$00371|$0031big|$0029Out\nStop2|Holde\nOut|Label|$000450|$000320|$00068\nAction end";
            using (Client c = Client.Run(app))
            {
                // Entering 12 into In lets the run go on to Cmp; the test expects the Big branch,
                // which writes big into Out and halts at Stop2.
                OperationTests.Enter(c, "In", "12");
                Assert.Equal("big", c.Action<ActionText>("Out").Text);
                Assert.Equal("Stop2", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("$00481|$0049=|$00451|$0047Q|$00537.0", "T")]     // numbers: an action value against a fixed one
        [InlineData("$00481|$0049>|$00451|$0047Q|$00535", "T")]
        [InlineData("$00481|$0049<|$00451|$0047Q|$00535", "F")]
        [InlineData("$00481|$0049<>|$00451|$0047Q|$00535", "T")]
        [InlineData("$00481|$0049>=|$00451|$0047Q|$00521|$0054Q", "T")]
        [InlineData("$00481|$0049<=|$00461,5|$00531.4", "F")]          // decimal comma against point
        [InlineData("$00501|$0051=|$00451|$0047S|$0053abcd", "T")]     // text
        [InlineData("$00501|$0051!=|$00451|$0047S|$0053abcd", "F")]
        [InlineData("$00501|$0051= (size)|$00451|$0047S|$00534", "T")] // length of value 1 against value 2
        [InlineData("$00501|$0051<> (size)|$00451|$0047S|$00534", "F")]
        [InlineData("$00501|$0051>= (size)|$00451|$0047S|$00535", "F")]
        [InlineData("$00501|$0051<= (size)|$00451|$0047S|$00534", "T")]
        [InlineData("$00501|$0051> (size)|$00451|$0047S|$00533", "T")]
        [InlineData("$00501|$0051< (size)|$00451|$0047S|$00533", "F")]
        [InlineData("$01671|$0168[Q] > 5 and [S] = 'abcd'", "T")]     // expression
        [InlineData("$01671|$0168LEN([S]) <> 4", "F")]
        [InlineData("$02681|$0168^[A-D]{4}$|$00521|$0054S", "T")]     // regex on value 2, case ignored
        [InlineData("$02681|$0168^[a-d]{4}$|$0053abcde", "F")]
        [InlineData("$02671|$0047S|$0266abc=T;abcd=Err", "Err")]       // switch: the exact case
        [InlineData("$02671|$0047Q|$0266abc=T;abcd=Err", "F")]         // no case: the default
        public void ComparisonGoesToItsTarget(string props, string target)
        {
            // The client evaluates Cmp on start, so the halt is already known when Run returns.
            using (Client c = Client.Run(App(props)))
            {
                Assert.Empty(c.Messages);
                Assert.Equal(target, DorsatecUtils.lastStop);
            }
        }

        [Theory]
        [InlineData("$00481|$0049=>|$00461|$00531", "Error: Error in action Cmp\nUnknown numeric operator =>", "F")]
        [InlineData("$00501|$0051~|$0046a|$0053a", "Error: Error in action Cmp\nUnknown text operator ~", "F")]
        [InlineData("$01671|$01681 + 1", "Error: Error in action Cmp\nSpecified cast is not valid.", "Cmp")]
        [InlineData("$01671|$01681 + 1|$02530|$0241Err", "Error: Error in action Cmp\nSpecified cast is not valid.", "Err")]
        [InlineData("$01671|$0168CHECK([Q] < 5, 'Too many') = ''", "Error: Error in action Cmp\nToo many", "Cmp")]
        public void ErrorIsReportedAsAnErrorOfTheAction(string props, string message, string stop)
        {
            using (Client c = Client.Run(App(props)))
            {
                // Exactly one message is expected: the action's error box, prefixed with the
                // action's name.
                Assert.Equal(new[] { message }, c.Messages);
                // The stop shows the path after the error: F for an unknown operator, Cmp for a
                // failed expression, and Err in the row that names Err.
                Assert.Equal(stop, DorsatecUtils.lastStop);
            }
        }
    }
}
