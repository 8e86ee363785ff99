/*
 * Holds one record as an integer id plus a fixed-length array of string fields, read and replaced
 * by zero-based index.
 */
using System.Windows.Forms;
using System.Data.SQLite;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Dorsatec.Streaming.Zebra;
using datalogic.device2005;
using datalogic.pdc;
using datalogic.datacapture;

namespace Dorsatec
{
    public class MemoryRecord
    {
        public int recId;
        public string[] fields;

        public MemoryRecord(int numOfFields)
        {
            // Slots start as null until updateField sets them; with numOfFields 3, only indexes 0
            // to 2 work and others throw IndexOutOfRangeException.
            fields = new string[numOfFields];
        }

        public string getField(int i)
        {
            return fields[i];
        }

        public void updateField(int i, string value)
        {
            fields[i] = value;
        }
    }
}
