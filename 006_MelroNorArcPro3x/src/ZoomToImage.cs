/*
 * Ribbon button that zooms the active map to the stored extent of the one selected layer, plus a
 * helper that turns its enabling state on or off. The lookup and the zoom run on the Pro worker
 * thread. With no active view, no single selected layer or no stored extent, the click does
 * nothing.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace MelroNor
{
    // "Zoom to Image": zooms to the stored footprint extent of the one selected imagery layer.
    internal class ZoomToImage : Button
    {
        protected override async void OnClick()
        {
            await QueuedTask.Run(() =>
            {
                var selectedLayers = MapView.Active?.GetSelectedLayers();
                if (selectedLayers == null || selectedLayers.Count != 1)
                    return;

                Envelope extent = ImageStream.GetStoredImageExtent(selectedLayers[0]);
                if (extent != null)
                    MapView.Active.ZoomTo(extent);
            });
        }

        public static void ToggleZoomToImageBtnState(bool enabled)
        {
            if (enabled)
            {
                FrameworkApplication.State.Activate("zoom_to_image_btn_state");
            }
            else
            {
                FrameworkApplication.State.Deactivate("zoom_to_image_btn_state");
            }
        }
    }
}
