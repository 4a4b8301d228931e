using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace cpumeter0
{
    public static class SingleInstanceApp
    {
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOW = 5;
        const int SW_RESTORE = 9;

        const int HWND_BROADCAST = 0xffff;

        private static int wndMsg;

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32")]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        static Mutex mutex;

        //
        // get the application guid from the assembly attribute
        //
        private static string GetMyGUID()
        {
            // The assembly containing Program must carry a GuidAttribute, or indexing [0] throws.
            return ((GuidAttribute)typeof(Program).Assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
        }

        public static int ShowMainFormWndMsg
        {
            get { return wndMsg; }
        }

        static int RegisterWndMsg(string fmt, params object[] args)
        {
            return RegisterWindowMessage(string.Format(fmt, args));
        }

        //
        // return true if we're the only instance of this program running, after broadcasting the message to show
        // one of the other instances.
        //
        public static bool StartAndCheckIfWeCanRun()
        {
            //
            // these values are unique to the run-time space of this machine, and used by this program to communicate
            // between its own instances.   They do not conflict with any other programs, and the RegisterWndMsg method
            // returns the same value whenever it is presented the same parameter string.
            //
            wndMsg = RegisterWndMsg("WM_SHOWMAINFORM_{0}", GetMyGUID());
            // The Local\ prefix scopes the mutex to the current session, so instances in other
            // sessions do not block each other.
            string uniqueName = string.Format(@"Local\{0}", GetMyGUID());

            bool createdNew;

            // The mutex is owned from creation until Stop. The static field keeps it referenced
            // for the process lifetime.
            mutex = new Mutex(true, uniqueName, out createdNew);

            if (createdNew == false)
            {
                Process current = Process.GetCurrentProcess();
                string selfpath = Assembly.GetEntryAssembly().Location;
                string progname = Path.GetFileNameWithoutExtension(selfpath);

                // Other instances are found by executable file name, excluding this process.
                foreach (Process process in Process.GetProcessesByName(progname))
                {
                    if (current.Id != process.Id)
                    {
                        // This is broadcast to all top-level windows; the running instance reacts
                        // to wndMsg by showing its form.
                        PostMessage((IntPtr) HWND_BROADCAST, wndMsg, IntPtr.Zero, IntPtr.Zero);
                        SetForegroundWindow(process.MainWindowHandle);
                    }
                }

                return false;
            }
            else
            {
                return true;
            }
        }

        public static void Stop()
        {
            // This must run on the thread that called StartAndCheckIfWeCanRun, and only after it
            // returned true.
            mutex.ReleaseMutex();
        }
    }
}
