namespace OleDbHelper
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// The main window of a running process, as the owner of a dialog.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        public WindowWrapper(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            // Zero when no process has this name. When several match, the first one's handle is
            // used, even if that handle is zero.
            Handle = processes.Select(x => x.MainWindowHandle).FirstOrDefault();
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }

        public IntPtr Handle { get; }
    }
}
