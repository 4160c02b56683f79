using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping.Events;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using ArcGIS.Core.CIM;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace MelroNor
{
    /// <summary>
    /// View model for the image properties dock pane.
    /// </summary>
    public class ImagePropertiesDockpaneViewModel : DockPane
    {
        /// <summary>
        /// Shared across instances. It is not written anywhere in this class.
        /// </summary>
        public static string LastCatid = null;

        private WFSGetFeature featureGetter = new WFSGetFeature();

        internal const string DockPaneID = "MelroNor_ImagePropertiesDockpane";

        /// <summary>
        /// Replaced on every lookup rather than updated in place. Null when the selected layer has
        /// no recognised source.
        /// </summary>
        private SortedDictionary<string, string> _currentFeatureProps;

        /// <summary>
        /// Each row is a two-item list: display label, then value, or an empty string when the
        /// value is missing.
        /// </summary>
        private ObservableCollection<List<string>> _featureProperties;

        /// <summary>
        /// Dialog constructor.
        /// </summary>
        public ImagePropertiesDockpaneViewModel()
        {
            // Subscribe to events when the selected TOC item changes
            Module1.TOCSelectionChangedToken = TOCSelectionChangedEvent.Subscribe(OnSelectedItemChanged);
        }

        // Image properties as detected by last click
        public SortedDictionary<string, string> CurrentFeatureProps
        {
            get
            {
                return _currentFeatureProps;
            }

            set
            {
                _currentFeatureProps = value;
            }
        }

        // Image properties sorted by defined order
        public ObservableCollection<List<string>> FeatureProperties
        {
            get
            {
                return _featureProperties;
            }

            set
            {
                _featureProperties = value;
            }
        }

        /// <summary>
        /// Event handler for TOC selection change. Triggers enabling of toolbar buttons for footprint layers.
        //  Triggers population of footprint info dock pane if dock pane is open.
        /// </summary>
        /// <param name="args"></param>
        private async void OnSelectedItemChanged(MapViewEventArgs args)
        {
            // Check login state
            if (Module1.LoggedIn)
            {
                // Layer selection and data connections are read on the MCT. Nothing runs while
                // logged out.
                await QueuedTask.Run(() =>
                {
                    var currentLayers = MapView.Active?.GetSelectedLayers();

                    // Enable Zoom to Image only for an online streaming layer that has stored footprint extent
                    if (currentLayers == null)
                        return;
                    // Properties are refreshed only for a single selected layer. With zero or
                    // several layers the properties already shown stay, and Zoom to Image is
                    // turned off.
                    if (currentLayers.Count == 1)
                    {
                        Layer selectedLayer = currentLayers.ElementAt(0);
                        CheckLayerType(selectedLayer);
                        // Zoom to Image needs both a tool WMS layer and a stored footprint extent.
                        Boolean hasExtent= ImageStream.IsToolWmsLayer(selectedLayer) && ImageStream.GetStoredImageExtent(selectedLayer) != null;
                        ZoomToImage.ToggleZoomToImageBtnState(hasExtent);
                    }
                    else
                    {
                        ZoomToImage.ToggleZoomToImageBtnState(false);
                    }
                });
            }

        }

        public void CheckLayerType(Layer selectedLayer)
        {
            // Disable exploitation analytics for NO selected layer
            if (selectedLayer == null)
            {
                RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                CurrentFeatureProps = null;
                NotifyPropertyChanged(nameof(CurrentFeatureProps));
                FeatureProperties = null;
                NotifyPropertyChanged(nameof(FeatureProperties));
            }
            else
            {
                // Get the layer's data connection
                CIMDataConnection dataConnection = selectedLayer.GetDataConnection();

                if (dataConnection != null)
                {
                    // Get the connection as a json string and parse it to fetch desired params
                    string connectionJson = dataConnection.ToJson();
                    // The connection is read as JSON so that either layerName (WMS) or
                    // workspaceConnectionString (raster folder) can be checked without knowing the
                    // CIM subtype.
                    JToken myObj = JObject.Parse(connectionJson);
                    string layerName = (string)myObj["layerName"];
                    string workspaceConnection = (string)myObj["workspaceConnectionString"];

                    // A layerName that matches none of the three names below leaves the button and
                    // the shown properties as they were. The workspace check is only reached when
                    // layerName is absent.
                    if (layerName != null)
                    {
                        // Enable exploit btn for external imaging layers only
                        if (layerName.Equals("Dorlavan:Imagery"))
                        {
                            RasterAnalyticsViewModel.ToggleExploitBtnState(true);
                            GetOnlineImageProperties(myObj);
                        }
                        else if (layerName.Equals("Dorlavan:EnhancedImagery"))
                        {
                            RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                            GetEnhancedImageProperties(myObj, false);
                        }
                        else if (layerName.Equals("Dorlavan:EnhancedAccuracy"))
                        {
                            RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                            GetEnhancedImageProperties(myObj, true);
                        }
                    }
                    else if (workspaceConnection != null && (workspaceConnection.Contains("Archive_PNG_DIR") || workspaceConnection.Contains("Archive_Search_PNG_DIR")))
                    {
                        // Archive PNG folders count as external imagery, so exploitation is
                        // enabled for them.
                        RasterAnalyticsViewModel.ToggleExploitBtnState(true);
                        GetArchiveImageProperties(myObj);
                    }

                    else
                    {
                        RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                        CurrentFeatureProps = null;
                        NotifyPropertyChanged(nameof(CurrentFeatureProps));
                        FeatureProperties = null;
                        NotifyPropertyChanged(nameof(FeatureProperties));
                    }
                }
                else
                {
                    // "Disable" exploitation analytics for local layers
                    RasterAnalyticsViewModel.ToggleExploitBtnState(false);
                    CurrentFeatureProps = null;
                    NotifyPropertyChanged(nameof(CurrentFeatureProps));
                    FeatureProperties = null;
                    NotifyPropertyChanged(nameof(FeatureProperties));
                }
            }
        }

        /// <summary>
        /// Gets image properties for an online streaming WMS layer.
        /// </summary>
        /// <param name="details"> JSON token containing the unique catID for the selected image </param>
        public async void GetOnlineImageProperties(dynamic details)
        {
            // Get catId of selected layer
            string catIdField = (string)details["capabilitiesParameters"]["propertySetItems"][1];
            // The identifier is the text between the first pair of single quotes. For example,
            // "x='ABC'" splits to ["x=", "ABC", ""], giving "ABC". A value without a quote throws
            // IndexOutOfRange.
            string[] fieldParts = catIdField.Split("'");
            string identifier = fieldParts[1];


            // cat Ids have prefix of 16 characters, inventory Ids always contain "-inv"
            dynamic feat;
            // A 16-character identifier, or one whose last '-' segment is "inv" (e.g. "a-b-inv"),
            // is looked up as a catalog ID. Anything else is looked up as a feature ID.
            if (identifier.Trim().Length == 16 || identifier.Split('-')[identifier.Split('-').Length - 1] == "inv")
            {
                feat = await featureGetter.GetFeatureByCatId(identifier, true, false);
            }
            else
            {
                feat = await featureGetter.GetFeatureByFeatureId(identifier);
            }

            if (feat == null)
            {
                // Execution continues after this message. With a null feature the dictionary comes
                // back empty, so the pane shows every label with an empty value.
                MessageBox.Show("GetFeature request failed! Identifier: " + identifier, "GetFeature Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Get the feature's properties as a sorted dictionary showing all properties ascending
            CurrentFeatureProps = GetFeaturePropertiesDictionary(feat);

            try
            {
                // Cloud cover arrives as a fraction and is shown as a percent with one decimal:
                // 0.1234 becomes 12.3. A missing or unparsable value is left as it was.
                float ccDec = float.Parse(CurrentFeatureProps["cloudCover"], System.Globalization.CultureInfo.InvariantCulture);
                double ccPct = Math.Round(ccDec * 100.0, 1);
                CurrentFeatureProps["cloudCover"] = ccPct.ToString();
            }
            catch { }

            // Add an age property for easier viewing in dock pane
            try
            {
                // Parse acquisition date into the date component
                DateTime acqDate = DateTime.Parse(CurrentFeatureProps["acquisitionDate"], System.Globalization.CultureInfo.InvariantCulture);
                // Whole calendar days between today and the acquisition date, with times ignored.
                // Acquired the day before today gives 1. DateTime.Parse converts a zoned value to
                // local time first.
                int age = (DateTime.Now.Date - acqDate.Date).Days;

                // Parse acquisition date into time component and remove fractional seconds
                DateTime acqTime = acqDate.AddTicks(-(acqDate.Ticks % TimeSpan.TicksPerSecond));

                // Add throws if "age" already exists. The catch then also skips
                // acquisitionDate_time.
                CurrentFeatureProps.Add("age", age.ToString());
                CurrentFeatureProps.Add("acquisitionDate_time", acqTime.TimeOfDay.ToString());
            }
            catch { }

            try
            {
                // Combine units and machine-readable gsd response
                string gsd = CurrentFeatureProps["groundSampleDistance"];
                string unit = CurrentFeatureProps["groundSampleDistanceUnit"];
                // Appends the unit after a space. If either key is missing, the value stays
                // unchanged.
                CurrentFeatureProps["groundSampleDistance"] = gsd + " " + unit;
            }
            catch { }

            // This dictionary is for displaying fields in a defined dock pane order
            Dictionary<string, string> mapper = new Dictionary<string, string>();
            // Rows are shown in the order this loop enumerates the mapper. Labels must be unique,
            // or Add throws.
            mapper.Add("Image ID", "featureId");
            mapper.Add("Product Type", "productType");
            mapper.Add("Sensor", "source");
            mapper.Add("Acquisition Date", "acquisitionDate");
            mapper.Add("Age Days", "age");
            // Shares its source key with Acquisition Date. The loop below rewrites this row's
            // value as a time only.
            mapper.Add("Acquisition Time UTC", "acquisitionDate"); // Hh:MM:Ss is part of acquisitionDate value
            mapper.Add("Time of Day", "localTimeOfDay");
            mapper.Add("Image Ingest Date", "createdDate");
            mapper.Add("Cloud Cover", "cloudCover");
            mapper.Add("Sensor Type", "sensorType");
            mapper.Add("Off Nadir Angle", "offNadirAngle");
            mapper.Add("NIIRS", "niirs");
            mapper.Add("Ground Sample Distance", "groundSampleDistance");
            mapper.Add("Sun Elevation", "sunElevation");
            mapper.Add("Sun Azimuth", "sunAzimuth");
            mapper.Add("Product Name", "productName");
            mapper.Add("CRS", "crs");
            mapper.Add("Per Pixel X", "resolutionX");
            mapper.Add("Per Pixel Y", "resolutionY");
            mapper.Add("Archive Catalog ID", "legacyIdentifier");
            mapper.Add("Legacy Description", "legacyDescription");
            mapper.Add("Is Private", "isPrivate");
            mapper.Add("CE90 Accuracy", "ce90Accuracy");

            _featureProperties = new ObservableCollection<List<string>>();

            // Check whether Radiometrically Enhanced newer metadata fields are present
            // PRJ and Legacy fields not yet updated to new enhanced product names
            string spatialAccuracyCheck = null;
            CurrentFeatureProps.TryGetValue("spatialAccuracy", out spatialAccuracyCheck);
            string productTypeCheck = null;
            CurrentFeatureProps.TryGetValue("productType", out productTypeCheck);
            // Without spatialAccuracy, a Production Level row is added that reads processingLevel.
            // The Remove only matters if that label is already present.
            if (string.IsNullOrEmpty(spatialAccuracyCheck))
            {
                // Replace old legacy field names with new names
                mapper.Remove("Production Level");
                mapper.Add("Production Level", "processingLevel");
            }
            // Without productType, the Product Type row reads bandDescription instead.
            if (string.IsNullOrEmpty(productTypeCheck))
            {
                mapper.Remove("Product Type");
                mapper.Add("Product Type", "bandDescription");
            }
            
            foreach (KeyValuePair<string, string> entry in mapper)
            {
                var value = "";
                if (CurrentFeatureProps.TryGetValue(entry.Value, out value))
                {
                    // A value ending in Z with time 10:15:30.75 shows "10:15:30 UTC". A value with
                    // no offset is assumed local. If parsing fails, the raw text is shown.
                    if (entry.Key.ToLower() == "acquisition time utc" && DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset dto))
                    {
                        // Display 24 hour time with seconds in UTC
                        value = dto.ToString("HH:mm:ss") + " UTC";
                    }
                    _featureProperties.Add(new List<string>() { entry.Key, value });
                }
                else
                {
                    _featureProperties.Add(new List<string>() { entry.Key, "" });
                }
                // The field is replaced directly, so the NotifyPropertyChanged calls below are
                // what refresh the view.
                value = null;
            }
            // Notify the dock pane that property dictionaries changed
            NotifyPropertyChanged(nameof(CurrentFeatureProps));
            NotifyPropertyChanged(nameof(FeatureProperties));
            // Opens the pane if it exists, so selecting a layer brings the properties into view.
            Show();
        }

        /// <summary>
        /// Gets image properties for an online Radiometrically Enhanced streaming WMS layer.
        /// </summary>
        /// <param name="details"> JSON token containing the unique catID for the selected image </param>
        public async void GetEnhancedImageProperties(dynamic details, Boolean accuracy)
        {
            // Get catId of selected layer
            string catIdField = (string)details["capabilitiesParameters"]["propertySetItems"][1];
            string[] fieldParts = catIdField.Split("'");
            // The catalog ID sits between the first pair of single quotes, as in the plain online
            // path. A value without a quote throws.
            string catId = fieldParts[1];

            // Before deserialisation, these four list-valued fields are stripped. The strip runs
            // only when eo:bands is present and expects the other three to be present with it;
            // Property returns null for an absent name, and calling Remove on it throws.
            dynamic feat = await featureGetter.GetFeatureByCatId(catId, true, true);

            if (feat == null)
            {
                MessageBox.Show("GetFeature request failed! CatId: " + catId, "GetFeature Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                // Unlike the plain online path, a failed lookup stops here and leaves the previous
                // properties shown.
                return;
            }
            
            // Remove bands, eo:bands, instruments, associations, stereo_pair_identifiers before catching properties into a dict
            if (feat.properties["eo:bands"] != null)
            {
                ((JObject)feat.properties).Property("eo:bands").Remove();
                ((JObject)feat.properties).Property("instruments").Remove();
                ((JObject)feat.properties).Property("associations").Remove();
                ((JObject)feat.properties).Property("stereo_pair_identifiers").Remove();
            }

            // Get the feature's properties as a sorted dictionary showing all properties ascending
            CurrentFeatureProps = GetFeaturePropertiesDictionary(feat);

            try
            {
                // Reset cloudcover to 1 tenth place
                float ccDec = float.Parse(CurrentFeatureProps["cloudCover"], System.Globalization.CultureInfo.InvariantCulture);
                double ccPct = Math.Round(ccDec * 100.0, 1);
                CurrentFeatureProps["cloudCover"] = ccPct.ToString();
            }
            catch { }

            // Add an age property for easier viewing in dock pane
            try
            {
                // Parse acquisition date into the date component
                DateTime acqDate = DateTime.Parse(CurrentFeatureProps["acquisitionDate"], System.Globalization.CultureInfo.InvariantCulture);
                int age = (DateTime.Now.Date - acqDate.Date).Days;

                // Parse acquisition date into time component and remove fractional seconds
                DateTime acqTime = acqDate.AddTicks(-(acqDate.Ticks % TimeSpan.TicksPerSecond));

                CurrentFeatureProps.Add("age", age.ToString());
                CurrentFeatureProps.Add("acquisitionDate_time", acqTime.TimeOfDay.ToString());
            }
            catch { }

            try
            {
                // Combine units and machine-readable gsd response
                string gsd = CurrentFeatureProps["groundSampleDistance"];
                string unit = CurrentFeatureProps["groundSampleDistanceUnit"];
                CurrentFeatureProps["groundSampleDistance"] = gsd + " " + unit;
            }
            catch { }

            // This dictionary is for displaying fields in a defined dock pane order
            Dictionary<string, string> mapper = new Dictionary<string, string>();
            mapper.Add("Image ID", "featureId");
            mapper.Add("Sensor", "source");
            mapper.Add("Acquisition Date", "acquisitionDate");
            mapper.Add("Age Days", "age");
            mapper.Add("Acquisition Time UTC", "acquisitionDate"); // Hh:MM:Ss is part of acquisitionDate value
            mapper.Add("Time of Day", "localTimeOfDay");
            mapper.Add("Image Ingest Date", "createdDate");
            mapper.Add("Cloud Cover", "cloudCover");
            mapper.Add("Sensor Type", "sensorType");
            mapper.Add("Off Nadir Angle", "offNadirAngle");
            mapper.Add("Ground Sample Distance", "groundSampleDistance");
            mapper.Add("Sun Elevation", "sunElevation");
            mapper.Add("Sun Azimuth", "sunAzimuth");
            mapper.Add("Product Name", "productName");
            mapper.Add("CRS", "crs");
            mapper.Add("Per Pixel X", "resolutionX");
            mapper.Add("Per Pixel Y", "resolutionY");
            mapper.Add("Archive Catalog ID", "legacyIdentifier");
            mapper.Add("Is Private", "isPrivate");
            mapper.Add("CE90 Accuracy", "ce90Accuracy");

            // After this loop there is exactly one row per mapper entry (20). The inserts at 14
            // and 15 therefore always have room, and they place the two Enhanced rows next to each
            // other.
            _featureProperties = new ObservableCollection<List<string>>();
            foreach (KeyValuePair<string, string> entry in mapper)
            {
                var value = "";
                if (CurrentFeatureProps.TryGetValue(entry.Value, out value))
                {
                    if (entry.Key.ToLower() == "acquisition time utc" && DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset dto))
                    {
                        // Display 24 hour time with seconds in UTC
                        value = dto.ToString("HH:mm:ss") + " UTC";
                    }
                    _featureProperties.Add(new List<string>() { entry.Key, value });
                }
                else
                {
                    _featureProperties.Add(new List<string>() { entry.Key, "" });
                }
                value = null;
            }

            // True only for the EnhancedAccuracy layer. The two flags are always opposite.
            if (accuracy)
            {
                List<string> enhancedHD = new List<string>() { "Enhanced HD", "False" };
                _featureProperties.Insert(14, enhancedHD);

                List<string> enhancedAcc = new List<string>() { "Enhanced Accuracy", "True" };
                _featureProperties.Insert(15, enhancedAcc);
            }
            else
            {
                List<string> enhancedHD = new List<string>() { "Enhanced HD", "True" };
                _featureProperties.Insert(14, enhancedHD);

                List<string> enhancedAcc = new List<string>() { "Enhanced Accuracy", "False" };
                _featureProperties.Insert(15, enhancedAcc);
            }

            // Notify the dock pane that property dictionaries changed
            NotifyPropertyChanged(nameof(CurrentFeatureProps));
            NotifyPropertyChanged(nameof(FeatureProperties));
            Show();
        }

        /// <summary>
        /// Gets image properties for an Archive PNG directory.
        /// </summary>
        /// <param name="details"> JSON token containing the unique catID for the selected image </param>
        public async void GetArchiveImageProperties(dynamic details)
        {
            // Get catId of selected layer
            string catIdTiff = (string)details["dataset"];
            // Removes every ".tif" in the dataset name: "X.tif" gives "X".
            string catId = catIdTiff.Replace(".tif", "");

            dynamic feat = await featureGetter.GetFeatureByCatId(catId, false, false);

            if (feat == null)
            {
                // Execution continues with an empty dictionary, so the pane shows labels with
                // empty values.
                MessageBox.Show("GetFeature request failed! CatId: " + catId, "GetFeature Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // Remove bands, eo:bands, instruments, associations, stereo_pair_identifiers before catching properties into a dict
                if (feat.properties["eo:bands"] != null)
                {
                    ((JObject)feat.properties).Property("eo:bands").Remove();
                    ((JObject)feat.properties).Property("instruments").Remove();
                    ((JObject)feat.properties).Property("associations").Remove();
                    ((JObject)feat.properties).Property("stereo_pair_identifiers").Remove();
                }
            }

            // Get the feature's properties as a sorted dictionary showing all properties ascending
            CurrentFeatureProps = GetFeaturePropertiesDictionary(feat);

            // Reset cloudcover to 1 tenth place
            try
            {
                // This source gives cloud cover already as a percent, so it is only rounded to one
                // decimal: 12.34 becomes 12.3. It is added under the cloudCover key that the
                // mapper reads.
                float ccDec = float.Parse(CurrentFeatureProps["eo:cloud_cover"], System.Globalization.CultureInfo.InvariantCulture);
                float roundedCcValue = (float)Math.Round(ccDec, 1);
                CurrentFeatureProps.Add("cloudCover", roundedCcValue.ToString());
            }
            catch { }

            // Add an age property for easier viewing in dock pane
            try
            {
                // Parse acquisition date into the date component
                DateTime acqDate = DateTime.Parse(CurrentFeatureProps["collect_time_start"], System.Globalization.CultureInfo.InvariantCulture);
                // Age is counted from collect_time_start, using the same whole-day rule as the
                // online paths.
                int age = (DateTime.Now.Date - acqDate.Date).Days;

                // Parse acquisition date into time component and remove fractional seconds
                DateTime acqTime = acqDate.AddTicks(-(acqDate.Ticks % TimeSpan.TicksPerSecond));

                CurrentFeatureProps.Add("age", age.ToString());
                CurrentFeatureProps.Add("acquisitionDate_time", acqTime.TimeOfDay.ToString());
            }
            catch { }

            try
            {
                // Combine units and machine-readable gsd response
                string gsd = CurrentFeatureProps["gsd"];
                string unit = "Meter";
                CurrentFeatureProps.Add("groundSampleDistance", gsd + " " + unit);
                // Add featureId to dict for easier mapping
                string tempTitle = CurrentFeatureProps["title"].ToString();
                // The title is split on spaces: the last word becomes featureId and the second
                // word becomes source. For "a WV02 b c", source is "WV02" and featureId is "c". A
                // one-word title throws before anything is added.
                string satId = tempTitle.Split(' ')[tempTitle.Split(' ').Length - 1];
                string satSource = tempTitle.Split(' ')[1];
                CurrentFeatureProps.Add("featureId", satId);
                CurrentFeatureProps.Add("source", satSource);
                string satType = "";
                // Only WV01 is treated as panchromatic. Every other source is labelled msi.
                if (satSource == "WV01")
                {
                    satType = "pan";
                }
                else
                {
                    satType = "msi";
                }
                CurrentFeatureProps.Add("productType", satType);
            }
            catch { }

            // This dictionary is for displaying fields in a defined dock pane order
            Dictionary<string, string> mapper = new Dictionary<string, string>();
            mapper.Add("Product Type", "productType");
            mapper.Add("Sensor", "source");
            mapper.Add("Acquisition Date", "collect_time_start");
            mapper.Add("Time of Day", "local_time_of_day");
            mapper.Add("Time of Day UTC", "utc_time_of_day");
            mapper.Add("Cloud Cover", "cloudCover");
            mapper.Add("Off Nadir Angle", "off_nadir_min");
            mapper.Add("Ground Sample Distance", "groundSampleDistance");
            mapper.Add("Sun Elevation", "view:sun_elevation");
            mapper.Add("Sun Azimuth", "view:sun_azimuth");
            mapper.Add("Target Azimuth", "target_to_spacecraft_azimuth_avg");
            mapper.Add("Target Elevation", "target_to_spacecraft_elevation_avg");
            mapper.Add("Satellite Azimuth", "spacecraft_to_target_azimuth_avg");
            // Shows the featureId taken from the title, not the dataset name.
            mapper.Add("Archive Catalog ID", "featureId");

            _featureProperties = new ObservableCollection<List<string>>();
            foreach (KeyValuePair<string, string> entry in mapper)
            {
                var value = "";
                if (CurrentFeatureProps.TryGetValue(entry.Value, out value))
                {
                    _featureProperties.Add(new List<string>() { entry.Key, value });
                }
                else
                {
                    _featureProperties.Add(new List<string>() { entry.Key, "" });
                }
                value = null;
            }

            // Notify the dock pane that property dictionaries changed
            NotifyPropertyChanged(nameof(CurrentFeatureProps));
            NotifyPropertyChanged(nameof(FeatureProperties));
            Show();
        }

        /// <summary>
        /// Gets json of all feature properties of the current footprint.
        /// </summary>
        /// <param name="feature"></param>The clicked footprint clicked in the data source
        /// /// <returns> Dictionary serialization of the feature properties </returns>
        public static SortedDictionary<string, string> GetFeaturePropertiesDictionary(dynamic feature)
        {
            // For a non-null feature this is replaced by the deserialised dictionary, which uses
            // the default ordinal, case-sensitive ordering. Key lookups are then case-sensitive.
            SortedDictionary<string, string> propsDict = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (feature != null)
            {
                // Values are read as strings, so nested arrays or objects left in properties make
                // this throw. The enhanced and archive paths strip such fields first.
                propsDict = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(feature.SelectToken("properties").ToString());
            }
            return propsDict;
        }

        internal static void Show()
        {
            // Nothing happens if the pane has never been created.
            DockPane pane = FrameworkApplication.DockPaneManager.Find(DockPaneID);
            if (pane == null)
                return;

            // The visibility change is marshalled to the UI thread, because callers start inside
            // QueuedTask.Run.
            FrameworkApplication.Current.Dispatcher.Invoke(() =>
            {
                pane.IsVisible = true;
            });
        }

        /// <summary>
        /// Hide the DockPane from view.
        /// </summary>
        internal static void Hide()
        {
            // As in Show, a pane that does not exist is ignored.
            DockPane pane = FrameworkApplication.DockPaneManager.Find(DockPaneID);
            if (pane != null)
            {
                pane.Hide();
            }
        }

    }
}
