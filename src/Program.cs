/*
 * Starts the Windows Forms message loop on MainForm, with text rendering set before any window
 * exists.
 */
using System;
using System.Windows.Forms;

using OTPTool.frontend;

namespace OTPTool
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
