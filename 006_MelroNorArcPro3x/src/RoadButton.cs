/*
 * A button that fetches road and building change polygons for the visible map area. It refuses at
 * scales coarser than 1:500,000, builds a WGS84 bounding box string from the current extent on the
 * MCT, and passes it to RoadsBuildings while a progress dialog is shown.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Dialogs;
using System.Windows;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace MelroNor
{
    internal class RoadButton : Button
    {
        protected override async void OnClick()
        {
            double currentScale = MapView.Active.Camera.Scale;
            // Scale is the denominator, so 1:1,000,000 gives 1000000 > 500000 and is rejected,
            // while 1:250,000 proceeds.
            if (currentScale > 500000)
            {
                MessageBox.Show("For Roads and Buildings, please zoom in past 1:500,000.", "Extent error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string bbox = await BoundingBox();
            // An empty string is returned when BoundingBox finds no active map view, and then
            // nothing is requested.
            if (bbox != "")
            {
                var progressDialog = new ProgressDialog("Getting building and road change polygons Please Wait...", false);
                progressDialog.Show();
                await RoadsBuildings.GetChangeRoadFeature(bbox);
                progressDialog.Hide();
            }
        }

        public async Task<string> BoundingBox()
        {
            return await QueuedTask.Run(() =>
            {
                string boundsAsString = "";


                var mapView = MapView.Active;
                if (mapView == null) return boundsAsString;

                Envelope mapExtent = mapView.Extent;
                // Projecting to WKID 4326 puts the box in longitude/latitude degrees whatever the
                // map's own spatial reference is.
                var destSr = SpatialReferenceBuilder.CreateSpatialReference(4326);
                Envelope projectedExtent = GeometryEngine.Instance.Project(mapExtent, destSr) as Envelope;
                var xmin = projectedExtent.XMin;
                var ymin = projectedExtent.YMin;
                var xmax = projectedExtent.XMax;
                var ymax = projectedExtent.YMax;
                // Invariant culture keeps a dot as the decimal mark, giving for example "10.5,
                // 59.9, 10.8, 60.1" in xmin, ymin, xmax, ymax order; a comma-decimal culture would
                // blur into the separators.
                return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{xmin}, {ymin}, {xmax}, {ymax}");
            });
        }



    }
}
