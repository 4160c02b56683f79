using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;

namespace MelroNor
{
    /// <summary>
    /// Opens the raster analytics window (RasterAnalyticsViewModel) for the selected imagery layer
    /// (enabled by exploit_btn_state while exactly one streaming or archive image layer is selected).
    /// </summary>
    internal class ShowRasterAnalyticsWindow : Button
    {
        private RasterAnalyticsWindow _rasteranalyticswindow = null;

        protected override void OnClick()
        {
            //already open?
            if (_rasteranalyticswindow != null)
                return;
            var selectedLayers = MapView.Active?.GetSelectedLayers();
            // With no active map view, or with zero or several selected layers, nothing opens and
            // the field stays null. The next click tries again.
            if (selectedLayers == null || selectedLayers.Count != 1)
                return;
            _rasteranalyticswindow = new RasterAnalyticsWindow();
            _rasteranalyticswindow.Owner = FrameworkApplication.Current.MainWindow;
            // Clearing the field on close lets the next click open a window for whatever layer is
            // selected then.
            _rasteranalyticswindow.Closed += (o, e) => { _rasteranalyticswindow = null; };
            _rasteranalyticswindow.Show();
            // The layer is named after the image (sensor-date-id); the view model looks up its bands.
            ((RasterAnalyticsViewModel)_rasteranalyticswindow.DataContext).ImageName = selectedLayers[0].Name;
        }
    }
}
