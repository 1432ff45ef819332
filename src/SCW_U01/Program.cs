/*
 * Starts the Windows Forms application on its STA thread: it turns on visual styles and GDI text
 * rendering before any window exists, then runs MainForm until that form closes.
 */
using System;
using System.Windows.Forms;

namespace SCW_U01
    {
    static class Program
        {
        [STAThread]
        static void Main()
            {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            }
        }
    }
