/*
 * A plain data holder with four public fields and no behaviour or validation.
 */
using System;
using System.Windows.Forms;
using RPNExpression;
using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    class SplitField
    {
        public String Name;
        public String Separator;
        public Boolean Dec;
        public Boolean Del;
    }
}
