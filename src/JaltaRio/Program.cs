/*
 * Starts the Windows Forms application with visual styles and runs the MainForm message loop until
 * that form closes.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("JaltaRio.Tests")]

namespace JaltaRio
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
