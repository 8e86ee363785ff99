// Stand-in for the Datalogic handheld SDK (scanner and device API): only the members the client
// calls. The device reports a Memor name, so the client takes its laser path. A scan is a line
// appended to scan.txt in the program's folder; each new line is raised as GoodReadEvent on the
// UI thread while the scanner is enabled, or once after PressTrigger(). Lines already in the file
// when the Laser is created are skipped; lines appended while it is off wait for the next enable.
// The namespaces the client names only in using lines are declared at the end, each with a placeholder.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace datalogic.device
{
    public class Device
    {
        public void GetName(out string name)
        {
            name = "Memor (stand-in)";
        }
    }
}

namespace datalogic.datacapture
{
    public abstract class ScannerEngine
    {
        public delegate void LaserEventHandler(ScannerEngine sender);
    }

    public class Laser : ScannerEngine
    {
        private readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan.txt");
        private readonly Timer timer = new Timer();
        private long offset;
        private bool enabled, armed, busy;

        public event LaserEventHandler GoodReadEvent;

        public string BarcodeDataAsText { get; private set; } = "";

        public Laser()
        {
            offset = File.Exists(path) ? new FileInfo(path).Length : 0;
            timer.Interval = 100;
            timer.Tick += delegate { Poll(); };
        }

        // Set from the UI thread, so the polling timer ticks (and the event is raised) there.
        public bool ScannerEnabled
        {
            get { return enabled; }
            set { enabled = value; timer.Enabled = enabled || armed; }
        }

        public void PressTrigger()
        {
            armed = true;
            timer.Enabled = true;
        }

        // The handheld's keyboard wedge: the code and Enter are typed into the focused text box.
        private static void Wedge(string code)
        {
            foreach (Form form in Application.OpenForms)
            {
                Control c = form;
                while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null) c = ((ContainerControl)c).ActiveControl;
                if (!(c is TextBoxBase) || !c.Focused) continue;
                System.Reflection.MethodInfo wndProc = c.GetType().GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                foreach (char ch in code + "\r") wndProc.Invoke(c, new object[] { Message.Create(c.Handle, 0x102, (IntPtr)ch, IntPtr.Zero) });
                return;
            }
        }

        private void Poll()
        {
            if (busy) return;
            busy = true;
            try
            {
                byte[] data;
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (fs.Length < offset) offset = 0;
                        fs.Position = offset;
                        data = new byte[fs.Length - offset];
                        int n = 0, r;
                        while (n < data.Length && (r = fs.Read(data, n, data.Length - n)) > 0) n += r;
                    }
                }
                catch (Exception)
                {
                    return;
                }
                int start = 0, nl;
                while ((enabled || armed) && (nl = Array.IndexOf(data, (byte)'\n', start)) >= 0)
                {
                    string line = Encoding.UTF8.GetString(data, start, nl - start).TrimEnd('\r');
                    offset += nl + 1 - start;
                    start = nl + 1;
                    if (line.Length == 0) continue;
                    BarcodeDataAsText = line;
                    armed = false;
                    if (GoodReadEvent != null) GoodReadEvent(this);
                    Wedge(line);
                }
            }
            finally
            {
                busy = false;
                timer.Enabled = enabled || armed;
            }
        }
    }
}

namespace datalogic.pdc
{
    public enum SCAN_Parameters
    {
        SCAN_PARAM_DISABLE = 0,
        SCAN_PARAM_ENABLE = 1,
        SCAN_PARAM_SCAN_ALWAYS_ENABLED = 2
    }

    public class DLScannerSetup
    {
        public void setParameter(SCAN_Parameters parameter, SCAN_Parameters value) { }
        public void update() { }
        public void save() { }
    }
}

namespace Datalogic.API
{
    public static class Device
    {
        public enum TriggerId { }
        public enum TriggerInputType { }

        public static bool SetTriggerType(TriggerId trigger, TriggerInputType type)
        {
            return true;
        }
    }
}

namespace datalogic.device2005 { internal class Placeholder { } }
namespace Datalogic.DAPI { internal class Placeholder { } }
namespace Datalogic.Barcode { internal class Placeholder { } }
namespace Datalogic.PowerScan { internal class Placeholder { } }
namespace Dorsatec.Streaming.Zebra { internal class Placeholder { } }
namespace Dorsatec.DatalogicMobilePrint { internal class Placeholder { } }
