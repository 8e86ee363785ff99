/*
 * Checks LPrint by running a TcpListener on loopback as the printer and reading what an app sends
 * after filling the label.zpl template. The constructor opens the listener on a free port and
 * writes the template, and Dispose stops it and deletes the file, so each test has its own port.
 * App's Printlabel entry takes that port as {0}; the failure tests add {1} for a port that was
 * just freed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dorsatec;
using Xunit;

namespace JaltaRio.Tests
{
    /// <summary>Job 20: LPrint fills a label template's tags and sends it to the printer.</summary>
    public class PrintTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, read back in the constructor.
        /// </summary>
        readonly TcpListener printer = new TcpListener(IPAddress.Loopback, 0);
        readonly int port;

        public PrintTests()
        {
            printer.Start();
            port = ((IPEndPoint)printer.LocalEndpoint).Port;
            File.WriteAllText(Client.Folder + "label.zpl", "^XA^FD<NAME>^FS^FD<QTY>^FS^XZ");
        }

        public void Dispose()
        {
            printer.Stop();
            File.Delete(Client.Folder + "label.zpl");
        }

        static string App(string print, string file = "label.zpl", string label = "label.zpl|x|$0130127.0.0.1|$0131{0}", string replacements = "replacements begin\nö=oe\nü=ue\nreplacements end\n")
        {
            return @"app begin
app end
" + replacements + @"Printlabel begin
" + label + @"
Printlabel end
variables begin
Name=Jörg Müller
Qty=12
Printer=127.0.0.1:{0}
variables end
Action begin
Print|LPrint|$0001" + file + "|$00041;<NAME>;Name;x;1;<QTY>;Qty;x;0;^XZ;Qty;x" + print + @"
Done|Holde
Err|Holde
Action end";
        }

        string Received()
        {
            printer.Server.ReceiveTimeout = 5000;
            using (TcpClient t = printer.AcceptTcpClient())
            using (MemoryStream m = new MemoryStream())
            {
                // CopyTo reads until the client closes the connection, so the whole label is
                // returned.
                t.GetStream().CopyTo(m);
                return Encoding.ASCII.GetString(m.ToArray());
            }
        }

        [Fact]
        public void FilledLabelWithTheAppsReplacementsReachesTheTcpPrinter()
        {
            using (Client c = Client.Run(string.Format(App(""), port)))
            {
                // The app's replacements turn ö and ü into oe and ue, and QTY gets 12.
                Assert.Equal("^XA^FDJoerg Mueller^FS^FD12^FS^XZ", Received());
                Assert.Equal("Done", DorsatecUtils.lastStop);
                Assert.Empty(c.Messages);
            }
        }

        [Fact]
        public void PrinterAddressFromAnActionAndNoReplacementsSection()
        {
            using (Client c = Client.Run(string.Format(App("", "label.zpl", "label.zpl|x|$00061|$0012Printer", ""), port)))
            {
                // With no replacements section the umlauts arrive as non-ASCII bytes, which ASCII
                // decoding shows as '?'.
                Assert.Equal("^XA^FDJ?rg M?ller^FS^FD12^FS^XZ", Received());
                Assert.Empty(c.Messages);
            }
        }

        [Theory]
        [InlineData("label.zpl|x|$0130127.0.0.1|$0131{1}", "label.zpl", "refused")]
        [InlineData("label.zpl|x|$01291|$0002/dev/ttyNone9", "label.zpl", "No such file")]
        [InlineData("label.zpl|x|$0130127.0.0.1|$0131{0}", "none.zpl", "Can't find print none.zpl")]
        public void FailedPrintIsReportedAndGoesToTheErrorAction(string label, string file, string message)
        {
            // Starting and stopping a listener yields a port with nobody listening, so the first
            // case's connection is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            using (Client c = Client.Run(string.Format(App("|$02530|$0241Err", file, label), port, closedPort)))
            {
                Assert.Equal("Err", DorsatecUtils.lastStop);
                Assert.Contains(message, string.Join("\n", c.Messages));
                // Whatever the cause, the last message names the failing action.
                Assert.StartsWith("Error: Error in action Print\n", c.Messages[c.Messages.Count - 1]);
            }
        }
    }
}
