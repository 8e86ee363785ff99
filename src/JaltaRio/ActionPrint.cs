/*
 * Print step. execute reads a template file from the app folder as ASCII and replaces each enabled
 * tag with an action value after the configured character substitutions. It sends the result to
 * the printer that findPrint returns for the template name, over a serial port or a TCP
 * connection. init must run first to fill the tag list. Any exception is stored in
 * DorsatecUtils.lastError and may be reported, then the flow stops or continues at the error
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.Text;
using Dorsatec;
using Newtonsoft.Json.Linq;

namespace JaltaRio
{
    public class ActionPrint : Dorsatec.Action
    {
        private MainForm parent;

        // Resources
        public String name;
        public AppPanel appPanel;
        public ActionScreen screen;
        String printFile;
        Boolean ignoreError;

        Boolean stopOnError;
        String _goToError;
        List<PrintTag> tags = new List<PrintTag>();

        public ActionPrint(MainForm context)
        {
            parent = context;
        }

        /// <summary>
        /// The tag setting is a semicolon list read in groups of four: an enabled flag (1 means
        /// on), the tag text, and the key passed to appPanel.getActionValue. A trailing partial
        /// group is dropped, so nine entries make two tags.
        /// </summary>
        public void init(List<String> properties)
        {
            printFile = DorsatecUtils.asString("$0001", properties);
            ignoreError = DorsatecUtils.asBoolean("$0217", properties);
            stopOnError = DorsatecUtils.asBoolean("$0253", properties, true);
            _goToError = DorsatecUtils.asString("$0241", properties);

            List<String> vals = DorsatecUtils.getList(DorsatecUtils.asString("$0004", properties), ';');
            Int32 size = vals.Count / 4;
            for (Int32 i = 0; i < size; i++)
            {
                PrintTag tag = new PrintTag();
                tag.enabled = vals[i * 4].Equals("1");
                tag.tag = vals[i * 4 + 1];
                tag.value = vals[i * 4 + 2];
                tags.Add(tag);
            }
        }

        public int execute()
        {
            try
            {
                Print printer = appPanel.findPrint(printFile);
                String data = "";
                String folder = (parent.getFolder(""));
                // No separator is added between the folder and the file name.
                String file = folder + printFile;
                FileInfo fi = new FileInfo(file);
                using (BinaryReader b = new BinaryReader(
                       File.Open(file, FileMode.Open)))
                {
                    Byte[] buffer = new Byte[fi.Length];
                    b.Read(buffer, 0, buffer.Length);
                    data = EncodingASCIIGetString(buffer, 0, buffer.Length);
                }

                // Each tag replaces every occurrence in list order, so a later tag can also match
                // text inserted by an earlier one.
                for (int i = 0; i < tags.Count; i++)
                {
                    if (tags[i].enabled)
                    {
                        String val = specialCharacterReplace(appPanel.getActionValue(tags[i].value));
                        data = data.Replace(tags[i].tag, val);
                    }
                }

                // The serial path uses a fixed 9600 baud, 8 data bits, no parity and one stop bit.
                // WriteLine appends the port's NewLine after the data.
                if (printer.bluetooth)
                {
                    SerialPort port = new SerialPort();
                    port.PortName = printer.comPort;
                    port.BaudRate = 9600;
                    port.Parity = Parity.None;
                    port.DataBits = 8;
                    port.StopBits = StopBits.One;
                    port.Open();
                    port.WriteLine(data);
                    port.Close();
                }
                else
                {
                    String ipString;
                    TcpClient connection = new TcpClient(AddressFamily.InterNetwork);
                    // An empty ipFromAction means the configured address is used; otherwise the
                    // address is that action's current value.
                    if (printer.ipFromAction.Equals(""))
                    {
                        ipString = printer.ip;
                    }
                    else
                    {
                        ipString = appPanel.getActionValue(printer.ipFromAction);
                    }
                    Byte[] send_buffer = Encoding.ASCII.GetBytes(data);
                    // IPAddress.Parse accepts only a literal address, not a host name. A malformed
                    // address or port throws and is handled by the catch below.
                    connection.Connect(IPAddress.Parse(getIp(ipString)), Convert.ToInt32(getPort(ipString, printer.port)));
                    connection.GetStream().Write(send_buffer, 0, send_buffer.Length);
                    connection.Close();
                }

                return ActionFlow.NEXT;
            }
            catch (Exception err)
            {
                // stopOnError takes precedence. The error jump is used only when it is off, and
                // then CONTINUE lets the panel resume at _goToError.
                DorsatecUtils.lastError = err.Message;
                if (!ignoreError) parent.reportError("Error in action " + getName(), DorsatecUtils.lastError);
                if (stopOnError) return ActionFlow.STOP;
                appPanel.goToAction(_goToError);
                return ActionFlow.CONTINUE;
            }
        }

        public string getName()
        {
            return name;
        }

        public string getValue(string name)
        {
            return "";
        }

        public void setValue(string name, string value)
        {
        }

        public ActionScreen getScreen()
        {
            return screen;
        }

        public bool isMultiSearch()
        {
            return false;
        }

        public MemoryDataset getDataset()
        {
            return null;
        }

        public void notify(int type, string parameters)
        {
        }

        public void addCallStack(JObject stackItem)
        {
        }

        public String validate()
        {
            return "";
        }
        /// <summary>
        /// Maps each byte in the range to one character and turns anything above 127 into '?' (63).
        /// For example, the bytes 72 and 200 give H?.
        /// </summary>
        public static String EncodingASCIIGetString(Byte[] bytes, Int32 index, Int32 count)
        {
            StringBuilder stringBuilder = new StringBuilder(count);
            for (Int32 i = index; i < (index + count); i++)
            {
                stringBuilder.Append((Char)(bytes[i] > 127 ? 63 : bytes[i]));
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Each replacement entry is split at its first '=' into search and replacement text, and
        /// the entries are applied in list order. An entry without '=' throws, and execute's catch
        /// handles that.
        /// </summary>
        private String specialCharacterReplace(String v)
        {
            for (int i = 0; i < DorsatecUtils.replacements.Count; i++)
            {
                String repl = DorsatecUtils.replacements[i];
                String orig = repl.Substring(0, repl.IndexOf("="));
                String dest = repl.Substring(repl.IndexOf("=") + 1);
                v = v.Replace(orig, dest);
            }
            return v;
        }

        /// <summary>
        /// getIp and getPort split a host:port value at the first colon. Without a colon the whole
        /// value is the address and the printer's configured port is used.
        /// </summary>
        private String getIp(String ip) {
            if (ip.Contains(":")) return ip.Substring(0, ip.IndexOf(":"));
            return ip;
        }

        private String getPort(String ip, String port)
        {
            if (ip.Contains(":")) return ip.Substring(ip.IndexOf(":") + 1);
            return port;
        }

    }

    public class PrintTag
    {
        public Boolean enabled;
        public String tag;
        public String value;
    }
}
