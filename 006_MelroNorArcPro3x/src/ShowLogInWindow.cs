using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    /// <summary>
    /// The MelroNor_LogInWindow button: opens the login window when logged out, logs out when logged in.
    /// </summary>
    internal class ShowLogInWindow : Button
    {
        private LogInWindow _loginwindow = null;

        protected override void OnClick()
        {
            // While logged in, this button logs out and never opens the window.
            if (Module1.LoggedIn)
            {
                LogInWindowViewModel.Logout();
                return;
            }
            //already open?
            if (_loginwindow != null)
                return;
            _loginwindow = new LogInWindow();
            _loginwindow.Owner = FrameworkApplication.Current.MainWindow;
            // Clearing the field on close lets the next click open a new login window.
            _loginwindow.Closed += (o, e) => { _loginwindow = null; };
            _loginwindow.Show();
        }
    }
}
