/*
 * Ribbon button that opens one projects window owned by the Pro main window. The field holds the
 * open window and is cleared on Closed, so a click while the window is open does nothing.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    /// <summary>
    /// Opens the projects window (ProjectsViewModel).
    /// </summary>
    internal class ShowProjectsWindow : Button
    {
        private ProjectsWindow _projectswindow = null;

        protected override void OnClick()
        {
            //already open?
            if (_projectswindow != null)
                return;
            _projectswindow = new ProjectsWindow();
            _projectswindow.Owner = FrameworkApplication.Current.MainWindow;
            _projectswindow.Closed += (o, e) => { _projectswindow = null; };
            _projectswindow.Show();
        }
    }
}
