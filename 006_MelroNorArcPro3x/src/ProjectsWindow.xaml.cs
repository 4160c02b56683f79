namespace MelroNor
{
    /// <summary>
    /// Lists the account's published projects (ProjectsViewModel) and loads the selected one.
    /// </summary>
    public partial class ProjectsWindow : ArcGIS.Desktop.Framework.Controls.ProWindow
    {
        public ProjectsWindow()
        {
            InitializeComponent();
            // The view model loads the account's published projects and the selected project.
            DataContext = new ProjectsViewModel();
        }
    }
}
