/*
 * Static helpers and shared state for a Windows CE program (it calls into CoreDll) that keeps its
 * data in SQLite and syncs it with HTTP servers. Pipe-separated property strings, whose items
 * start with code prefixes, are read by the as* helpers into values and into RapTable/RapField
 * definitions. Those field lists then drive createLocalTable, tableStructOk, exportLocalTable and
 * dumpLocalTable, and getTableName picks the SQL name each of them uses. downloadTable pulls a
 * table from a sync server in chunks through HttpRequest, recreates it with createLocalTable and
 * passes the lines to the form's importRecords. The script helpers turn bracketed placeholders
 * into server or SQL form, and GetDeviceID reads a hardware ID through KernelIoControl.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

using Datalogic.DAPI;
using Datalogic.Barcode;

namespace Dorsatec
{
    /// <summary>
    /// Every member is static, so all screens and helpers share one copy of the settings, server
    /// addresses, scanner objects and lists declared below.
    /// </summary>
    class DorsatecUtils
    {
        /// <summary>
        /// These lists are created empty when the type initializes and are the same instances for
        /// every caller.
        /// </summary>
        public static List<string> profileTimes = new List<string>();
        public static List<AppPanel> screens = new List<AppPanel>();
        public static bool profile = false;
        public static bool loadAll = false;
        public static float fontResize = 1;
        public static Settings setting = new Settings();
        /// <summary>
        /// Nine slots, each starting as an empty string; an index above 8 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string[] globals = { "", "", "", "", "", "", "", "", "" };
        public static List<Variable> globalVariables = new List<Variable>();
        public static List<Action> callStack = new List<Action>();
        // net server from log, synchronous
        public static string NetServer = "";
        // integration, asynchronous
        public static string IntegrationServer = "";
        // sales order, synchronous
        public static string SOAPServer = "";
        /// <summary>
        /// These start empty.
        /// </summary>
        public static string CdsApiServer = "";
        public static string CdsServer = "";
        public static string CdsUserName = "";
        public static string CdsPassword = "";
        public static string Language = "";
        public static bool exitToOS = false;
        public static string exitPassword = "";
        public static string appVersion = "";
        public static int buildNumber = 0;
        public static int isDev = 0;
        public static bool newApi = false;
        public static string lastError = "";
        public static string lastScan = "";
        public static string lastStop = "";
        public static Color defaultColor = Color.Black;
        public static string syncInfo = "";
        public static int syncInterval = 0;
        public static bool syncRunning = false;
        public static bool writeLog = false;
        public static int httpTimeout = 60000;
        public static bool checkKeyboardScan = false;
        public static ActionInput lastInput = null;

        // For Beep
        public enum SND : int
        {
            SYNC = 0x0000,  /* play synchronously (default) */
            ASYNC = 0x0001,  /* play asynchronously */
            NODEFAULT = 0x0002,  /* silence (!default) if sound not found */
            MEMORY = 0x0004,  /* pszSound points to a memory file */
            LOOP = 0x0008,  /* loop the sound until next sndPlaySound */
            NOSTOP = 0x0010,  /* don't stop any currently playing sound */
            NOWAIT = 0x00002000, /* don't wait if the driver is busy */
            ALIAS = 0x00010000, /* name is a registry alias */
            ALIAS_ID = 0x00110000, /* alias is a predefined ID */
            FILENAME = 0x00020000, /* name is file name */
            RESOURCE = 0x00040004, /* name is resource name or atom */
        }

        /// <summary>
        /// Windows CE sound call: flags are SND values OR-ed together, e.g. (int)(SND.ASYNC |
        /// SND.FILENAME) = 0x20001 plays a named file without blocking the caller.
        /// </summary>
        [DllImport("CoreDll.dll", EntryPoint = "PlaySound", SetLastError = true)]
        public static extern int PlaySound(string szSound, IntPtr hMod, int flags);

        /// <summary>
        /// Private, so within this class only GetDeviceID reaches it; the caller owns the output
        /// buffer and gets the filled byte count back through BytesReturned.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "KernelIoControl")]
        private static extern bool KernelIoControl(int IoControlCode, IntPtr InputBuffer, int InputBufferSize,
            byte[] OutputBuffer, int OutputBufferSize, ref int BytesReturned);

        /// <summary>
        /// Built by the static field initializer when the type is initialized, so the reader exists
        /// before any method of this class runs.
        /// </summary>
        public static BarcodeReader barcodeReader = new BarcodeReader();
        public static ScanInterface scanObject = null;
        /// <summary>
        /// Stays null until something assigns it.
        /// </summary>
        public static List<string> replacements;

        /// <summary>
        /// Parts of an I/O control code, packed below in the same bit layout as the Windows
        /// CTL_CODE macro: device type in the high 16 bits, access at bit 14, function at bit 2,
        /// method in the low bits.
        /// </summary>
        private static int FILE_DEVICE_HAL = 0x101;
        private static int FILE_ANY_ACCESS = 0;
        private static int METHOD_BUFFERED = 0;
        /// <summary>
        /// Worked value: 0x101 &lt;&lt; 16 = 0x01010000, access and method are 0, and 21 &lt;&lt; 2
        /// = 0x54, so the code is 0x01010054.
        /// </summary>
        private static int IOCTL_HAL_GET_DEVICEID = (FILE_DEVICE_HAL << 16 | FILE_ANY_ACCESS << 14 | 21 << 2 | METHOD_BUFFERED);

        /// <summary>
        /// Splits s on a multi-character token and keeps every empty piece, including a trailing
        /// one: "a,,b" with "," gives ["a", "", "b"], and "a," gives ["a", ""]. An empty s gives an
        /// empty list, not a list holding one empty string.
        /// </summary>
        public static List<string> getList2(string s, string token)
        {
            List<string> l = new List<string>();
            if (s.Equals(""))
            {
                return l;
            }
            int previous = 0;
            int i = 0;
            int len = token.Length;
            // Last start position where a full token still fits, so Substring(i, len) never reads
            // past the end; if the token is longer than s, the loop does not run and s is returned
            // whole as the only item.
            int end = s.Length - len + 1;
            while (i < end)
            {
                if (s.Substring(i, len).Equals(token))
                {
                    // When two tokens touch, i equals previous and an empty string marks the empty
                    // field between them.
                    if (i > previous)
                        l.Add(s.Substring(previous, i - previous));
                    else
                        l.Add("");
                    previous = i + len;
                }
                i++;
            }
            // Whatever follows the last token is added; if s ends with the token, an empty item is
            // added so the count of items stays one more than the count of tokens.
            if (s.Length > previous)
            {
                l.Add(s.Substring(previous, s.Length - previous));
            }
            else
            {
                l.Add("");
            }
            return l;
        }

        /// <summary>
        /// pos is 1-based: IsBitSet(5, 3) tests mask 1 &lt;&lt; 2 = 4, and 5 &amp; 4 = 4, so it is
        /// true; pos 1 tests the lowest bit.
        /// </summary>
        public static bool IsBitSet(int b, int pos)
        {
            return (b & (1 << (pos - 1))) != 0;
        }

        public static string getDateFormat()
        {
            // Only the first character of the culture's short date pattern is looked at:
            // "dd/MM/yyyy" gives "DMY", "M/d/yyyy" gives "MDY", and any other start, such as
            // "yyyy-MM-dd", gives "YMD". An empty pattern would make Substring throw.
            string shortPattern = DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            if (shortPattern.Substring(0, 1).Equals("d"))
            {
                return "DMY";
            }
            if (shortPattern.Substring(0, 1).Equals("M"))
            {
                return "MDY";
            }
            return "YMD";
        }


        /// <summary>
        /// Empties usb.cfg in the form's base folder instead of deleting it; the StreamWriter with
        /// append false creates the file if it is absent and truncates it otherwise.
        /// </summary>
        public static void deleteUsbSync(JaltaRio.MainForm parent)
        {
            string full_path = parent.getFolder("") + "usb.cfg";
            using (StreamWriter outfile = new StreamWriter(full_path, false))
            {
                outfile.Write("");
            }
        }

        /// <summary>
        /// Same scan as getList2, but a trailing token adds no final empty item: "a\rb\r" with "\r"
        /// gives ["a", "b"]. downloadTable relies on this when it compares the line count with the
        /// server's count.
        /// </summary>
        public static List<string> getList3(string s, string token)
        {
            List<string> l = new List<string>();
            if (s.Equals(""))
            {
                return l;
            }
            int previous = 0;
            int i = 0;
            int len = token.Length;
            int end = s.Length - len + 1;
            while (i < end)
            {
                if (s.Substring(i, len).Equals(token))
                {
                    if (i > previous)
                        l.Add(s.Substring(previous, i - previous));
                    else
                        l.Add("");
                    previous = i + len;
                }
                i++;
            }
            if (s.Length > previous)
            {
                l.Add(s.Substring(previous, s.Length - previous));
            }
            return l;
        }


        /// <summary>
        /// Copies the reader's column names into an array and returns the index of the first exact,
        /// case-sensitive match, or -1 when no column has that name.
        /// </summary>
        public static int colIndex(SQLiteDataReader c, string fieldName)
        {
            string[] t = new string[c.FieldCount];
            for (int i = 0; i < c.FieldCount; i++)
            {
                t[i] = c.GetName(i);
            }
            return Array.IndexOf(t, fieldName);
        }


        /// <summary>
        /// True when the item at index 1 starts with lookup; lists with fewer than two items, or a
        /// second item shorter than lookup, give false.
        /// </summary>
        public static bool controlType(List<string> properties, string lookup)
        {
            if (properties.Count > 1 && properties[1].Length >= lookup.Length && properties[1].Substring(0, lookup.Length).Equals(lookup))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts anything Convert.ToInt64 parses under the current culture, sign and surrounding
        /// spaces included; text out of Int64 range or not numeric is caught and gives false, and a
        /// null string converts to 0, so it counts as an integer.
        /// </summary>
        public static bool isInt(string s)
        {
            try
            {
                Convert.ToInt64(s);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the lines strictly between a begin marker line and an end marker line, each with
        /// leading whitespace trimmed; markers are compared after the same trim.
        /// </summary>
        public static List<string> getSection(List<string> formList, string sectionBegin, string sectionEnd)
        {
            List<string> l = new List<string>();
            int start = -1;
            int end = -1;
            // The loop does not stop at a match, so the last begin and the last end in the list
            // are the ones used; if the end marker comes before the begin marker, the copy loop
            // runs zero times.
            for (int i = 0; i < formList.Count; i++)
            {
                if (formList[i].TrimStart(null).Equals(sectionBegin))
                {
                    start = i;
                }
                else if (formList[i].TrimStart(null).Equals(sectionEnd))
                {
                    end = i;
                }
            }
            // If either marker is missing, the result is an empty list.
            if (start != -1 && end != -1)
            {
                for (int i = start + 1; i < end; i++)
                {
                    l.Add(formList[i].TrimStart(null));
                }
            }

            return l;
        }

        /// <summary>
        /// Property items are the key directly followed by its value, so asString("$0023", ["x",
        /// "$0023abc"]) returns "abc"; the first item with that prefix wins and a missing key gives
        /// "".
        /// </summary>
        public static String asString(String name, List<String> properties)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                String s = properties[i];
                if (s.Length >= name.Length && s.Substring(0, name.Length).Equals(name))
                {
                    return s.Substring(name.Length);
                }
            }
            return "";
        }

        /// <summary>
        /// Same prefix lookup as asString, then Convert.ToInt32 on the rest: a missing key gives 0,
        /// and a present key with an empty or non-numeric value throws FormatException instead of
        /// falling back.
        /// </summary>
        public static int asInteger(String name, List<String> properties)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                String s = properties[i];
                if (s.Length >= name.Length && s.Substring(0, name.Length).Equals(name))
                {
                    return Convert.ToInt32(s.Substring(name.Length));
                }
            }
            return 0;
        }

        /// <summary>
        /// As above, but a missing key returns def; a present key with a bad value still throws.
        /// </summary>
        public static int asInteger(String name, List<String> properties, int def)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                String s = properties[i];
                if (s.Length >= name.Length && s.Substring(0, name.Length).Equals(name))
                {
                    return Convert.ToInt32(s.Substring(name.Length));
                }
            }
            return def;
        }

        /// <summary>
        /// Missing keys count as false.
        /// </summary>
        public static bool asBoolean(String name, List<String> properties)
        {
            return asBoolean(name, properties, false);
        }

        /// <summary>
        /// A value is true only when it parses as the integer 1: "1" gives true, "0" or "2" give
        /// false, and a non-numeric value throws rather than returning def.
        /// </summary>
        public static bool asBoolean(String name, List<String> properties, bool def)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                String s = properties[i];
                if (s.Length >= name.Length && s.Substring(0, name.Length).Equals(name))
                {
                    return Convert.ToInt64(s.Substring(name.Length)) == 1;
                }
            }
            return def;
        }

        /// <summary>
        /// Reads the int as 0xRRGGBB through little-endian bytes: 16744448 (0xFF8000) becomes bytes
        /// [0x00, 0x80, 0xFF, 0x00], so red 255, green 128, blue 0. The value -1 is read as white
        /// instead of being decoded.
        /// </summary>
        public static Color intToColor(int c)
        {
            if (c == -1)
            {
                return Color.White;
            }
            Byte[] bgr;
            bgr = BitConverter.GetBytes(c);
            return System.Drawing.Color.FromArgb(bgr[2], bgr[1], bgr[0]);
        }

        /// <summary>
        /// Inverse of intToColor for text in the form "#RRGGBB": the character at index 0 is
        /// skipped and three hex pairs are read, so "#FF8000" gives 0x00FF8000 = 16744448. Strings
        /// shorter than seven characters make Substring throw, and bad hex makes Parse throw.
        /// </summary>
        public static int HtmlToColor(string color)
        {
            Byte[] bgr = new byte[4];
            bgr[2] = (byte)Int32.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            bgr[1] = (byte)Int32.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            bgr[0] = (byte)Int32.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
            return BitConverter.ToInt32(bgr, 0);
        }

        /// <summary>
        /// Prefix lookup plus the same byte decoding as intToColor; both a missing key and the
        /// value -1 give white.
        /// </summary>
        public static Color asColor(String name, List<String> properties)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                String s = properties[i];
                if (s.Length >= name.Length && s.Substring(0, name.Length).Equals(name))
                {
                    int c = Convert.ToInt32(s.Substring(name.Length));
                    if (c == -1)
                    {
                        return Color.White;
                    }
                    Byte[] bgr;
                    bgr = BitConverter.GetBytes(c);
                    return System.Drawing.Color.FromArgb(bgr[2], bgr[1], bgr[0]);
                }
            }
            return Color.White;
        }

        /// <summary>
        /// Takes the same path as asColor: -1 or a missing key gives white, and otherwise the low
        /// three bytes become red, green and blue through the three-argument FromArgb.
        /// </summary>
        public static Color asColorAlpha(String name, List<String> properties)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                String s = properties[i];
                if (s.Length >= name.Length && s.Substring(0, name.Length).Equals(name))
                {
                    int c = Convert.ToInt32(s.Substring(name.Length));
                    if (c == -1)
                    {
                        return Color.White;
                    }
                    Byte[] bgr;
                    bgr = BitConverter.GetBytes(c);
                    return System.Drawing.Color.FromArgb(bgr[2], bgr[1], bgr[0]);
                }
            }
            return Color.White;
        }


        /// <summary>
        /// Splits on '|' and keeps empty items; an empty string gives a list with one empty item.
        /// Callers treat item 0 as the table's name and look up the other items by key prefix.
        /// </summary>
        public static List<string> getProperties(string s)
        {
            List<string> l = new List<string>();
            string[] arr = s.Split('|');
            foreach (String a in arr)
            {
                l.Add(a);
            }

            return l;
        }

        /// <summary>
        /// Text before the first '=': "a=b=c" gives "a". With no '=', IndexOf returns -1 and
        /// Substring throws.
        /// </summary>
        public static string extractParameterName(string s)
        {
            return s.Substring(0, s.IndexOf("="));
        }

        /// <summary>
        /// Text after the first '=': "a=b=c" gives "b=c". With no '=', IndexOf + 1 is 0 and the
        /// whole string comes back.
        /// </summary>
        public static string extractParameterValue(string s)
        {
            return s.Substring(s.IndexOf("=") + 1);
        }


        /// <summary>
        /// Spaces become underscores and dots are dropped: "My Table.v2" becomes "My_Tablev2".
        /// </summary>
        public static string toTableName(string name)
        {
            return name.Replace(" ", "_").Replace(".", "");
        }

        /// <summary>
        /// Keeps empty items, so "a;;b" with ';' gives three items and an empty string gives one.
        /// </summary>
        public static List<string> getList(string s, char token)
        {
            List<string> l = new List<string>();
            string[] arr = s.Split(token);
            foreach (String a in arr)
            {
                l.Add(a);
            }
            return l;
        }

        /// <summary>
        /// Builds a server-table definition from a property string: item 0 is the name, and the
        /// rest are looked up by key.
        /// </summary>
        public static RapTable createServerTable(string props)
        {
            List<string> p = getProperties(props);
            RapTable tbl = new RapTable();
            tbl.name = p[0];
            tbl.tableName = toTableName(tbl.name);
            tbl.cdsId = asString("$0126", p);
            tbl.useIntegrationServer = asBoolean("$0131", p);
            tbl.offline = asBoolean("$0152", p);
            List<string> fields = getList(asString("$0027", p), ';');
            // Field data comes in groups of four semicolon-separated items; "a;A;1;x;b;B;2;y"
            // gives two fields, and items left over past the last full group are dropped by the
            // integer division. Only the first three items of each group are read here.
            int fl = fields.Count / 4;
            for (int i = 0; i < fl; i++)
            {
                RapField f = new RapField();
                f.localName = fields[i * 4];
                f.displayName = fields[i * 4 + 1];
                f.cdsId = fields[i * 4 + 2];
                tbl.fields.Add(f);
            }
            return tbl;
        }

        /// <summary>
        /// Import-file definition; unlike the server form, each group's third and fourth items set
        /// the data type and the size, and the size must parse as an int or Convert throws.
        /// </summary>
        public static RapTable createImportTable(string props)
        {
            List<string> p = getProperties(props);
            RapTable tbl = new RapTable();
            tbl.tableType = RapTable.TABLE_TYPE_IMPORT_FILE;
            tbl.name = p[0];
            tbl.tableName = toTableName(tbl.name);
            tbl.hasHeader = asBoolean("$0083", p);
            tbl.delimiter = asString("$0026", p);
            tbl.primaryKey = asString("$0163", p);
            // One character per field in field order, where "1" marks an indexed field: "010"
            // indexes only the second field.
            string isIndex = asString("$0119", p);
            List<string> fields = getList(asString("$0027", p), ';');
            int fl = fields.Count / 4;
            for (int i = 0; i < fl; i++)
            {
                RapField f = new RapField();
                f.localName = fields[i * 4];
                f.displayName = fields[i * 4 + 1];
                f.dataType = fields[i * 4 + 2];
                f.size = Convert.ToInt32(fields[i * 4 + 3]);
                // Fields past the end of that string keep whatever isIndex value RapField starts
                // with.
                if (isIndex.Length > i)
                {
                    f.isIndex = isIndex.Substring(i, 1).Equals("1");
                }
                tbl.fields.Add(f);
            }
            return tbl;
        }

        public static bool hasPort(string url)
        {
            int lvPos = url.LastIndexOf(':');
            if (lvPos != -1)
            {
                String strLastValue = url.Substring(lvPos + 1);
                try
                {
                    Convert.ToInt32(strLastValue);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Export-file definition; the flags read here decide through getTableName whether the
        /// table name comes from a panel action value, and the delimiter is stored as a character
        /// code.
        /// </summary>
        public static RapTable createExportTable(string props)
        {
            List<string> p = getProperties(props);
            RapTable tbl = new RapTable();
            tbl.tableType = RapTable.TABLE_TYPE_EXPORT_FILE;
            tbl.name = p[0];
            tbl.tableName = toTableName(tbl.name);
            tbl.useAction = asBoolean("$0022", p);
            tbl.tableNameNoExt = asString("$0023", p);
            tbl.actionValue = asString("$0024", p);
            tbl.ext = asString("$0025", p);
            // Character code to string: a value of 44 gives ","; a missing key gives 0 and so the
            // NUL character.
            tbl.delimiter = ((char)asInteger("$0026", p)).ToString();
            tbl.primaryKey = asString("$0163", p);
            tbl.customFileName = asString("$0111", p);
            tbl.rewrite = asBoolean("$0246", p);
            tbl.caseInsensitive = asBoolean("$0285", p);

            List<string> fields = getList(asString("$0027", p), ';');
            int fl = fields.Count / 4;
            for (int i = 0; i < fl; i++)
            {
                RapField f = new RapField();
                f.localName = fields[i * 4];
                f.displayName = fields[i * 4 + 1];
                f.dataType = fields[i * 4 + 2];
                f.size = Convert.ToInt32(fields[i * 4 + 3]);
                tbl.fields.Add(f);
            }
            return tbl;
        }

        /// <summary>
        /// POSTs the request string as UTF-8 bytes with a form content type and returns the
        /// response body read as UTF-8. Any failure along the way (connect, HTTP error status,
        /// read) returns a JSON object with an "error" member instead of throwing, so callers must
        /// parse the result to tell failure from data.
        /// </summary>
        public static string HttpRequest(string url, string request)
        {
            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                string responseText = "";

                byte[] bytes = encoding.GetBytes(request);

                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = bytes.Length;
                Stream os = req.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
                os.Close();

                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
                StreamReader sr = new StreamReader(resp.GetResponseStream(), enc);
                responseText = sr.ReadToEnd();
                sr.Close();
                resp.Close();
                return responseText;
            }
            catch (Exception ex)
            {
                // JObject.ToString() gives indented JSON text, which JObject.Parse in
                // downloadTable reads back without trouble.
                JObject result = new JObject();
                result.Add("error", ex.Message);
                return result.ToString();
            }
        }

        /// <summary>
        /// Streams the file to the request body in 4096-byte chunks with a "dbfile: 1" header, so
        /// the whole file never sits in one array here; the response and the error handling follow
        /// HttpRequest.
        /// </summary>
        public static string HttpSendReceiveFile(string url, string fileName)
        {
            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                string responseText = "";
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Headers.Add("dbfile", "1");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (Stream stream = req.GetRequestStream()) // get the request stream
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead = 0;
                    while ((bytesRead = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // write the file as you read it to the request stream
                        stream.Write(buffer, 0, bytesRead);
                    }
                }
                // The using blocks have closed the request stream before GetResponse is called.
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
                StreamReader sr = new StreamReader(resp.GetResponseStream(), enc);
                responseText = sr.ReadToEnd();
                sr.Close();
                resp.Close();
                return responseText;
            }
            catch (Exception ex)
            {
                JObject result = new JObject();
                result.Add("error", ex.Message);
                return result.ToString();
            }
        }

        /// <summary>
        /// Returns def when item is at or past the end; item must not be negative, or list[item]
        /// throws.
        /// </summary>
        public static string getListItem(List<String> list, int item, string def)
        {
            if (list.Count > item)
            {
                return list[item];
            }
            return def;
        }

        /// <summary>
        /// Any url starting with "http" (https included) is fetched and decoded into a Bitmap, and
        /// a failure shows a warning box and returns null. Any other value is a file name looked up
        /// under the Images folder and then under Capture.
        /// </summary>
        public static Bitmap LoadImage(JaltaRio.MainForm parent, string url)
        {
            if (url.StartsWith("http"))
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                    req.AllowWriteStreamBuffering = true;
                    HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                    Bitmap b = new Bitmap(resp.GetResponseStream());
                    resp.Close();
                    return b;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    return null;
                }
            }
            else
            {
                // The Images folder is tried first, so a name present in both folders loads the
                // Images copy; if neither has it, the result is null without a message.
                string localFile = parent.getFolder("Images") + url;
                if (!File.Exists(localFile))
                {
                    localFile = parent.getFolder("Capture") + url;
                }
                if (File.Exists(localFile))
                {
                    return new Bitmap(localFile);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Like asString but uses StartsWith for the prefix test: the first item starting with key
        /// returns its remainder, and "" means no match.
        /// </summary>
        public static string readProp(List<string> strings, string key)
        {
            for (int i = 0; i < strings.Count; i++)
            {
                if (strings[i].StartsWith(key))
                {
                    return strings[i].Substring(key.Length);
                }
            }
            return "";
        }

        /// <summary>
        /// Whichever of ',' and '.' comes last is taken as the decimal mark and the other is
        /// dropped as a thousands mark, then the result is parsed under the current culture.
        /// "1.234,5" and "1,234.5" both give 1234.5, while "1,234" gives 1.234.
        /// </summary>
        public static double StrToNum(string s)
        {
            int indexComma = s.LastIndexOf(',');
            int indexPoint = s.LastIndexOf('.');
            int maxIndexOf;
            if (indexComma > indexPoint)
                maxIndexOf = indexComma;
            else
                maxIndexOf = indexPoint;
            if (maxIndexOf > -1)
            {
                char separator = s[maxIndexOf];
                string decimalSeparator = Convert.ToString(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                if (separator == ',')
                {
                    s = s.Replace(".", string.Empty);
                    s = s.Replace(",", decimalSeparator);
                }
                else
                {
                    s = s.Replace(",", string.Empty);
                    s = s.Replace(".", decimalSeparator);
                }
            }
            return Convert.ToDouble(s);
        }

        /// <summary>
        /// Maps a field to the server column id of the matching display name in tbl; the local
        /// column ItemNom always maps to "0". A missing display name is reported through the form
        /// and gives "".
        /// </summary>
        public static string getCdsFieldId(JaltaRio.MainForm parent, string actionName, RapTable tbl, RapField fld)
        {
            if (fld.localName.Equals("ItemNom"))
            {
                return "0";
            }
            else
            {
                if (tbl.findFieldByDisplayName(fld.displayName) == null)
                {
                    parent.reportError("Error in action " + actionName + "\nCan not find column " + fld.displayName + " in table " + tbl.name, "");
                    return "";
                }
                else
                {
                    return tbl.findFieldByDisplayName(fld.displayName).cdsId;
                }
            }
        }

        /// <summary>
        /// Returns the data type listed under fn, or "TEXT" when the object has no such key.
        /// </summary>
        public static string getCdsDataType(JObject dataTypes, string fn)
        {
            if (dataTypes[fn] != null)
            {
                return (string)dataTypes[fn];
            }
            return "TEXT";
        }

        /// <summary>
        /// Resolves the SQL table name in three ways: from a panel action value when useAction is
        /// set (empty if there is no panel), from the server id for offline server tables, and
        /// otherwise from the cleaned tableName. Callers such as createLocalTable and
        /// tableExistsWithData skip their work when this returns "".
        /// </summary>
        public static string getTableName(RapTable tbl, AppPanel appPanel)
        {
            if (tbl.useAction)
            {
                if (appPanel != null)
                {
                    return appPanel.getActionValue(tbl.actionValue);
                }
                else
                {
                    return "";
                }

            }
            else
            {
                if ((tbl.tableType == RapTable.TABLE_TYPE_TO_SERVER || tbl.tableType == RapTable.TABLE_TYPE_FROM_SERVER)
                    && tbl.offline)
                {
                    // Backticks quote the id as a SQLite identifier, so ids that are not valid
                    // bare names still work in SELECT, DROP and CREATE statements.
                    return "`" + tbl.cdsId + "`";
                }
                else
                {
                    return tbl.tableName;
                }
            }
        }


        /// <summary>
        /// A localName match anywhere in the list beats a displayName match: with fields (local
        /// "A", display "B") and (local "B", display "C"), searching "B" returns index 1, not 0. It
        /// returns -1 when neither name matches.
        /// </summary>
        public static int findFieldIndex(string name, List<RapField> fields)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].localName.Equals(name))
                {
                    return i;
                }
            }
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].displayName.Equals(name))
                {
                    return i;
                }
            }
            return -1;
        }

        public static string getScriptCds(string script, Action a, JaltaRio.MainForm parent, List<RapField> fields)
        {
            string s = script;
            string st = s;
            // st is a scratch copy used only to find the next placeholder; each one found is
            // removed from st and replaced in s. Both Replace calls act on every occurrence, so a
            // placeholder repeated in the script is handled once. Every '[' needs a later ']', or
            // Substring gets a negative length and throws.
            while (st.IndexOf("[") > -1)
            {
                int start = st.IndexOf("[");
                int end = st.IndexOf("]");
                string var = st.Substring(start, end - start + 1);
                if (var.StartsWith("[@"))
                {
                    st = st.Replace(var, "");
                    // Strips "[@" and "]": "[@Qty]" has length 6, so Substring(2, 3) gives "Qty".
                    string fieldName = var.Substring(2, var.Length - 1 - 2);
                    int p = findFieldIndex(fieldName, fields);
                    if (p != -1)
                    {
                        s = s.Replace(var, "[@" + fields[p].displayName + "]");
                    }
                    else
                    {
                        // An unknown column is only reported and its placeholder stays in s
                        // unchanged.
                        parent.reportError("Error in action " + a.getName() + "\nCan not find column " + fieldName, "");
                    }
                }
                else if (var.StartsWith("[?"))
                {
                    st = st.Replace(var, "");
                    string fieldName = parent.activePanel.getActionValue(var.Substring(2, var.Length - 1 - 2));
                    int p = findFieldIndex(fieldName, fields);
                    if (p != -1)
                    {
                        s = s.Replace(var, "[@" + fields[p].displayName + "]");
                    }
                    else
                    {
                        parent.reportError("Error in action " + a.getName() + "\nCan not find column " + fieldName, "");
                    }
                }
                else
                {
                    st = st.Replace(var, "");
                    string variable = var.Substring(1, var.Length - 1 - 1);
                    // A plain "[var]" is filled with the active panel's current value for var.
                    s = s.Replace(var, parent.activePanel.getActionValue(variable));
                }

            }
            return s;
        }

        /// <summary>
        /// Parses a date with any separator by locating its two separators and guessing the field
        /// order. A four-digit number (above 1000) fixes where the year is, a value above 12 fixes
        /// the day, and only ambiguous cases fall back to the order of d, M and y in the culture's
        /// short date pattern.
        /// </summary>
        public static DateTime SmartStrToDate(string s)
        {
            char separator = '\0';
            int fpp = 0;
            int spp = 0;
            string rd = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            int posD = rd.IndexOf("d");
            int posM = rd.IndexOf("M");
            int posY = rd.IndexOf("y");
            // The first non-digit becomes the separator and the second occurrence of that same
            // character ends the middle number; other non-digits are ignored. Fewer than two such
            // separators throws.
            for (int i = 0; i < s.Length; i++)
            {
                if (!Char.IsDigit(s[i]))
                {
                    if (fpp == 0)
                    {
                        fpp = i;
                        separator = s[i];
                    }
                    else if (spp == 0 && s[i] == separator)
                    {
                        spp = i;
                    }
                }
            }
            if (fpp == 0 || spp == 0)
            {
                throw new Exception("Cannot find two separators in the string.");
            }

            int n1 = Convert.ToInt32(s.Substring(0, fpp));
            int n2 = Convert.ToInt32(s.Substring(fpp + 1, spp - fpp - 1));
            int n3 = Convert.ToInt32(s.Substring(spp + 1, s.Length - spp - 1));
            int d = 0;
            int m = 0;
            int y = 0;
            // A leading year means year, month, day order, with no check against the culture.
            if (n1 > 1000)
            {
                y = n1;
                m = n2;
                d = n3;
            }
            else if (n3 > 1000)
            {
                y = n3;
                // With the year last, a middle number above 12 can only be a day, so the first is
                // the month; a first number above 12 is likewise the day.
                if (n2 > 12)
                {
                    d = n2;
                    m = n1;
                }
                else if (n1 > 12)
                {
                    d = n1;
                    m = n2;
                }
                else
                {
                    // Both leading numbers are 12 or less, so the culture pattern decides which
                    // one is the day; if the pattern starts with the year, the first number is
                    // taken as the month.
                    if (posD < posM && posD < posY)
                    {
                        d = n1;
                        m = n2;
                        y = n3;
                    }
                    else if (posM < posD && posM < posY)
                    {
                        d = n2;
                        m = n1;
                        y = n3;
                    }
                    else
                    {
                        d = n2;
                        m = n1;
                    }
                }
            }
            else
            {

                // No four-digit year, so all three positions come from the culture pattern, and
                // the year is two digits.
                if (posD < posM && posD < posY)
                {
                    d = n1;
                    m = n2;
                    y = n3;
                }
                else if (posM < posD && posM < posY)
                {
                    d = n2;
                    m = n1;
                    y = n3;
                }
                else
                {
                    d = n3;
                    m = n2;
                    y = n1;
                }
                // Two-digit years pivot at 50: 49 becomes 2049 and 50 becomes 1950.
                if (y < 50)
                {
                    y = 2000 + y;
                }
                else
                {
                    y = 1900 + y;
                }
            }
            // DateTime throws ArgumentOutOfRangeException if the chosen month or day is out of
            // range.
            return new DateTime(y, m, d);
        }

        public static string getScriptSql(string script, Action a, JaltaRio.MainForm parent, List<RapField> fields)
        {
            string s = script;
            string st = s;
            while (st.IndexOf("[") > -1)
            {
                int start = st.IndexOf("[");
                int end = st.IndexOf("]");
                string var = st.Substring(start, end - start + 1);
                if (var.StartsWith("[@"))
                {
                    st = st.Replace(var, "");
                    string fieldName = var.Substring(2, var.Length - 1 - 2);
                    // ItemNom and "Row Number" both map straight to the table's ItemNom primary
                    // key column, which is not in the field list.
                    if (fieldName.Equals("ItemNom") || fieldName.Equals("Row Number"))
                    {
                        s = s.Replace(var, "ItemNom");
                    }
                    else
                    {
                        int p = findFieldIndex(fieldName, fields);
                        if (p != -1)
                        {
                            s = s.Replace(var, fields[p].localName);
                        }
                        else
                        {
                            parent.reportError("Error in action " + a.getName() + "\nCan not find column " + fieldName, "");
                        }
                    }
                }
                else
                {
                    st = st.Replace(var, "");
                    string variable = var.Substring(1, var.Length - 1 - 1);
                    s = s.Replace(var, parent.activePanel.getActionValue(variable));
                }
            }
            // " ++ " is rewritten as SQLite's string concatenation operator, so "[@A] ++ [@B]"
            // turns into "colA || colB". The match needs spaces on both sides.
            return s.Replace(" ++ ", " || ");
        }

        /// <summary>
        /// True only for the built-in integer and floating-point type codes; bool, char, DateTime
        /// and string give false, and so does a nullable such as int?, whose type code is Object.
        /// </summary>
        public static bool IsNumericType(Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.SByte:
                case TypeCode.Single:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }


        /// <summary>
        /// Writes every row of the table to fileName, overwriting it, with a header of column
        /// names; the header is written even when there are no rows.
        /// </summary>
        public static void dumpLocalTable(JaltaRio.MainForm parent, AppPanel appPanel, RapTable tbl, string fileName)
        {
            string tableName = getTableName(tbl, appPanel);
            SQLiteCommand sql = new SQLiteCommand("SELECT * FROM " + tableName, parent.DBConnection);
            SQLiteDataReader reader = sql.ExecuteReader();

            using (StreamWriter outfile = new StreamWriter(fileName, false))
            {
                string file = "";
                string sep = "";
                // Columns start at index 2 to skip ItemNom and the marker column that
                // createLocalTable puts first and second.
                for (int i = 2; i < reader.FieldCount; i++)
                {
                    file += sep + reader.GetName(i);
                    sep = tbl.delimiter;
                }
                outfile.WriteLine(file);
                while (reader.Read())
                {
                    file = "";
                    sep = "";
                    for (int i = 2; i < reader.FieldCount; i++)
                    {

                        string fieldName = reader.GetName(i);
                        // With unique column names this lookup returns i itself. Values are
                        // written with ToString, so NULL becomes an empty string, and the
                        // delimiter is written between values without quoting.
                        int columnIndex = colIndex(reader, fieldName);
                        file += sep + reader.GetValue(columnIndex).ToString();
                        sep = tbl.delimiter;
                    }
                    outfile.WriteLine(file);
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Appends the table's rows to fileName in the order of tbl.fields, read by local column
        /// name, so the output holds only the defined fields and not the DB's column order.
        /// </summary>
        public static void exportLocalTable(JaltaRio.MainForm parent, AppPanel appPanel, RapTable tbl, string fileName,
            bool withHeader, bool overwrite)
        {
            string tableName = getTableName(tbl, appPanel);

            SQLiteCommand sql = new SQLiteCommand("SELECT * FROM " + tableName, parent.DBConnection);
            SQLiteDataReader reader = sql.ExecuteReader();
            // When overwrite is set, the old file is deleted so the append below starts a new file
            // and a header can be written again.
            if (overwrite && File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            // Checked after the delete: the header goes out only when the file is new and
            // withHeader is set, so repeated appends never repeat the header.
            bool fileExisted = File.Exists(fileName);
            using (StreamWriter outfile = new StreamWriter(fileName, true))
            {
                string file = "";
                string sep = "";
                if (!fileExisted && withHeader)
                {
                    for (int i = 0; i < tbl.fields.Count; i++)
                    {
                        file += sep + tbl.fields[i].displayName;
                        sep = tbl.delimiter;
                    }
                    outfile.WriteLine(file);
                }
                while (reader.Read())
                {
                    file = "";
                    sep = "";
                    for (int i = 0; i < tbl.fields.Count; i++)
                    {
                        string fieldName = tbl.fields[i].localName;
                        int columnIndex = colIndex(reader, fieldName);
                        file += sep + reader.GetValue(columnIndex).ToString();
                        sep = tbl.delimiter;
                    }
                    outfile.WriteLine(file);
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Recreates the table: it optionally dumps the current content to exportFileName, drops
        /// the table, then creates ItemNom, a VARCHAR(1) column named after tbl.tableName and one
        /// column per field, followed by the indexes. tableStructOk expects exactly this column
        /// layout.
        /// </summary>
        public static void createLocalTable(JaltaRio.MainForm parent, AppPanel appPanel, RapTable tbl, string exportFileName)
        {
            string tableName = getTableName(tbl, appPanel);
            if (!tableName.Equals(""))
            {
                // The dump runs before the DROP, so the old rows are saved to the file before they
                // are lost.
                if (!exportFileName.Equals(""))
                {
                    dumpLocalTable(parent, appPanel, tbl, exportFileName);
                }
                // The DROP fails when the table does not exist yet, and that error is ignored so
                // creation can go on.
                try
                {
                    SQLiteCommand dropPrevious = new SQLiteCommand("DROP TABLE " + tableName, parent.DBConnection);
                    dropPrevious.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                try
                {
                    // ItemNom as an integer primary key is SQLite's rowid alias, so a row inserted
                    // without it gets the next number.
                    string cm = "CREATE TABLE " + tableName + " (ItemNom integer primary key," + tbl.tableName + " VARCHAR(1)";

                    for (int i = 0; i < tbl.fields.Count; i++)
                    {
                        string sqlFieldType = tbl.fields[i].dataType;
                        // Only the exact type "Text" gets NOCASE collation when the table is
                        // case-insensitive, so comparisons and the indexes on those columns ignore
                        // ASCII case.
                        if (sqlFieldType.Equals("Text") && tbl.caseInsensitive)
                        {
                            sqlFieldType += " collate nocase";
                        }
                        cm = cm + ", " + tbl.fields[i].localName + " " + sqlFieldType;
                    }
                    cm = cm + ")";
                    SQLiteCommand Command = new SQLiteCommand(parent.DBConnection);
                    Command.CommandText = cm;
                    Command.ExecuteNonQuery();
                    // primaryKey is placed raw inside the parentheses, so it can name one column
                    // or a comma-separated list; the UNIQUE index makes inserts with a duplicate
                    // key fail.
                    if (!tbl.primaryKey.Equals(""))
                    {
                        cm = "CREATE UNIQUE INDEX idx_" + tableName + "_1 ON " + tableName +
                               " (" + tbl.primaryKey + ")";
                        Command.CommandText = cm;
                        Command.ExecuteNonQuery();
                    }
                    // One plain index per field flagged isIndex, named from the table and column
                    // so the names do not clash.
                    for (int i = 0; i < tbl.fields.Count; i++)
                    {
                        if (tbl.fields[i].isIndex)
                        {
                            cm = "CREATE INDEX idx_" + tableName + "_" + tbl.fields[i].localName + " ON " + tableName +
                                " (" + tbl.fields[i].localName + ")";
                            Command.CommandText = cm;
                            Command.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// True only when the table resolves to a name and COUNT(*) is above zero; a missing table
        /// makes the query throw, which is caught as false.
        /// </summary>
        public static bool tableExistsWithData(JaltaRio.MainForm parent, RapTable tbl, AppPanel appPanel)
        {
            string tableName = DorsatecUtils.getTableName(tbl, appPanel);
            if (!tableName.Equals(""))
            {
                try
                {
                    SQLiteCommand sql = new SQLiteCommand("SELECT COUNT(*) AS MyCount FROM " + tableName, parent.DBConnection);
                    SQLiteDataReader reader = sql.ExecuteReader();
                    try
                    {
                        if (reader.Read())
                        {
                            return reader.GetInt32(0) > 0;
                        }
                        return false;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }


        /// <summary>
        /// Matches on the definition's name (as in item 0 of the properties), not the SQL
        /// tableName; the first match wins and null means none.
        /// </summary>
        public static RapTable findTable(string name, List<RapTable> tablesList)
        {
            for (int i = 0; i < tablesList.Count; i++)
            {
                if (tablesList[i].name.Equals(name))
                {
                    return tablesList[i];
                }
            }
            return null;
        }

        public static bool tableStructOk(JaltaRio.MainForm parent, RapTable tbl, AppPanel appPanel)
        {
            string tableName = getTableName(tbl, appPanel);
            try
            {
                SQLiteCommand sql = new SQLiteCommand("PRAGMA TABLE_INFO('" + tableName + "')", parent.DBConnection);
                SQLiteDataReader reader = sql.ExecuteReader();
                try
                {
                    int i = 0;
                    while (reader.Read())
                    {
                        NameValueCollection values = reader.GetValues();
                        if (i == 0)
                        {
                            if (!values.Get("name").Equals("ItemNom"))
                            {
                                return false;
                            }
                        }
                        else if (i == 1)
                        {
                            if (!values.Get("name").Equals(tbl.tableName))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // More columns than the definition has fields is a mismatch, and
                            // checking here keeps tbl.fields[i - 2] in range.
                            if (i - 2 > tbl.fields.Count - 1)
                            {
                                return false;
                            }
                            string localName = tbl.fields[i - 2].localName;
                            string dataType = tbl.fields[i - 2].dataType;
                            if (!values.Get("name").Equals(localName) || !values.Get("type").Equals(dataType, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }
                        i++;
                    }
                    if (tbl.fields.Count + 2 != i)
                    {
                        return false;
                    }
                    return true;
                }
                finally
                {
                    reader.Close();
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and returns it Base64-encoded, so the text is about
        /// four thirds of the file's size.
        /// </summary>
        public static string fileToBase64(string fileName)
        {
            FileStream fs = new FileStream(fileName, FileMode.Open);
            Byte[] buf = new Byte[fs.Length];
            fs.Read(buf, 0, (int)fs.Length);
            fs.Close();
            return Convert.ToBase64String(buf);
        }

        /// <summary>
        /// Pulls a table from the sync server in chunks: it sends "csv" requests with the server's
        /// last offset until a chunk comes back empty or the offset returns to 0, then confirms the
        /// checksum with a "crc" request. It returns "" on success, or the server's error, a count
        /// mismatch message or an exception message.
        /// </summary>
        public static string downloadTable(JaltaRio.MainForm parent, AppPanel appPanel, string syncServer, RapTable tbl)
        {
            bool first = true;
            int excludeFirst = 0;
            string fileCheckSum = "";
            int force = 0;
            // force = 1 asks the server for the full data, here because the table does not exist
            // yet.
            if (!parent.tableExists(DorsatecUtils.getTableName(tbl, appPanel)))
                force = 1;
            string key = setting.ActivationKey;
            try
            {
                // The first pass always runs; later passes run only while the server returns a
                // nonzero offset to continue from.
                while (excludeFirst > 0 || first)
                {
                    if (first && force == 0)
                    {
                        // An existing but empty table also forces a full download. This check uses
                        // a null panel, so a table named through a panel action value is looked up
                        // without that value.
                        SQLiteCommand sql = new SQLiteCommand("SELECT * FROM " + DorsatecUtils.getTableName(tbl, null), parent.DBConnection);
                        SQLiteDataReader reader = sql.ExecuteReader();
                        try
                        {
                            if (!reader.Read())
                            {
                                force = 1;
                            }
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }
                    first = false;
                    JObject o = new JObject();
                    o.Add("cmd", "csv");
                    o.Add("srv", JaltaRio.MainForm.REQUIRED_SERVER_VERSION);
                    o.Add("key", key);
                    o.Add("appid", setting.AppID);
                    o.Add("client", "CE");
                    o.Add("ver", JaltaRio.MainForm.VERSION);
                    o.Add("app", setting.App);
                    o.Add("filename", tbl.name);
                    if (appPanel != null)
                    {
                        o.Add("msg", appPanel.serverMessage);
                    }
                    else
                    {
                        o.Add("msg", "");
                    }
                    // The request carries the current offset, the force flag and the panel's
                    // server message (empty without a panel), along with the key and app identity
                    // from the settings.
                    o.Add("offset", excludeFirst);
                    o.Add("force", force);
                    // HttpRequest's own failures arrive as {"error": ...}, so they go through the
                    // same error check as server-reported errors.
                    JObject r = JObject.Parse(HttpRequest(syncServer, o.ToString()));
                    if (!((string)r["error"]).Equals(""))
                    {
                        return (string)r["error"];
                    }
                    else
                    {
                        fileCheckSum = (string)r["filechecksum"];
                        // "\r\n" is turned into "\r" before splitting, so both line endings count
                        // once and a trailing line break adds no empty line.
                        List<string> l = DorsatecUtils.getList3(((string)r["data"]).Replace("\r\n", "\r"), "\r");
                        if (l.Count > 0)
                        {
                            int skipLines = 0;
                            // The line count must equal the server's "count"; with "a\rb\r" and
                            // count 2 the chunk is accepted, while any other count stops the
                            // download with the checksum message.
                            if (l.Count != (int)r["count"])
                            {
                                return "Checksum error at " + tbl.name;
                            }
                            else if (excludeFirst == 0)
                            {
                                // On the first chunk, append "0" means the server sends a full
                                // replacement: the table is recreated empty and, for tables with a
                                // header, the first line is skipped.
                                if (((string)r["append"]).Equals("0"))
                                {
                                    createLocalTable(parent, appPanel, tbl, "");
                                    if (tbl.hasHeader)
                                    {
                                        skipLines = 1;
                                    }
                                }
                            }
                            // Only the first chunk can hold the header; later chunks are imported
                            // from their first line.
                            if (excludeFirst == 0)
                            {
                                parent.importRecords(tbl, l, skipLines);
                            }
                            else
                            {
                                parent.importRecords(tbl, l, 0);
                            }
                            // The server's offset drives the loop: a nonzero value asks for the
                            // next chunk, and 0 ends it.
                            excludeFirst = (int)r["offset"];
                        }
                        else
                        {
                            excludeFirst = 0;
                        }
                    }
                }
                // The confirmation is sent only after a finished pass and when the server gave a
                // file checksum.
                if (excludeFirst == 0 && fileCheckSum.Length > 0)  // Skip this if there is nothing in fileCheckSum
                {
                    JObject o = new JObject();
                    o.Add("cmd", "crc");
                    o.Add("srv", JaltaRio.MainForm.REQUIRED_SERVER_VERSION);
                    o.Add("key", key);
                    o.Add("appid", setting.AppID);
                    o.Add("client", "CE");
                    o.Add("ver", JaltaRio.MainForm.VERSION);
                    o.Add("app", setting.App);
                    o.Add("filename", tbl.name);
                    o.Add("filechecksum", fileCheckSum);
                    if (appPanel != null)
                    {
                        o.Add("msg", appPanel.serverMessage);
                    }
                    else
                    {
                        o.Add("msg", "");
                    }
                    // The reply to the confirmation is not read, so its failure does not change
                    // the return value.
                    HttpRequest(syncServer, o.ToString());
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Asks the HAL for the device ID structure and formats it as one hex string, or returns ""
        /// when the call fails.
        /// </summary>
        public static string GetDeviceID()
        {
            // This method determines the ID of this device.
            byte[] outputBuffer = new byte[256];
            int outputBufferSize = outputBuffer.Length;
            int bytesReturned = 0;

            bool fRes = KernelIoControl(IOCTL_HAL_GET_DEVICEID,
                                        IntPtr.Zero, 0,
                                        outputBuffer, outputBufferSize,
                                        ref bytesReturned);

            if (fRes)
            {
                // Three 32-bit values read at fixed offsets 4, 12 and 16: the first is the offset
                // of the leading block formatted below, and the next two give the offset and byte
                // length of the ID bytes appended after it.
                int nPreSize = BitConverter.ToInt32(outputBuffer, 4);
                int nDevidOffset = BitConverter.ToInt32(outputBuffer, 12);
                int nDevidSize = BitConverter.ToInt32(outputBuffer, 16);

                // The leading block becomes four hex groups of 8, 4, 4 and 4 digits, each followed
                // by '-', and then every ID byte is added as two hex digits, so 16 ID bytes add 32
                // characters.
                StringBuilder sbDevId = new StringBuilder();

                // First Append PreSize
                sbDevId.Append(string.Format("{0:X8}-{1:X4}-{2:X4}-{3:X4}-",
                                     BitConverter.ToInt32(outputBuffer, nPreSize),
                                     BitConverter.ToInt16(outputBuffer, nPreSize + 4),
                                     BitConverter.ToInt16(outputBuffer, nPreSize + 6),
                                     BitConverter.ToInt16(outputBuffer, nPreSize + 8)));

                // Now Append Device Id
                for (int i = nDevidOffset; i < nDevidOffset + nDevidSize; i++)
                    sbDevId.Append(string.Format("{0:X2}", outputBuffer[i]));

                // Reads nothing from the buffer outside the offsets it reported itself.
                return sbDevId.ToString();
            }
            else
            {
                return "";
            }
        }
    }
}
