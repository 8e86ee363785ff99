/*
 * Holds a fixed client name and colour values as static fields shared across the app.
 */
using System.Drawing;

namespace Dorsatec
{
    class ClientConsts
    {
        public static string client = "Dorsatec";

        public static Color backgroundColor = System.Drawing.Color.FromArgb(48, 0, 70);
        public static Color buttonColor = System.Drawing.Color.FromArgb(127, 0, 110);
        public static Color splashColor = System.Drawing.Color.FromArgb(0, 0, 0);

        public ClientConsts() { }
    } ;
}
