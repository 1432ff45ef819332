/*
 * Starts the Windows Forms app and runs MainForm's message loop until that form closes.
 */
using System;
using System.Windows.Forms;

namespace WELMETIX
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
