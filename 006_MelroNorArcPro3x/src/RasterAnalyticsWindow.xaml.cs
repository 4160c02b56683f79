using System;

namespace MelroNor
{
    /// <summary>
    /// Raster analytics form for one image (RasterAnalyticsViewModel).
    /// </summary>
    public partial class RasterAnalyticsWindow : ArcGIS.Desktop.Framework.Controls.ProWindow
    {
        // Set when the form is closed by the add-in (logout, image not found) rather than by the user.
        public static bool LoggingOut = false;

        public RasterAnalyticsWindow()
        {
            InitializeComponent();
            DataContext = new RasterAnalyticsViewModel();
            // OnClosed runs however the window is closed, whether by the user or through
            // CloseExploitForm.
            Closed += OnClosed;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            ExploitImage.ImageIsExploited = false;
            // Closed by the user: hide the analytics picture; logout removes the layer itself.
            if (!LoggingOut)
            {
                ((RasterAnalyticsViewModel)DataContext).ClearTiles();
            }
            // Reset after every close, so the next close by the user clears the tiles again.
            LoggingOut = false;
        }
    }
}
