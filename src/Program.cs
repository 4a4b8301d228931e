/*
 * Starts the program only if no other instance runs, shows the main window, and releases the
 * single-instance hold once the window closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// the application guid that SingleInstanceApp reads
[assembly: Guid("ad7e33d0-0a14-4774-9a66-9e16d0b7eba3")]

namespace cpumeter0
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // A later start returns here without showing a window.
            if (!SingleInstanceApp.StartAndCheckIfWeCanRun())
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.Run(new MainForm());

            SingleInstanceApp.Stop();
        }
    }
}
