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
            Handle = Process.GetProcessesByName(processName).Select(x => x.MainWindowHandle).FirstOrDefault();
        }

        public IntPtr Handle { get; }
    }
}
