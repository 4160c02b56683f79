/*
 * Map tool that, on a left click, projects the clicked point to Web Mercator (WKID 3857). If the
 * view is at 1:100,000 or closer, it passes that point and a sublayer name to Module1.Callpcmapi,
 * once for each visible matching WMS layer. OnToolMouseDown marks left clicks as handled so that
 * the framework then calls HandleMouseDownAsync. The click coordinates and sublayer name travel
 * through static fields, so pcmLayerName must be set before callpcmservice runs.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using System.Linq;
using System;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Linq.Expressions;
using System.Text.Json;
using JpegLibrary;
using System.Windows.Documents;


namespace MelroNor
{
    internal class PCMIdentify : ArcGIS.Desktop.Mapping.MapTool
    {
        public static string pcmBaseURL = "https://api.dorlavan.com/analytics/v1/vector/change-detection/Dorlavan/ows?";
        public static string pcmLayerName = "";

        public static double xPoint, yPoint;
        /// <summary>
        /// This is the largest scale denominator allowed: a view at 1:50,000 passes, while one at
        /// 1:150,000 is refused.
        /// </summary>
        public const double PCMIdentifyScaleThreshold = 100000.0;

        protected override void OnToolMouseDown(ArcGIS.Desktop.Mapping.MapViewMouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Marking the event handled is what makes the framework invoke HandleMouseDownAsync;
            // clicks with other buttons return first and stay unhandled.
            e.Handled = true;
            return;
        }



        protected override async Task HandleMouseDownAsync(ArcGIS.Desktop.Mapping.MapViewMouseButtonEventArgs e)
        {
            // ClientToMap and Project must run on the MCT, hence QueuedTask.Run; the point's
            // extent is projected so that its corner coordinates can be read afterwards.
            var geoEnv = await QueuedTask.Run( () =>
            {
                //Project the mouse click point to Web Mercator
                var mapPoint = ArcGIS.Desktop.Mapping.MapView.Active.ClientToMap(e.ClientPoint);
                SpatialReference sr = SpatialReferenceBuilder.CreateSpatialReference(3857);
                Envelope clickExtent = (Envelope)GeometryEngine.Instance.Project(mapPoint.Extent, sr);
                return clickExtent;
            });

            try
            {

                var map = ArcGIS.Desktop.Mapping.MapView.Active.Map;
                bool checkScale = IsWithinIdentifyScale();

                if (checkScale == true)
                {
                    foreach (WMSLayer wmsLyr in map.GetLayersAsFlattenedList().OfType<WMSLayer>())
                    {
                        // A prefix match means any WMS layer whose URL starts with the base
                        // address qualifies, whatever query parameters follow it.
                        if (wmsLyr.URL.StartsWith(pcmBaseURL))
                        {

                            //check if change layer is checked
                            bool changeLayerVisible = wmsLyr.Layers[0].IsVisible;
                            if (changeLayerVisible == true)
                            {

                                bool wmsLayerVisible = wmsLyr.IsVisible;
                                if (wmsLayerVisible == true)
                                {
                                    pcmLayerName = wmsLyr.Layers[0].Name.ToString();
                                    if (pcmLayerName != "")
                                    {
                                        // This runs once for each qualifying layer, so several
                                        // visible matching layers lead to several API calls for
                                        // one click.
                                        await callpcmservice(geoEnv);
                                    }

                                }

                            }

                        }

                    }
                }
                else
                {
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("To use the CM Identify tool you must be at a scale lower than 1:100,000", "Not zoomed in enough", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "Could not get CM metadata, please try again. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "CM service metadata error", MessageBoxButton.OK, MessageBoxImage.Error); 
            }
        }


        //This function calls the change monitoring service at the clicked point
        public async Task callpcmservice(Envelope geoEnv)
        {
            // A point's extent has equal min and max corners, so XMin and YMin are the clicked
            // point's Web Mercator coordinates.
            yPoint = geoEnv.YMin;
            xPoint = geoEnv.XMin;
            Module1.Callpcmapi(xPoint, yPoint, pcmLayerName);

        }

        public bool IsWithinIdentifyScale()
        {
            //Get the scale of MapView
            MapView mapView = ArcGIS.Desktop.Mapping.MapView.Active;

            if (mapView.Camera != null)
            {
                return mapView.Camera.Scale <= PCMIdentifyScaleThreshold;
            }

            // Without a camera the scale is unknown, so the click is treated as too far out and
            // the caller shows the warning.
            return false;
        }
    }
}
