/*
 * A plain data holder describing one field. All members are public and set by callers, and isIndex
 * defaults to false.
 */
using System.Windows.Forms;

namespace Dorsatec
{
    public class RapField
    {
        public bool enabled;
        public string displayName;
        public string localName;
        public string actionName;
        public string cdsId;
        public string dataType;
        public int size;
        public bool isIndex = false;

        public RapField() { }
    }
}
