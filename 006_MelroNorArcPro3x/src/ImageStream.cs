/*
 * Finds satellite imagery inside the active map extent and keeps one imagery group layer in the
 * map in step with it. After the camera moves, a draw-complete handler checks that the view is at
 * a scale of 1:50,000 or closer, projects the view extent to WGS84 and queries a WFS or discovery
 * search endpoint chosen by the selected imagery type. Returned features are filtered by the
 * user's options, reduced to one entry per identifier, trimmed to the requested count and passed
 * to CompareImages. CompareImages removes group members that are no longer wanted and adds WMS
 * layers or downloaded browse rasters for new ones. Footprint extents taken from the WFS geometry
 * are kept on each WMS layer so it can later be zoomed to.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using ArcGIS.Core.CIM;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Map = ArcGIS.Desktop.Mapping.Map;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    /// <summary>
    /// Most state is static and shared by static and instance methods alike: apiToken,
    /// groupLayerName, IsCameraChanged and _isRunning. An instance carries only the map view it
    /// watches.
    /// </summary>
    public class ImageStream
    {
        public static string BaseUrl => LogInWindowViewModel.BaseURL;
        /// <summary>
        /// Set by Init and, when still null, filled in from the login view model in UpdateLayers.
        /// It is put into request URLs, WMS and WMTS custom parameters and the browse download
        /// header.
        /// </summary>
        public static string apiToken;
        /// <summary>
        /// Map view captured in Init or InvokeUpdateLayers. DrawingComplete ignores draw events
        /// from any other view, and AdditionalImageryScaleEnabled reads this view's camera scale.
        /// </summary>
        private MapView mapView;
        /// <summary>
        /// Largest scale denominator at which imagery is fetched: a camera scale of 25,000 passes,
        /// while 100,000 does not.
        /// </summary>
        public const double AdditionalImageryScaleThreshold = 50000;
        /// <summary>
        /// Raised by OnCameraChanged and cleared at the end of DrawingComplete, so a refresh
        /// follows a camera change rather than every redraw.
        /// </summary>
        public static bool IsCameraChanged = false;
        /// <summary>
        /// Ends in '?' so DownloadTiffsFromService can append 'image_id=...' to it directly.
        /// </summary>
        public static string browseServiceUrl = "https://api.dorlavan.com/browse-archive/v1/browse/download?";
        /// <summary>
        /// Overwritten with the imagery type combo box value each time GetImageryGroupLayer runs.
        /// UpdateLayers branches on it to pick the query.
        /// </summary>
        public static string groupLayerName;
        public static string archivePngDir;
        /// <summary>
        /// Makes CompareImages return at once while an earlier comparison is still in progress. It
        /// is reset in CompareImages' finally block.
        /// </summary>
        private static bool _isRunning = false;

        // Groups that WMS imagery layers are added to.
        private static readonly string[] WmsImageryGroupNames =
            { "Online Imagery", "Enhanced HD", "Enhanced Accuracy", "Imagery Search Results" };

        // True when the layer is a WMS layer inside one of the imagery groups or a project group.
        public static bool IsToolWmsLayer(ArcGIS.Desktop.Mapping.Layer layer)
        {
            if (layer is not ArcGIS.Desktop.Mapping.WMSLayer) return false;
            if (layer.Parent is not ArcGIS.Desktop.Mapping.GroupLayer pg) return false;
            // Project groups are matched by the names ProjectsViewModel has recorded as added, as
            // well as by the fixed imagery group names.
            return WmsImageryGroupNames.Contains(pg.Name) ||
                   ProjectsViewModel.projectsGroupNamesAdded.Contains(pg.Name);
        }

        /// <summary>
        /// Computes the bounding box of a Polygon or MultiPolygon footprint and appends it to catId
        /// as four invariant-culture strings in the order xMin, yMin, xMax, yMax. Any other
        /// geometry type, or a polygon with no positions, appends nothing. Callers detect success
        /// by the list having grown by exactly four entries. Every ring of every polygon
        /// contributes its positions to the box.
        /// </summary>
        private static void AppendFootprintExtent(List<string> catId, IGeometryObject geometry)
        {
            // The start values are inverted, so the first position sets both bounds of each axis.
            double xMin = double.MaxValue, yMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue;
            bool hasPoint = false;

            void ExpandPolygon(GeoJSON.Net.Geometry.Polygon poly)
            {
                foreach (var ring in poly.Coordinates)
                {
                    foreach (var position in ring.Coordinates)
                    {
                        // Longitudes are normalized before they are compared, so a position at 190
                        // counts as -170.
                        double lon = NormalizeLongitude(position.Longitude);
                        double lat = position.Latitude;
                        if (lon < xMin) xMin = lon;
                        if (lon > xMax) xMax = lon;
                        if (lat < yMin) yMin = lat;
                        if (lat > yMax) yMax = lat;
                        hasPoint = true;
                    }
                }
            }

            if (geometry is GeoJSON.Net.Geometry.Polygon polygon)
            {
                ExpandPolygon(polygon);
            }
            else if (geometry is MultiPolygon multiPolygon)
            {
                foreach (var polygonCoordinates in multiPolygon.Coordinates)
                {
                    ExpandPolygon(polygonCoordinates);
                }
            }

            // Without this check, an empty footprint would append the MaxValue/MinValue start
            // values as its extent.
            if (!hasPoint)
                return;

            // Invariant culture keeps the decimal separator a dot. This matches the invariant
            // parsing in GetStoredImageExtent and TryGetExtentProp.
            catId.Add(xMin.ToString(CultureInfo.InvariantCulture));
            catId.Add(yMin.ToString(CultureInfo.InvariantCulture));
            catId.Add(xMax.ToString(CultureInfo.InvariantCulture));
            catId.Add(yMax.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turns a feature property into a DateTime, whatever form the JSON deserializer left it
        /// in. A DateTime is returned as is and a DateTimeOffset as its UTC time. A JToken of Date
        /// type goes through ToObject, and anything else is parsed from its invariant string form.
        /// That last parse throws on unreadable text; callers run inside per-feature try blocks, so
        /// only that feature is dropped.
        /// </summary>
        private static DateTime ParsePropertyDate(object raw)
        {
            if (raw is DateTime dt) return dt;
            if (raw is DateTimeOffset dto) return dto.UtcDateTime;
            if (raw is Newtonsoft.Json.Linq.JToken jt && jt.Type == Newtonsoft.Json.Linq.JTokenType.Date)
                return jt.ToObject<DateTime>();
            return DateTime.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Brings a longitude back toward -180..180. The C# remainder keeps the sign of its
        /// operand. So 190 gives -170, -190 stays -190 after the remainder and then becomes 170,
        /// and 540 becomes 180 and is left there.
        /// </summary>
        private static double NormalizeLongitude(double lon)
        {
            lon = lon % 360.0;
            if (lon > 180.0)
                lon -= 360.0;
            else if (lon < -180.0)
                lon += 360.0;

            return lon;
        }

        // Keys for each image's footprint extent, kept in the layer definition's CustomProperties
        // so "Zoom to Image" keeps working after the app restarts. Custom properties are string
        // key/value pairs, hence the invariant-culture number round-trip below.
        public const string ImageExtentXMinKey = "QuanetiaImageExtentXMin";
        public const string ImageExtentYMinKey = "QuanetiaImageExtentYMin";
        public const string ImageExtentXMaxKey = "QuanetiaImageExtentXMax";
        public const string ImageExtentYMaxKey = "QuanetiaImageExtentYMax";

        // Per-session extent cache, keyed on group | layer.
        private static readonly ConcurrentDictionary<string, string[]> ImageExtentCache = new();

        // Builds the cache key from the parent group name and the layer name.
        private static string ExtentCacheKey(ArcGIS.Desktop.Mapping.Layer layer)
        {
            // A null layer gives a null key, which both StoreImageExtent and GetStoredImageExtent
            // treat as having no cache entry.
            if (layer == null) return null;
            // A layer outside any group gets an empty group part, so its key is '|' followed by
            // the layer name.
            var groupName = (layer.Parent as ArcGIS.Desktop.Mapping.GroupLayer)?.Name ?? string.Empty;
            return groupName + "|" + layer.Name;
        }

        // Stores the footprint extent held in catId[4..7], when it was captured.
        private static void StoreImageExtent(ArcGIS.Desktop.Mapping.Layer layer, List<string> catId)
        {
            // catId holds four label fields first, so an extent exists only when
            // AppendFootprintExtent added four more. With a count of 4 there is no extent, and
            // only a debug line is written.
            if (catId?.Count >= 8)
                StoreImageExtent(layer, catId[4], catId[5], catId[6], catId[7]);
            else
                System.Diagnostics.Debug.WriteLine(
                    $"StoreImageExtent: no footprint extent captured for '{layer?.Name}' " +
                    $"(catId count={catId?.Count ?? 0}); Zoom to Image will be unavailable.");
        }

        // Writes the extent to the per-session cache and appends it to the layer
        // definition's CustomProperties so it survives an app restart.
        public static void StoreImageExtent(ArcGIS.Desktop.Mapping.Layer layer,
            string xMin, string yMin, string xMax, string yMax)
        {
            if (layer == null) return;

            // The cache is written before the definition is read, so the extent stays available
            // this session even if GetDefinition returns null below.
            string cacheKey = ExtentCacheKey(layer);
            if (cacheKey != null)
                ImageExtentCache[cacheKey] = new[] { xMin, yMin, xMax, yMax };

            ArcGIS.Core.CIM.CIMBaseLayer definition = layer.GetDefinition();
            if (definition == null) return;

            // Existing custom properties are kept and the four extent entries are appended after
            // them. A null array is treated as empty.
            var props = (definition.CustomProperties ?? Array.Empty<ArcGIS.Core.CIM.CIMStringMap>()).ToList();
            void Set(string key, string value)
            {
                props.Add(new ArcGIS.Core.CIM.CIMStringMap { Key = key, Value = value });
            }
            Set(ImageExtentXMinKey, xMin);
            Set(ImageExtentYMinKey, yMin);
            Set(ImageExtentXMaxKey, xMax);
            Set(ImageExtentYMaxKey, yMax);

            // The edited definition takes effect only once it is written back through
            // SetDefinition.
            definition.CustomProperties = props.ToArray();
            layer.SetDefinition(definition);
        }

        // Rehydrates a persisted envelope, or null for layers we never wrote. Custom properties
        // are checked first, then the per-session cache.
        public static ArcGIS.Core.Geometry.Envelope GetStoredImageExtent(ArcGIS.Desktop.Mapping.Layer layer)
        {
            if (layer == null) return null;

            // Persisted properties are tried before the cache, so a layer reopened from a saved
            // project resolves even though this session never stored anything for it.
            ArcGIS.Core.CIM.CIMStringMap[] props = layer.GetDefinition()?.CustomProperties;
            if (props != null &&
                TryGetExtentProp(props, ImageExtentXMinKey, out double xMin) &&
                TryGetExtentProp(props, ImageExtentYMinKey, out double yMin) &&
                TryGetExtentProp(props, ImageExtentXMaxKey, out double xMax) &&
                TryGetExtentProp(props, ImageExtentYMaxKey, out double yMax))
            {
                // All four keys must be present and parse; otherwise the method falls through to
                // the cache. The envelope is built in WGS84 because the values come from GeoJSON
                // longitude and latitude.
                return ArcGIS.Core.Geometry.EnvelopeBuilderEx.CreateEnvelope(
                    xMin, yMin, xMax, yMax,
                    ArcGIS.Core.Geometry.SpatialReferences.WGS84);
            }

            string cacheKey = ExtentCacheKey(layer);
            // A cache entry is used only when it has four elements that all parse as
            // invariant-culture numbers; otherwise null is returned.
            if (cacheKey != null
                && ImageExtentCache.TryGetValue(cacheKey, out var c)
                && c.Length == 4
                && double.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double cxMin)
                && double.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double cyMin)
                && double.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double cxMax)
                && double.TryParse(c[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double cyMax))
            {
                return ArcGIS.Core.Geometry.EnvelopeBuilderEx.CreateEnvelope(
                    cxMin, cyMin, cxMax, cyMax, ArcGIS.Core.Geometry.SpatialReferences.WGS84);
            }
            return null;
        }

        private static bool TryGetExtentProp(ArcGIS.Core.CIM.CIMStringMap[] props, string key, out double value)
        {
            value = 0;
            // The first entry with a matching key wins, and null entries in the array are skipped.
            ArcGIS.Core.CIM.CIMStringMap match = props.FirstOrDefault(p => p != null && p.Key == key);
            return match != null && double.TryParse(
                match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // Returns legacyIdentifier → [xmin, ymin, xmax, ymax] in WGS84 decimal degrees; identifiers
        // whose extent could not be determined are left out. Looked up in chunks of 25.
        public static async Task<Dictionary<string, string[]>> GetFootprintExtentsByLegacyIds(
            string baseUrl,
            string apiToken,
            IEnumerable<string> legacyIdentifiers)
        {
            var result = new Dictionary<string, string[]>();
            // Blank identifiers are dropped and duplicates collapsed before chunking. A null or
            // all-blank input therefore returns an empty dictionary without making any request.
            var ids = legacyIdentifiers?.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
            if (ids == null || ids.Count == 0)
                return result;

            var client = new System.Net.Http.HttpClient();
            int start = 0;
            while (start < ids.Count)
            {
                // Sixty identifiers are sent as chunks of 25, 25 and 10.
                var chunk = ids.Skip(start).Take(25).ToList();
                try
                {
                    // Each identifier is quoted for the CQL IN list with embedded single quotes
                    // doubled, so a'b becomes 'a''b'.
                    string inList = string.Join(",", chunk.Select(id => "'" + id.Replace("'", "''") + "'"));
                    string footprintUrl = string.Format("{0}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature&version=2.0.0&typename=Dorlavan:FinishedFeature&outputFormat=application/json&dorlavan_api_key={1}&cql_filter=legacyIdentifier IN ({2})", baseUrl, apiToken, inList);
                    var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, footprintUrl);

                    // A failed status or bad JSON only loses this chunk: the catch logs it, and
                    // the loop moves on to the next 25.
                    var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    string body = await response.Content.ReadAsStringAsync();
                    var collection = JsonConvert.DeserializeObject<FeatureCollection>(body);
                    if (collection?.Features != null)
                    {
                        foreach (var feature in collection.Features)
                        {
                            // Features without a legacyIdentifier cannot be matched back to a
                            // requested id, so they are skipped.
                            if (feature.Properties == null || !feature.Properties.TryGetValue("legacyIdentifier", out var idObj) || idObj == null)
                                continue;

                            string id = idObj.ToString();
                            var temp = new List<string>();
                            AppendFootprintExtent(temp, feature.Geometry);
                            // Only footprints that produced a full box are kept. The first feature
                            // returned for an identifier wins over later ones.
                            if (temp.Count == 4 && !result.ContainsKey(id))
                                result[id] = new[] { temp[0], temp[1], temp[2], temp[3] };
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("Footprint lookup failed for project image chunk: " + ex.Message);
                }

                start += 25;
            }

            return result;
        }

        /// <summary>
        /// Records the token and the active map view, then subscribes the camera-changed and
        /// draw-complete handlers and stores their tokens on Module1. DrawingComplete does nothing
        /// useful until this has run, because it compares events against the captured view. The
        /// method always returns true.
        /// </summary>
        public async Task<bool> Init(string ApiStreamToken)
        {
            apiToken = ApiStreamToken;
            mapView = MapView.Active;
            Module1.mapViewCameraChangedToken = MapViewCameraChangedEvent.Subscribe(OnCameraChanged, false);
            Module1.mapDrawCompleteToken = DrawCompleteEvent.Subscribe(DrawingComplete, false);
            return true;
        }

        /// <summary>
        /// Only marks that the camera moved; the imagery refresh waits for DrawingComplete. When an
        /// image is being exploited, its tiles are refetched straight away. Every exception is
        /// swallowed here.
        /// </summary>
        public static void OnCameraChanged(MapViewCameraChangedEventArgs args)
        {
            try
            {
                IsCameraChanged = true;
                if (ExploitImage.ImageIsExploited)
                {
                    ExploitImage.fetchAndRenderTiles();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Runs after each map draw. It refreshes imagery only when the imagery count is above
        /// zero, the draw came from the view captured in Init, and the camera moved since the last
        /// refresh. A null count makes the comparison false. The flag is cleared afterwards, except
        /// when no view is active; that path returns early and leaves the flag set for the next
        /// draw.
        /// </summary>
        public async void DrawingComplete(MapViewEventArgs args)
        {
            System.Diagnostics.Debug.WriteLine("DrawComplete?");
            if (ImageryCountComboBox.CurrentValue > 0)
            {
                if (args.MapView == this.mapView)
                {
                    if (IsCameraChanged)
                    {
                        MapView mapView = MapView.Active;
                        if (mapView != null)
                        {
                            
                            await UpdateLayers();
                        }
                        else { return; };
                    }
                }
            }
            IsCameraChanged = false;
        }
        /// <summary>
        /// Refreshes outside the draw-complete path. It builds a temporary instance bound to the
        /// active view and runs UpdateLayers only when that view is at a scale of 50,000 or closer.
        /// </summary>
        public static async void InvokeUpdateLayers()
        {
            ImageStream imageStream = new ImageStream();
            imageStream.mapView = MapView.Active;
            if (imageStream.AdditionalImageryScaleEnabled() == true && imageStream.mapView.Camera.Scale <= AdditionalImageryScaleThreshold)
            {
                
                await imageStream.UpdateLayers();
            }
        }
        /// <summary>
        /// Queries the imagery service for the current extent. It exits unless the user is logged
        /// in, the view is zoomed to 50,000 or closer and the imagery count is positive. The extent
        /// is projected to WGS84 and the group layer is created if absent. A request is then built
        /// for groupLayerName and handed to the matching fetch method on a QueuedTask.
        /// </summary>
        private async Task UpdateLayers()
        {
            int? layerCount = ImageryCountComboBox.CurrentValue;
            if (!Module1.LoggedIn || AdditionalImageryScaleEnabled() == false || layerCount == 0 || layerCount == null)
            {
                return;
            }
            // capture extents & project to wgs84
            var geoEnv = await QueuedTask.Run(() =>
            {
                // Geometry projection runs on the MCT through QueuedTask, which is why the extent
                // is read inside it.
                SpatialReference wgs84 = SpatialReferenceBuilder.CreateSpatialReference(4326);
                return (Envelope)GeometryEngine.Instance.Project(mapView.Extent, wgs84);
            });
            // convert coords to string
            string YMin = geoEnv.YMin.ToString();
            // ToString follows the current culture. Replacing commas turns 12,5 from a
            // decimal-comma culture into 12.5 for the URL.
            string modifiedYMin = YMin.Replace(',', '.');

            string XMin = geoEnv.XMin.ToString();
            string modifiedXMin = XMin.Replace(',', '.');

            string YMax = geoEnv.YMax.ToString();
            string modifiedYMax = YMax.Replace(',', '.');

            string XMax = geoEnv.XMax.ToString();
            string modifiedXMax = XMax.Replace(',', '.');

            // A token that Init never received is taken from the login view model.
            if (apiToken == null)
            {
                apiToken = LogInWindowViewModel.ApiStreamToken;
            }

            // GetImageryGroupLayer also sets groupLayerName from the imagery type combo box. This
            // call must therefore come before the group is created and before the name is branched
            // on below.
            if (GetImageryGroupLayer() == null)
            {
                await QueuedTask.Run(() => Module1.CreateGroupLayer(groupLayerName));
            }
            Debug.WriteLine(groupLayerName);
            //get archive imagery in current extent
            if (groupLayerName == "Archive Imagery")
            {
                // The discovery search takes its bbox with longitude first: xmin,ymin,xmax,ymax.
                string bbox = string.Format("bbox={0},{1},{2},{3}", modifiedXMin, modifiedYMin, modifiedXMax, modifiedYMax);
                await QueuedTask.Run(() => GetArchiveImagesInExtent(bbox, layerCount));
            }
            else if (groupLayerName == "Online Imagery")
            {
                // The WFS request puts latitude first (ymin,xmin,ymax,xmax), unlike the archive
                // bbox above.
                string bbox = string.Format("bbox={0},{1},{2},{3}", modifiedYMin, modifiedXMin, modifiedYMax, modifiedXMax);
                String apiCall = String.Format("{0}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature&version=2.0.0&typename=Dorlavan:FinishedFeature&outputFormat=application/json&dorlavan_api_key={1}&{2}", BaseUrl, apiToken, bbox);
                await QueuedTask.Run(() => GetImagesInExtent(layerCount, apiCall));
            }
            else if (groupLayerName == "Enhanced HD" || groupLayerName == "Enhanced Accuracy")
            {
                string apiCall;
                // Enhanced products use a CQL BBOX on featureGeometry in the same latitude-first
                // order, combined with a ground sample distance below 0.4.
                string bbox = string.Format("BBOX(featureGeometry,{0},{1},{2},{3})", modifiedYMin, modifiedXMin, modifiedYMax, modifiedXMax);
                // Enhanced Accuracy narrows the same query to features whose ancillaryType is
                // 'p3dr'.
                if (groupLayerName == "Enhanced Accuracy")
                {
                    apiCall = string.Format("{0}/streaming/v1/ogc/wfs?service=WFS&request=getfeature&typenames=Dorlavan:EnhancedImageryFeature&outputformat=json&cql_filter=groundSampleDistance<0.4 and {1} and ancillaryType='p3dr'&dorlavan_api_key={2}", BaseUrl, bbox, apiToken);
                }
                else
                {
                    apiCall = string.Format("{0}/streaming/v1/ogc/wfs?service=WFS&request=getfeature&typenames=Dorlavan:EnhancedImageryFeature&outputformat=json&cql_filter=groundSampleDistance<0.4 and {1}&dorlavan_api_key={2}", BaseUrl, bbox, apiToken);
                }
                await QueuedTask.Run(() => GetImagesInExtent(layerCount, apiCall));
            }

        }

        private bool AdditionalImageryScaleEnabled()
        {
            // A missing view or camera counts as disabled.
            if (mapView?.Camera != null)
            {
                return mapView.Camera.Scale <= AdditionalImageryScaleThreshold;
            }
            return false;
        }
        /// <summary>
        /// Posts the WFS query and keeps features that pass every enabled filter. Up to layerCount
        /// of them are handed to CompareImages. Being async void, it cannot be awaited: the
        /// QueuedTask that calls it completes at its first await. Request and parsing failures are
        /// shown in message boxes rather than thrown.
        /// </summary>
        public static async void GetImagesInExtent(int? layerCount, string apiCall)
        {

            // get features inside camera extent < 50000
            using var client = new HttpClient();
            var requestFeatures = new HttpRequestMessage(HttpMethod.Post, apiCall);
            HttpResponseMessage response;
            try
            {
                // A network error or non-success status stops here with a message box, and nothing
                // in the group changes.
                response = await client.SendAsync(requestFeatures);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                string errMsg = "Unable to get images in extent.\nError: WFS bbox call failure. \n" + ex.Message;
                MessageBox.Show(errMsg, "Image extent error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                var json = await response.Content.ReadAsStringAsync();
                FeatureCollection collection = JsonConvert.DeserializeObject<FeatureCollection>(json);

                List<List<string>> catids = new List<List<string>>();
                // A null feature list throws into the outer catch and is reported as a streaming
                // service failure.
                foreach (var item in collection.Features)
                {
                    try
                    {
                        //get user options
                        bool imageCheck = ImageLoaderViewModel.imagesSelected;
                        bool cloudCoverCheck = ImageLoaderViewModel.cloudSelected;
                        bool onacheck = ImageLoaderViewModel.onaSelected;
                        bool sunElCheck = ImageLoaderViewModel.sunElSelected;
                        bool collectDateCheck = ImageLoaderViewModel.dateSelected;
                        bool timeOfDayCheck = ImageLoaderViewModel.timeOfDaySelected;

                        // Basemap products are skipped by the per-image filters below.
                        var onlineDataLayersList = new List<string>()
                    {
                        "VIVID_STANDARD_30", "VIVID_STANDARD",
                        "VIVID_BASIC", "VIVID_ADVANCED", "VIVID_ADVANCED_15",
                        "VIVID_PREMIUM", "BASE_MOSAIC"
                    };

                        // Features whose productName is in this list never reach catids at all.
                        if (!onlineDataLayersList.Contains(item.Properties["productName"].ToString()))
                        {
                            //set initial value to true
                            bool cloudCoverMeetsSpec = true;
                            if (cloudCoverCheck == true)
                            {
                                // ccValue is a whole percent and cloudCover a fraction. With
                                // ccValue 20 the limit is 0.20, so a feature at 0.35 fails and one
                                // at 0.20 passes.
                                int ccvalue = Convert.ToInt16(ImageLoaderViewModel.ccValue);
                                decimal ccPercent = Convert.ToDecimal(ccvalue);
                                ccPercent = ccPercent / 100;
                                if (ccPercent < Convert.ToDecimal(item.Properties["cloudCover"], CultureInfo.InvariantCulture))
                                {
                                    cloudCoverMeetsSpec = false;
                                }
                            }

                            //set initial value to true
                            bool imageSensorCheck = true;
                            if (imageCheck == true)
                            {
                                List<string> satelitesForUser = ImageLoader.SateliteSensors;
                                // A feature passes when its source contains any of the user's
                                // sensor names as a substring.
                                bool rightSensor = satelitesForUser.Any(item.Properties["source"].ToString().Contains);
                                if (rightSensor == false)
                                {
                                    imageSensorCheck = false;
                                }
                            }

                            //set initial value to true
                            bool minONACheck = true;
                            bool maxONACheck = true;
                            if (onacheck == true)
                            {
                                int minONA = Convert.ToInt16(ImageLoaderViewModel.minONA);
                                int maxONA = Convert.ToInt16(ImageLoaderViewModel.maxONA);
                                // Both bounds are inclusive: with a range of 5 to 25, angles 5 and
                                // 25 pass, while 4.9 and 25.1 fail.
                                if (minONA > Convert.ToDouble(item.Properties["offNadirAngle"], CultureInfo.InvariantCulture))
                                {
                                    minONACheck = false;
                                }
                                if (maxONA < Convert.ToDouble(item.Properties["offNadirAngle"], CultureInfo.InvariantCulture))
                                {
                                    maxONACheck = false;
                                }
                            }

                            //set initial value to true
                            bool minSunElCheck = true;
                            if (sunElCheck == true)
                            {
                                int minSunEl = Convert.ToInt16(ImageLoaderViewModel.minSunEl);
                                if (minSunEl > Convert.ToDouble(item.Properties["sunElevation"], CultureInfo.InvariantCulture))
                                {
                                    minSunElCheck = false;
                                }
                            }

                            //set initial value to true
                            bool startCollectDate = true;
                            bool endCollectDate = true;
                            if (collectDateCheck == true)
                            {
                                DateTime startDate = ImageLoaderViewModel.startDateFilter;
                                DateTime endDate = ImageLoaderViewModel.endDateFilter;
                                // One day is added so the whole end day counts: an end on day D
                                // gives a cutoff at the midnight that starts D+1, and that instant
                                // itself is excluded. The start is exclusive as well, so an
                                // acquisition exactly at the start instant fails.
                                DateTime endDateOnly = endDate.AddDays(1);
                                if (startDate >= Convert.ToDateTime(item.Properties["acquisitionDate"], CultureInfo.InvariantCulture))
                                {
                                    startCollectDate = false;
                                }
                                if (endDateOnly <= Convert.ToDateTime(item.Properties["acquisitionDate"], CultureInfo.InvariantCulture))
                                {
                                    endCollectDate = false;
                                }
                            }

                            //set initial value to true
                            bool isWithinTimeRange = true;
                            if (timeOfDayCheck == true)
                            {
                                // Only the clock parts are compared, and both ends are inclusive.
                                // For 22:00 to 02:00 the wrap-around branch applies: 23:30 and
                                // 01:00 pass, while 12:00 fails.
                                TimeSpan startTime = ImageLoaderViewModel.startOfDayFilter.TimeOfDay;
                                TimeSpan endTime = ImageLoaderViewModel.endOfDayFilter.TimeOfDay;
                                TimeSpan timeToCheck = Convert.ToDateTime(item.Properties["localTimeOfDay"], CultureInfo.InvariantCulture).TimeOfDay;
                                // check if time range spans midnight
                                if (startTime <= endTime)
                                    isWithinTimeRange = timeToCheck >= startTime && timeToCheck <= endTime;
                                else
                                    isWithinTimeRange = timeToCheck >= startTime || timeToCheck <= endTime;
                            }

                            //check if all conditions are met and build list of catids for wms layer creation
                            if (cloudCoverMeetsSpec && imageSensorCheck && minONACheck && maxONACheck && minSunElCheck && startCollectDate && endCollectDate && isWithinTimeRange)
                            {
                                //format date doesn't include time
                                DateTime acqDateParsed = ParsePropertyDate(item.Properties["acquisitionDate"]);
                                // ToShortDateString uses the current culture. The string is parsed
                                // back with DateTime.Parse during de-duplication and also becomes
                                // part of the layer name.
                                string acqDate = acqDateParsed.Date.ToShortDateString();
                                // The source-date-legacyIdentifier label becomes the layer name.
                                // CompareImages decides what to add or remove by comparing these
                                // labels with existing layer names.
                                string layerLabel = String.Format("{0}-{1}-{2}", item.Properties["source"].ToString(), acqDate, item.Properties["legacyIdentifier"].ToString());

                                var newCatId = new List<string>
                            {
                                item.Properties["legacyIdentifier"].ToString(),
                                item.Properties["source"].ToString(),
                                acqDate,
                                layerLabel
                            };
                                // Adds the footprint box as entries 4 to 7 when the geometry is a
                                // polygon type. AddImagesWMS then persists it through
                                // StoreImageExtent.
                                AppendFootprintExtent(newCatId, item.Geometry);
                                catids.Add(newCatId);

                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A missing property or an unparseable value drops only this feature.
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }
                }
                if (catids.Count > 0)
                {
                    // removes duplicates, when there are mulitple catids for the same layer we need to select the more recent aquisition date
                    List<List<string>> uniqueByCatID = catids.GroupBy(item => item[0])
                        .Select(group => group.OrderByDescending(item => DateTime.Parse(item[2])).First()).ToList();

                    // Take keeps the first layerCount groups in the order their identifiers first
                    // appeared in the response; grouping does not sort them by date. On the
                    // UpdateLayers path layerCount is never null here, because UpdateLayers
                    // returns early on null.
                    List<List<string>> sortedCatids = uniqueByCatID.Take((int)layerCount).ToList();

                    // Runs on the MCT because the comparison reads and changes map layers.
                    await QueuedTask.Run(() => CompareImages(sortedCatids));
                }
                else
                {
                    // An empty result also occurs when every feature failed to parse, not only
                    // when the filters reject everything.
                    MessageBox.Show("Did not find any imagery with the filters you have applied", "Filter error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "Failed to get imagery from streaming service. Error: \n" + ex.Message;
                MessageBox.Show(errMsg, "Imagery error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Archive counterpart of GetImagesInExtent. It sends a GET to the discovery search with up
        /// to 1000 results, bounded on the server by dates when the date filter is on, then applies
        /// the same client-side filters using the archive property names. The sensor is taken from
        /// the title, and each entry is keyed by the feature id. No footprint extent is appended,
        /// so entries have four fields.
        /// </summary>
        public static async void GetArchiveImagesInExtent(string bbox, int? layerCount)
        {
            using var client = new HttpClient();

            bool collectDateCheck = ImageLoaderViewModel.dateSelected;

            String apiCall = "";
            if (collectDateCheck)
            {
                DateTime startDate = ImageLoaderViewModel.startDateFilter;
                DateTime endDate = ImageLoaderViewModel.endDateFilter;
                // The end date gets one extra day so the search range covers the whole final day.
                DateTime endDateOnly = endDate.AddDays(1);
                string startDateFormatted = startDate.ToString("yyyy-MM-dd");
                string endDateFormattted = endDateOnly.ToString("yyy-MM-dd");
                apiCall = String.Format("{0}/discovery/v1/search?&collections=imagery&limit=1000&datetime={3}/{4}&dorlavan_api_key={1}&{2}", BaseUrl, apiToken, bbox, startDateFormatted, endDateFormattted);
            }
            else
            {
                apiCall = String.Format("{0}/discovery/v1/search?&collections=imagery&limit=1000&dorlavan_api_key={1}&{2}", BaseUrl, apiToken, bbox);
            }
            var requestFeatures = new HttpRequestMessage(HttpMethod.Get, apiCall);
            HttpResponseMessage response;


            try
            {
                response = await client.SendAsync(requestFeatures);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                string errMsg = "Unable to get archive images in extent. Error: \n" + ex.Message;
                MessageBox.Show(errMsg, "Image extent error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                var json = await response.Content.ReadAsStringAsync();
                FeatureCollection collection = JsonConvert.DeserializeObject<FeatureCollection>(json);
                List<List<string>> catidsArchive = new List<List<string>>();
                foreach (var item in collection.Features)
                {
                    try
                    {
                        //get user options
                        bool imageCheck = ImageLoaderViewModel.imagesSelected;
                        bool cloudCoverCheck = ImageLoaderViewModel.cloudSelected;
                        bool onacheck = ImageLoaderViewModel.onaSelected;
                        bool sunElCheck = ImageLoaderViewModel.sunElSelected;
                        bool timeOfDayCheck = ImageLoaderViewModel.timeOfDaySelected;

                        string titleArchive = item.Properties["title"].ToString();
                        string sensorValue = "";
                        List<string> SensorValues = new List<string> { "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV03", "WV02", "WV01", "GE01", "QB02", "WV04", "IK02" };
                        // The first name in this list that appears anywhere in the title, ignoring
                        // case, becomes the sensor. With no match, the sensor part of the label is
                        // empty.
                        string matchedSatelite = SensorValues.FirstOrDefault(keyword => titleArchive.Contains(keyword, StringComparison.OrdinalIgnoreCase));
                        if (matchedSatelite != null)
                        {
                            sensorValue = matchedSatelite;
                        }

                        //set initial value to true
                        bool imageSensorCheck = true;
                        bool cloudCoverMeetsSpec = true;
                        if (cloudCoverCheck == true)
                        {
                            int ccvalue = Convert.ToInt16(ImageLoaderViewModel.ccValue);
                            decimal ccPercent = Convert.ToDecimal(ccvalue);
                            // Here ccValue is compared with eo:cloud_cover without dividing by
                            // 100, so the service value is read on the same 0 to 100 scale.
                            if (ccPercent < Convert.ToDecimal(item.Properties["eo:cloud_cover"], CultureInfo.InvariantCulture))
                            {
                                cloudCoverMeetsSpec = false;
                            }
                        }
                        if (imageCheck == true)
                        {
                            List<string> satelitesForUser = ImageLoader.SateliteSensors;
                            string valueToMatch = "WV03_VNIR";
                            string newValue = "WV03";

                            // The replacement of WV03_VNIR with WV03 is made in the list object
                            // returned by ImageLoader.SateliteSensors, not in a copy.
                            for (int i = 0; i < satelitesForUser.Count; i++)
                            {
                                if (satelitesForUser[i] == valueToMatch)
                                {
                                    satelitesForUser[i] = newValue; // Set the value when a match is found
                                }
                            }
                            // Unlike the sensor lookup above, this substring test is
                            // case-sensitive.
                            bool rightSensor = satelitesForUser.Any(item.Properties["title"].ToString().Contains);
                            if (rightSensor == false)
                            {
                                imageSensorCheck = false;
                            }
                        }

                        //set initial value to true
                        bool minONACheck = true;
                        bool maxONACheck = true;
                        if (onacheck == true)
                        {
                            int minONA = Convert.ToInt16(ImageLoaderViewModel.minONA);
                            int maxONA = Convert.ToInt16(ImageLoaderViewModel.maxONA);
                            // Both the minimum and the maximum bound are checked against
                            // off_nadir_max.
                            if (minONA > Convert.ToDouble(item.Properties["off_nadir_max"], CultureInfo.InvariantCulture))
                            {
                                minONACheck = false;
                            }
                            if (maxONA < Convert.ToDouble(item.Properties["off_nadir_max"], CultureInfo.InvariantCulture))
                            {
                                maxONACheck = false;
                            }
                        }

                        //set initial value to true
                        bool minSunElCheck = true;
                        if (sunElCheck == true)
                        {
                            int minSunEl = Convert.ToInt16(ImageLoaderViewModel.minSunEl);
                            if (minSunEl > Convert.ToDouble(item.Properties["view:sun_elevation"], CultureInfo.InvariantCulture))
                            {
                                minSunElCheck = false;
                            }
                        }

                        //set initial value to true
                        bool startCollectDate = true;
                        bool endCollectDate = true;
                        if (collectDateCheck == true)
                        {
                            DateTime startDate = ImageLoaderViewModel.startDateFilter;
                            DateTime endDate = ImageLoaderViewModel.endDateFilter;
                            DateTime endDateOnly = endDate.AddDays(1);
                            // Uses the same exclusive start and next-midnight cutoff as the online
                            // path, applied to collect_time_start. This repeats the date range
                            // already sent to the server.
                            if (startDate >= Convert.ToDateTime(item.Properties["collect_time_start"], CultureInfo.InvariantCulture))
                            {
                                startCollectDate = false;
                            }
                            if (endDateOnly <= Convert.ToDateTime(item.Properties["collect_time_start"], CultureInfo.InvariantCulture))
                            {
                                endCollectDate = false;
                            }
                        }

                        //set initial value to true
                        bool isWithinTimeRange = true;
                        if (timeOfDayCheck == true)
                        {
                            TimeSpan startTime = ImageLoaderViewModel.startOfDayFilter.TimeOfDay;
                            TimeSpan endTime = ImageLoaderViewModel.endOfDayFilter.TimeOfDay;
                            TimeSpan timeToCheck = Convert.ToDateTime(item.Properties["local_time_of_day"], CultureInfo.InvariantCulture).TimeOfDay;
                            // check if time range spans midnight
                            if (startTime <= endTime)
                                isWithinTimeRange = timeToCheck >= startTime && timeToCheck <= endTime;
                            else
                                isWithinTimeRange = timeToCheck >= startTime || timeToCheck <= endTime;
                        }

                        //check if all conditions are met and build list of catids for wms layer creation
                        if (cloudCoverMeetsSpec && imageSensorCheck && minONACheck && maxONACheck && minSunElCheck && startCollectDate && endCollectDate && isWithinTimeRange)
                        {
                            //format date doesn't include time
                            string acqDate = ParsePropertyDate(item.Properties["collect_time_start"]).Date.ToShortDateString();
                            // The feature id appears in the label and is also the downloaded file
                            // name, so both can be traced back to the same entry.
                            string layerLabel = String.Format("{0}-{1}-{2}", sensorValue, acqDate, item.Id.ToString());
                            catidsArchive.Add(new List<string> { item.Id.ToString(), sensorValue, acqDate, layerLabel });
                        }

                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }
                }
                if (catidsArchive.Count > 0)
                {
                    // removes duplicates, when there are mulitple catids for the same layer we need to select the more recent aquisition date
                    List<List<string>> uniqueByCatIDArchive = catidsArchive.GroupBy(item => item[0])
                        .Select(group => group.OrderByDescending(item => DateTime.Parse(item[2])).First()).ToList();

                    // Keeps the first layerCount identifiers in response order, as on the online
                    // path.
                    List<List<string>> sortedCatids = uniqueByCatIDArchive.Take((int)layerCount).ToList();

                    await QueuedTask.Run(() => CompareImages(sortedCatids));
                }
                else
                {
                    MessageBox.Show("Did not find any Archive Imagery with the filters you have applied", "Filter error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "Failed to get imagery from discovery streaming service. Error: \n" + ex.Message;
                MessageBox.Show(errMsg, "Imagery error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

        /// <summary>
        /// Diffs the group's layers against the wanted entries by name, comparing each label
        /// catid[3] with layer Name. With group A,B and wanted B,C, A is removed, C is added and B
        /// is left alone. Archive entries are downloaded as rasters, the others become WMS layers,
        /// and then a layer may be made visible. A call made while another is running returns at
        /// once, and its entries are discarded.
        /// </summary>
        private static async Task CompareImages(List<List<string>> catidsInExtent)
        {
            if (_isRunning) return;
            try
            {
                _isRunning = true;
                //comapres imagery in extent with existing imagery, only updates layers that need to be added to improve performance
                List<List<string>> catidsToAdd = new List<List<string>>();
                List<string> layersInGroup = new List<string>();
                List<string> layersInExtent = new List<string>();
                // UpdateLayers creates the group before fetching, so it is expected to exist here.
                GroupLayer groupLayer = GetImageryGroupLayer();
                // This local shadows the static archivePngDir field, which stays unchanged.
                string archivePngDir = "";
                foreach (var layer in groupLayer.Layers.ToList())
                {
                    layersInGroup.Add(layer.Name);
                }
                foreach (var catid in catidsInExtent)
                {
                    layersInExtent.Add(catid[3]);
                    if (!layersInGroup.Contains(catid[3]))
                    {
                        catidsToAdd.Add(catid);
                    }
                }

                // Layers whose names are not among the wanted labels are the ones to be removed.
                var inGroupNotExtent = layersInGroup.Except(layersInExtent).ToList();
                List<Layer> layersToRemove = new List<Layer>();
                foreach (var layer in groupLayer.Layers)
                {
                    if (inGroupNotExtent.Contains(layer.Name))
                    {
                        layersToRemove.Add(layer);
                    }
                }
                if (layersToRemove.Any())
                {
                    await QueuedTask.Run(() => groupLayer.RemoveLayers(layersToRemove));
                }

                //updated imagery list
                if (catidsToAdd.Any())
                {
                    if (groupLayer.Name == "Archive Imagery")
                    {
                        // download the browse images into ${project_home_directory}/Archive_PNG_DIR
                        string projectHomeDir = Project.Current.HomeFolderPath;

                        // Without a project home folder there is nowhere to write downloads, so
                        // the method returns. The removals above have already been applied.
                        if (projectHomeDir == null)
                        {
                            string errMsg = "Could not find ArcPro Project path. Error: \n";
                            MessageBox.Show(errMsg, "Image data error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        archivePngDir = projectHomeDir + @"\Archive_PNG_DIR";
                        // clear the old downloads only when no layer is kept: kept layers draw from their files here
                        if (layersToRemove.Count == layersInGroup.Count)
                            await DeleteAndRecreateDirectory(archivePngDir);

                        // New rasters are written into this folder and added to the group from
                        // there.
                        await DownloadTiffsFromService(browseServiceUrl, catidsToAdd, archivePngDir);
                    }
                    else if (groupLayer.Name == "Online Imagery")
                    {
                        await QueuedTask.Run(() => AddImagesWMS(catidsToAdd));
                    }
                    else if (groupLayer.Name == "Enhanced HD" || groupLayer.Name == "Enhanced Accuracy")
                    {
                        await QueuedTask.Run(() => AddImagesWMS(catidsToAdd));
                    }
                    // Runs only when something was added; a removal alone leaves visibility as it
                    // was.
                    await QueuedTask.Run(() => AtLeastOneImageOn());
                }
            }
            finally 
            { 
                _isRunning = false; 
            }



        }
        /// <summary>
        /// Builds one WMTS tiled layer per entry in the current imagery group, each restricted to
        /// one legacyIdentifier through cql_filter. The acomp and hd parameters follow the Module1
        /// check boxes. Layers are created hidden with caching off, and a failure on one entry
        /// shows a message box and moves on.
        /// </summary>
        private static void AddImagesWMTS(List<List<string>> catsToAdd)
        {

            //validate if it is ocean, bathymetry, land, or premium basemap
            GroupLayer iGroup = GetImageryGroupLayer();

            string layerName = "";
            if (iGroup.Name == "Enhanced HD")
            {
                layerName = "Dorlavan:EnhancedImagery";
            }
            if (iGroup.Name == "Enhanced Accuracy")
            {
                layerName = "Dorlavan:EnhancedAccuracy";
            }


            // Reverse works in place, so the caller's list ends up reversed as well.
            catsToAdd.Reverse();
            foreach (var catID in catsToAdd)
            {
                // Single quotes in the identifier are doubled so the CQL string literal stays
                // closed.
                string cql_filter = String.Format("legacyIdentifier='{0}'", catID[0].Replace("'", "''"));
                string imagesLayerName = catID[3];
                try
                {
                    // Create a server connection to the WMTS service
                    CIMInternetServerConnection myServerConnection = Module1.CreateMGPWmtsServerConnection(string.Format("{0}/streaming/v1/ogc/gwc/service/wmts?request=GetCapabilities", BaseUrl));
                    // Create a new WMTS service connection

                    var wmtsConnection = new CIMWMTSServiceConnection
                    {
                        ImageFormat = "image/png",
                        LayerName = layerName,
                        ServerConnection = myServerConnection,
                        Style = "_null",
                        TileMatrixSet = null,
                        Version = "1.0.0"
                    };
                    // set connection properties
                    var serviceCustomParams = new System.Collections.Generic.Dictionary<string, string> {
                { "cql_filter", cql_filter },
                { "dorlavan_api_key", apiToken },
                { "origin", "ArcPro" },
                    };

                    // IsChecked is a nullable bool; .Value throws on null, and the catch turns
                    // that into a message box for this entry.
                    if (Module1.Current.Check_Box_Acomp.IsChecked.Value) { serviceCustomParams.Add("acomp", "true"); }
                    else { serviceCustomParams.Add("acomp", "false"); };
                    if (Module1.Current.Check_Box_Hd.IsChecked.Value) { serviceCustomParams.Add("hd", "true"); }
                    else { serviceCustomParams.Add("hd", "false"); };
                    var wmtsParams = new LayerCreationParams(wmtsConnection)
                    {
                        Name = imagesLayerName,
                        ServiceCustomParameters = serviceCustomParams,
                        IsVisible = true
                    };

                    var wmsLayer = LayerFactory.Instance.CreateLayer<TiledServiceLayer>(wmtsParams, iGroup);
                    // Each layer starts hidden; AtLeastOneImageOn later decides whether one should
                    // be shown.
                    wmsLayer.SetVisibility(false);
                    wmsLayer.SetCacheOptions(LayerCacheType.None);
                }
                catch (Exception ex)
                {
                    string errMsg = "Could not load image data please try again. Error: \n" + ex.Message;
                    MessageBox.Show(errMsg, "Image data error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return;
        }
        /// <summary>
        /// Creates one WMS 1.3.0 layer per entry in the current imagery group, each limited to one
        /// image by a legacyIdentifier CQL filter. Each layer's footprint extent is recorded for
        /// Zoom to Image. The service layer name follows the group name. Layers are added hidden
        /// with caching off, and a failure on one entry shows a message box while the loop
        /// continues.
        /// </summary>
        private static void AddImagesWMS(List<List<string>> catsToAdd)
        {

            //validate if it is ocean, bathymetry, land, or premium basemap and set styles in connection
            GroupLayer iGroup = GetImageryGroupLayer();

            string layerName = "";
            if (iGroup.Name == "Online Imagery")
            {
                layerName = "Dorlavan:Imagery";
            }
            if (iGroup.Name == "Enhanced HD")
            {
                layerName = "Dorlavan:EnhancedImagery";
            }
            if (iGroup.Name == "Enhanced Accuracy")
            {
                layerName = "Dorlavan:EnhancedAccuracy";
            }


            // Reverse works in place, so the caller's list is reversed too.
            catsToAdd.Reverse();
            foreach (var catID in catsToAdd)
            {
                // catID is [legacyId, source, acqDate, layerLabel, minx?, miny?, maxx?, maxy?] — the last 4 are the
                // WGS84 footprint extent captured from the WFS feature geometry, when present.
                string cql_filter = String.Format("legacyIdentifier='{0}'", catID[0].Replace("'", "''"));
                string imagesLayerName = catID[3];
                try
                {
                    // Create a server connection to the WMS service
                    CIMInternetServerConnection myServerConnection = Module1.CreateMGPWmtsServerConnection(string.Format("{0}/streaming/v1/ogc/ows?request=getcapabilities", BaseUrl));
                    // Create a new WMS service connection

                    var wmsConnection = new CIMWMSServiceConnection
                    {
                        LayerName = layerName,
                        ServerConnection = myServerConnection,
                        Version = "1.3.0"
                    };

                    var serviceCustomParams = new Dictionary<string, string>
                    {
                        { "cql_filter", cql_filter },
                        { "dorlavan_api_key", apiToken },
                        { "origin", "ArcPro" }
                    };
                    // Only the enhanced services get the hd and acomp parameters. Online Imagery
                    // requests carry just the filter, the key and the origin.
                    if (layerName == "Dorlavan:EnhancedImagery" | layerName == "Dorlavan:EnhancedAccuracy")
                    {
                        if (Module1.Current.Check_Box_Hd.IsChecked.Value) { serviceCustomParams.Add("hd", "true"); }
                        else { serviceCustomParams.Add("hd", "false"); };
                        if (Module1.Current.Check_Box_Acomp.IsChecked.Value) { serviceCustomParams.Add("acomp", "true"); }
                        else { serviceCustomParams.Add("acomp", "false"); };
                    }

                    var wmsParams = new LayerCreationParams(wmsConnection)
                    {
                        ServiceCustomParameters = serviceCustomParams,
                        Name = imagesLayerName,
                        IsVisible = true
                    };

                    // The layer is created inside iGroup, so its Parent supplies the group name
                    // that ExtentCacheKey and IsToolWmsLayer rely on.
                    var wmsLayer = LayerFactory.Instance.CreateLayer<WMSLayer>(wmsParams, iGroup);
                    wmsLayer.SetVisibility(false);
                    wmsLayer.SetCacheOptions(LayerCacheType.None);

                    // Persist footprint extent on the layer for Zoom to Image.
                    StoreImageExtent(wmsLayer, catID);
                }
                catch (Exception ex)
                {
                    string errMsg = "Could not load image data please try again. Error: \n" + ex.Message;
                    MessageBox.Show(errMsg, "Image data error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }



        }
        /// <summary>
        /// When more than four images are requested and none in the group is visible, the first
        /// layer is turned on; with four or fewer, nothing changes. An empty or missing group
        /// throws, and that is reported as no matching imagery.
        /// </summary>
        private static void AtLeastOneImageOn()
        {
            GroupLayer iGroup = GetImageryGroupLayer();
            try
            {
                if (ImageryCountComboBox.CurrentValue > 4)
                {
                    if (iGroup.Layers.Any(gl => gl.IsVisible) == true) { return; }
                    iGroup.Layers.First().SetVisibility(true);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "Could not find any imagery that matches your search criteria. Error: \n" + ex.Message;
                MessageBox.Show(errMsg, "Filter error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Looks up the group named by the imagery type combo box among all layers of the active
        /// map, nested ones included. As a side effect it stores that name in groupLayerName. If
        /// several groups share the name, the last one in flattened order is returned. Having no
        /// active view, or any other exception, gives null.
        /// </summary>
        public static GroupLayer GetImageryGroupLayer()
        {
            //gets current imagery group layer
            try
            {
                // set group layer name from the selected imagery type
                groupLayerName = ImageryTypeComboBox.ImageryValue;

                ArcGIS.Desktop.Mapping.GroupLayer layer = null;
                foreach (var gl in ArcGIS.Desktop.Mapping.MapView.Active.Map.GetLayersAsFlattenedList().OfType<ArcGIS.Desktop.Mapping.GroupLayer>().ToList())
                {
                    if (gl.Name.Equals(groupLayerName))
                    {
                        layer = gl;
                    }
                }
                return layer;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Removes the folder and its contents, ignoring any delete failure, then makes sure the
        /// folder exists. CreateDirectory does nothing when the folder is still there.
        /// </summary>
        public static async Task DeleteAndRecreateDirectory(string directoryPath)
        {
            // Check if the directory exists
            if (Directory.Exists(directoryPath))
            {
                try
                {
                    // Delete the directory along with all its contents
                    Directory.Delete(directoryPath, recursive: true);
                }
                catch (Exception)
                {
                }
            }

            // Recreate the directory after deletion
            Directory.CreateDirectory(directoryPath);
        }
        /// <summary>
        /// Downloads one browse image per entry into the folder. Each is added inside the imagery
        /// group as a hidden, collapsed raster layer named with the entry's label. The group is
        /// hidden during the downloads and shown again afterwards. A failure on one entry shows a
        /// message box and the loop moves on.
        /// </summary>
        public static async Task DownloadTiffsFromService(string serviceUrl, List<List<string>> catsToAdd, string downloadFolderPath)
        {
            //validate if it is ocean, bathymetry, land, or premium basemap
            GroupLayer imageryGroupLayer = GetImageryGroupLayer();
            if (imageryGroupLayer != null)
            {
                await QueuedTask.Run(() =>
                {
                    // hide the group while the images are downloaded
                    imageryGroupLayer.SetVisibility(false);
                });
            }

            // Reverse works in place on the caller's list.
            catsToAdd.Reverse();
            foreach (var catId in catsToAdd)
            {
                // The query is appended to serviceUrl as is, so the URL must already end in '?' or
                // '&'.
                string cqlFilter = String.Format("image_id={0}", catId[0]);
                try
                {
                    string finalUrl = serviceUrl + cqlFilter;

                    using (HttpClient httpClient = new HttpClient())
                    {
                        // Here the key goes in a request header, not in the query string as it
                        // does for the WFS and WMS calls.
                        httpClient.DefaultRequestHeaders.Add("Dorlavan-Api-Key", apiToken);

                        HttpResponseMessage response = await httpClient.GetAsync(finalUrl);

                        if (response.IsSuccessStatusCode)
                        {
                            if (!Directory.Exists(downloadFolderPath))
                            {
                                Directory.CreateDirectory(downloadFolderPath);
                            }
                            using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                // The file is named by the entry id, and FileMode.Create
                                // overwrites an earlier download of the same image.
                                string fileName = string.Format("{0}.tif", catId[0]);
                                string filePath = Path.Combine(downloadFolderPath, fileName);

                                using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                                {
                                    await contentStream.CopyToAsync(fileStream);
                                }
                                
                                Console.WriteLine("TIFF downloaded successfully to: " + filePath);
                                // add tiff to layer
                                await QueuedTask.Run(() =>
                                {
                                    // Layer creation runs on the MCT, from the file path, inside
                                    // the imagery group.
                                    Layer rasterLayer = LayerFactory.Instance.CreateLayer(new Uri(filePath), imageryGroupLayer);

                                    if (rasterLayer != null)
                                    {
                                        // Renaming to the label lets CompareImages recognise this
                                        // layer on the next refresh instead of adding it again.
                                        rasterLayer.SetName(catId[3]);
                                        rasterLayer.SetVisibility(false);
                                        rasterLayer.SetExpanded(false);

                                    }
                                });
                            }
                        }
                        else
                        {
                            MessageBox.Show("Failed to download TIFF. Status code: " + response.StatusCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error downloading TIFF: " + ex.Message);
                }
            }
            // turn the layer back on
            if (imageryGroupLayer != null)
            {
                // Runs after the loop whatever happened to individual downloads, so an existing
                // group is shown again.
                await QueuedTask.Run(() =>
                {
                    imageryGroupLayer.SetVisibility(true);
                });
            }
        }
    }
}
