using System.Windows;
using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// Login window (LogInWindowViewModel), opened by the MelroNor_LogInWindow button.
    /// </summary>
    public partial class LogInWindow : ArcGIS.Desktop.Framework.Controls.ProWindow
    {
        public LogInWindow()
        {
            InitializeComponent();
            // The view model closes the window through CloseAction, so it holds no reference to
            // the window.
            DataContext = new LogInWindowViewModel { CloseAction = Close };
        }

        // PasswordBox.Password can't be bound; hand it to the view model as it changes.
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Password is static, so the value outlives this window until Logout clears it.
            LogInWindowViewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}
