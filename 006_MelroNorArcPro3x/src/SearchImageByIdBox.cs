/*
 * Looks up a satellite image by the ID typed into an ArcGIS Pro edit box and places it on the
 * active map inside one named group layer. On Enter, GetFeaturesAttributes decides whether the
 * text is an inventory ID or a feature ID, fetches the feature, and returns four strings
 * (identifier, source or sensor, short date, and "streaming" or "discovery") plus a min/max
 * extent. Streaming results become a filtered WMS layer and the map zooms to the extent. Discovery
 * results are downloaded as a TIFF into a project subfolder and added as a raster layer. The
 * static FeatureIDTrue flag is set during lookup and later read by AddImageWMS, so lookup must
 * come first.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using static MelroNor.ImageStream;

namespace MelroNor
{
    // Extends the EditBox class from ArcGIS.Desktop.Framework.Contracts.
    internal class SearchImageByIdBox : EditBox
    {
        /// <summary>
        /// The group layer is found by exact, case-sensitive match on this name, and the same name
        /// is passed to CreateGroupLayer, so the two always agree.
        /// </summary>
        public static string searchImageryGroupName = "Imagery Search Results";
        /// <summary>
        /// Static state shared across calls: the most recent lookup sets it. It is true only after
        /// the feature-ID path succeeds, and it decides both the identifier returned and the WMS
        /// filter attribute.
        /// </summary>
        public static bool FeatureIDTrue = false;

        public SearchImageByIdBox()
        {
            base.Text = "";
        }

        /// <summary>
        /// Runs when the user presses Enter. The box is cleared after a failed lookup and after a
        /// finished add. A missing project folder returns early and leaves the typed text in place.
        /// </summary>
        protected override async void OnEnter()
        {
            (List<string> catIdName, double[] parsedJsonParts) = await GetFeaturesAttributes(Text);
            // A null list means neither service returned the feature or its JSON could not be
            // parsed. A parse error has already shown its own dialog, so that case shows two
            // messages.
            if (catIdName == null)
            {
                MessageBox.Show("Unable to retrieve image: " + Text);
                Text = "";
                return;
            }

            // Index 3 is the mode string that GetFeaturesAttributes always appends last.
            if (catIdName[3] == "streaming")
            {
                if (GetImageryGroupLayer() == null)
                {
                    // The group must exist before AddImageWMS runs because it reads the group
                    // layer and checks it for duplicates.
                    await QueuedTask.Run(() => Module1.CreateGroupLayer(searchImageryGroupName));
                }

                await QueuedTask.Run(() => AddImageWMS(catIdName, parsedJsonParts));
                await QueuedTask.Run(() => ZoomToExtent(parsedJsonParts));
            }
            else
            {
                if (GetImageryGroupLayer() == null)
                {
                    await QueuedTask.Run(() => Module1.CreateGroupLayer(searchImageryGroupName));
                }
                var projectHomeDir = ArcGIS.Desktop.Core.Project.Current.HomeFolderPath;
                string archivePngDir = "";
                if (projectHomeDir == null)
                {
                    var errMsg = "Could not find ArcPro Project path. Error: \n";
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "Image data error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else
                {
                    // For a home folder of C:\Proj this gives C:\Proj\Archive_Search_PNG_DIR,
                    // where the TIFF is saved.
                    archivePngDir = projectHomeDir + "\\Archive_Search_PNG_DIR";
                }
                await DeleteAndRecreateDirectory(archivePngDir);

                // browseServiceUrl is used as a bare prefix: DownloadTiffFromService appends
                // "image_id=<id>" straight to it, so it must already end where a query value can
                // follow.
                await DownloadTiffFromService(browseServiceUrl, catIdName, archivePngDir);
            }

            Text = "";
        }

        public static async Task<(List<string> extractedValues, double[] extent)> GetFeaturesAttributes(string editBoxText)
        {
            WFSGetFeature featureGetter = new WFSGetFeature();
            dynamic feat = null;
            string streamingOrDiscovery = null;
            //we dont know if streamig or discovery so we need to try both
            // Check if the catalog ID is an inventory ID by simply checking length and possibily the "-inv" suffix
            bool isInventoryID = editBoxText.Trim().Length == 16 || editBoxText.Split('-').Last() == "inv";
            // Classifies the text. Trimmed length 16 or a last dash-separated part of "inv" counts
            // as an inventory ID, so "abc-inv" qualifies. The trim applies only to the length
            // test; the lookups use the text as typed.
            if (isInventoryID)
            {
                // Handle inventory ID fetch logic
                FeatureIDTrue = false;
                // The streaming source is tried first; discovery is queried only when streaming
                // returns null, and its result marks the mode as "discovery".
                var streaming_result = await featureGetter.GetFeatureByCatId(editBoxText, true, false);
                if (streaming_result == null)
                {
                    var discovery_result = await featureGetter.GetFeatureByCatId(editBoxText, false, false);
                    if (discovery_result == null)
                    {
                        return (null, null);
                    }
                    else
                    {
                        feat = discovery_result;
                        streamingOrDiscovery = "discovery";
                    }
                }
                else
                {
                    feat = streaming_result;
                    streamingOrDiscovery = "streaming";
                }
            }
            else
            {
                // Only fetch by feature ID when the ID is not an inventory ID
                try
                {
                    // Any exception from the feature-ID fetch counts as not found, so the caller
                    // sees the same null pair as a miss.
                    feat = await featureGetter.GetFeatureByFeatureId(editBoxText);
                    streamingOrDiscovery = "streaming";
                    FeatureIDTrue = true;
                }
                catch (Exception)
                {
                    feat = null;
                    streamingOrDiscovery = null;
                }
            }

            // A fetch may yield an empty string instead of null; both end the lookup with a null
            // pair.
            if (feat == null || (feat as string) == "")
            {
                return (null, null);
            }

            try
            {
                // The extent is computed before any property is read, so bad geometry throws into
                // the catch below and returns nulls.
                double[] extent = ExtractCoordinatesToExtent(feat);
                List<string> extractedValues = new List<string>();

                if (streamingOrDiscovery == "streaming")
                {
                    string legacyIdentifier = feat.properties["legacyIdentifier"]?.ToString() ?? "";
                    string source = feat.properties["source"]?.ToString() ?? "";
                    // The date is parsed with the invariant culture, then printed as a short date
                    // in the current culture. A missing date property throws, while missing text
                    // properties fall back to "".
                    string acquisitionDate = (DateTime.Parse(feat.properties["acquisitionDate"].ToString(), System.Globalization.CultureInfo.InvariantCulture)).Date.ToShortDateString();
                    string imageID = feat.properties["featureId"]?.ToString() ?? "";
                    // The feature-ID path uses featureId as the identifier; the inventory path
                    // uses legacyIdentifier, matching the filter attribute chosen in AddImageWMS.
                    string identifier = FeatureIDTrue ? imageID : legacyIdentifier;

                    extractedValues.Add(identifier);
                    extractedValues.Add(source);
                    extractedValues.Add(acquisitionDate);
                    extractedValues.Add(streamingOrDiscovery);
                    // Returns early so the shared append below is not repeated; both branches
                    // still end with four items.
                    return (extractedValues, extent);
                }
                else
                {
                    // For discovery results the identifier is the typed text itself, not a value
                    // from the feature.
                    string catalogid = editBoxText;
                    string titleArchive = feat.properties["title"]?.ToString() ?? "";
                    string sensorValue = "";
                    var SensorValues = new List<string>
                    {
                        "LG01", "LG02", "LG03", "LG04", "LG05", "LG06",
                        "WV03", "WV02", "WV01", "GE01", "QB02", "WV04", "IK02"
                    };

                    // The first list entry found in the title wins, case-insensitively. A title
                    // containing "wv02" yields "WV02", and no match leaves the sensor as "".
                    var matchedSatelite = SensorValues.FirstOrDefault(keyword => titleArchive.Contains(keyword, StringComparison.OrdinalIgnoreCase));
                    if (matchedSatelite != null)
                    {
                        sensorValue = matchedSatelite;
                    }

                    string acquisitionDate = (DateTime.Parse(feat.properties["collect_time_start"].ToString(), System.Globalization.CultureInfo.InvariantCulture)).Date.ToShortDateString();

                    extractedValues.Add(catalogid);
                    extractedValues.Add(sensorValue);
                    extractedValues.Add(acquisitionDate);
                }

                extractedValues.Add(streamingOrDiscovery);

                return (extractedValues, extent);
            }
            catch (Exception ex)
            {
                // Any parsing failure is reported and turned into a null pair, which OnEnter
                // treats the same as a miss.
                Console.WriteLine("Error parsing JSON: " + ex.Message);
                MessageBox.Show("Error parsing JSON for feature metadata: " + ex.Message);
                return (null,null);
            }
        }



        /// <summary>
        /// Creates layers, so it is called inside QueuedTask.Run. The label has the form
        /// source-date-identifier, the same form DownloadTiffFromService uses, so duplicates are
        /// found across both paths.
        /// </summary>
        private static async void AddImageWMS(List<string> catId, double[] extent)
        {
            var imageryGroupLayer = GetImageryGroupLayer();

            var cqlFilter = $"featureId='{catId[0]}'";
            var layerLabel = $"{catId[1]}-{catId[2]}-{catId[0]}";
            if (FeatureIDTrue == false)
            {
                // Inventory lookups return legacyIdentifier as catId[0], so the filter must match
                // that attribute instead of featureId.
                cqlFilter = $"legacyIdentifier='{catId[0]}'";
            }
            // Check if the layer already added
            if (await IsImageAlreadyLoaded(imageryGroupLayer, layerLabel))
                return;

            try
            {
                // The connection points at the capabilities request under BaseURL's streaming
                // path.
                var serverConnection = Module1.CreateMGPWmtsServerConnection(
                     string.Format("{0}/streaming/v1/ogc/ows?request=getcapabilities", LogInWindowViewModel.BaseURL)
                 );

                var serviceConnection = new CIMWMSServiceConnection
                {
                    LayerName = "Dorlavan:Imagery",
                    ServerConnection = serverConnection,
                    Version = "1.3.0"
                };

                // The custom parameters carry the CQL filter and the API key, which limits the
                // shared WMS layer to this single image.
                var layerParams = new LayerCreationParams(serviceConnection)
                {
                    Name = layerLabel,
                    ServiceCustomParameters = new Dictionary<string, string> { { "cql_filter", cqlFilter}, { "dorlavan_api_key", LogInWindowViewModel.ApiStreamToken } },
                    IsVisible = true
                };
                var layer = LayerFactory.Instance.CreateLayer<WMSLayer>(layerParams, imageryGroupLayer);
                // Caching is turned off, so the layer requests images from the service instead of
                // reusing cached tiles.
                layer.SetCacheOptions(LayerCacheType.None);
                if (extent != null && extent.Length == 4)
                {
                    // Coordinates are written with the invariant culture so decimals always use a
                    // dot, whatever the user's locale.
                    StoreImageExtent(layer, extent[0].ToString(System.Globalization.CultureInfo.InvariantCulture),
                        extent[1].ToString(System.Globalization.CultureInfo.InvariantCulture),
                        extent[2].ToString(System.Globalization.CultureInfo.InvariantCulture),
                        extent[3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                var errMsg = "Could not load image data please try again. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "Image data error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Searches the flattened layer list, so a nested group also matches, and returns the last
        /// match. Any exception, including having no active map view, gives null.
        /// </summary>
        public static GroupLayer GetImageryGroupLayer()
        {
            try
            {
                GroupLayer groupLayer = null;
                foreach (var gl in MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList())
                {
                    if (gl.Name.Equals(searchImageryGroupName))
                        groupLayer = gl;
                }
                return groupLayer;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads only the first ring, coordinates[0], of a polygon. For a ring
        /// (10,5),(12,5),(12,8),(10,8) it returns [10, 5, 12, 8].
        /// </summary>
        private static double[] ExtractCoordinatesToExtent(dynamic jsonObj)
        {
            var geometryObj = jsonObj.geometry;
            if (geometryObj == null || geometryObj.coordinates == null)
                throw new Exception("Invalid geometry data");

            List<double[]> lists = new List<double[]>();

            foreach (var xCoord in geometryObj.coordinates[0])
            {
                lists.Add(new double[] { (double)xCoord[0], (double)xCoord[1] });
            }
            // The list is never null here; this catches an empty first ring.
            if (lists == null || lists.Count == 0)
                throw new Exception("No coordinates provided");

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            foreach (var coord in lists)
            {
                double x = coord[0];
                double y = coord[1];

                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }
            return new double[] { minX, minY, maxX, maxY };
        }


        /// <summary>
        /// Expects [minX, minY, maxX, maxY] as WGS84 longitude/latitude, the order
        /// ExtractCoordinatesToExtent produces. With no active view it returns false and does
        /// nothing.
        /// </summary>
        public static Task<bool> ZoomToExtent(double[] coords)
        {
            double minX = coords[0];
            double minY = coords[1];
            double maxX = coords[2];
            double maxY = coords[3];
            var spatialRef = SpatialReferences.WGS84;

            // Get the active map view
            var mapView = MapView.Active;
            if (mapView == null)
                return Task.FromResult(false);

            // Create the envelope (extent) in WGS84
            var envelope = EnvelopeBuilderEx.CreateEnvelope(minX, minY, maxX, maxY, spatialRef);

            // Zoom to the extent
            return mapView.ZoomToAsync(envelope);
        }

        public static async Task DownloadTiffFromService(string serviceUrl, List<string> catId, string downloadFolderPath)
        {
            var imageryGroupLayer = GetImageryGroupLayer();
            var layerLabel = $"{catId[1]}-{catId[2]}-{catId[0]}";
            // Check if the layer already added
            if (await IsImageAlreadyLoaded(imageryGroupLayer, layerLabel))
            {
                return;
            }
            

            // Unlike the WMS filter, this value is not quoted.
            var cqlFilter = string.Format("image_id={0}", catId[0]);
            try
            {
                string finalUrl = serviceUrl + cqlFilter;

                using HttpClient httpClient = new HttpClient();

                // The same API token used by the WMS layer is sent as a request header.
                httpClient.DefaultRequestHeaders.Add("Dorlavan-Api-Key", LogInWindowViewModel.ApiStreamToken);
                using HttpResponseMessage response = await httpClient.GetAsync(finalUrl);
                if (response.IsSuccessStatusCode)
                {
                    if (!Directory.Exists(downloadFolderPath))
                    {
                        Directory.CreateDirectory(downloadFolderPath);
                    }

                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        string fileName = $"{catId[0]}.tif";
                        string filePath = Path.Combine(downloadFolderPath, fileName);

                        // FileMode.Create overwrites an existing file with the same name.
                        using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            await contentStream.CopyToAsync(fileStream);
                        }

                        Console.WriteLine($"TIFF downloaded successfully to: {filePath}");

                        // This runs after the file stream has closed, so the raster layer is built
                        // from a complete file.
                        await QueuedTask.Run(() =>
                        {
                            var localRasterLayer = LayerFactory.Instance.CreateLayer(new Uri(filePath), imageryGroupLayer);
                            if (localRasterLayer != null)
                            {
                                // Setting the label here is what lets IsImageAlreadyLoaded
                                // recognise this image on a later search.
                                localRasterLayer.SetName(layerLabel);
                                localRasterLayer.SetExpanded(false);
                                MapView.Active.ZoomTo(localRasterLayer);
                            }
                        });
                    }
                }
                else
                {
                    // A failed response only shows the status code; no file is written and no
                    // layer is added.
                    MessageBox.Show("Failed to download TIFF. Status code: " + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error downloading TIFF: " + ex.Message);
            }
        }

        /// <summary>
        /// Compares exact names of the group's direct child layers only. On the first match it
        /// zooms to that layer and returns true, so callers stop instead of adding it again.
        /// </summary>
        public static async Task<bool> IsImageAlreadyLoaded(GroupLayer groupLayer, string catIdToAdd)
        {
            foreach (var layer in groupLayer.Layers.ToList())
            {
                if (layer.Name == catIdToAdd)
                {
                    await QueuedTask.Run(() =>
                    {
                        MapView.Active.ZoomTo(layer);
                    });
                    return true;
                }
            }
            return false;
        }
    }
}
