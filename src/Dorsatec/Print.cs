using System.Windows.Forms;
using System.Data.SQLite;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Dorsatec.Streaming.Zebra;
using datalogic.device2005;
using datalogic.pdc;
using datalogic.datacapture;
using Dorsatec.DatalogicMobilePrint;

namespace Dorsatec
{
    public class Print
    {
        public string name; // printer name
        public bool bluetooth; // true: bluetooth, false: not
        public string ipFromAction = ""; // ip number from fa_action table
        public string ip = ""; // ip number from fa_item   
        public string port = ""; // port   
        public string comPort = "";   // comPort from fa_item

        public Print(){ }

    }
}
