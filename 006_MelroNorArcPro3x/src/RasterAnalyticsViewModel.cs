/*
 * Backs a raster analytics window. Setting ImageName parses the name into a sensor name, date text
 * and image id, then blocks while PopulateBands looks up the id's legacy identifier if needed and
 * posts it to the discovery search to collect the image's band names. The setter then fills the
 * image-type, band and preset lists and picks default red, green and blue channels, which
 * SelImageType and ExpPresets later rewrite. bandsList, vehicleName and legacyImageId are set
 * during that load and read by the later handlers, so ImageName has to be set before Apply or
 * Reset do anything meaningful. Apply passes the chosen channels to ExploitImage, Clear hides its
 * graphics layer, and a search with no result shows a message, clears the form and closes any open
 * window of this kind.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Layouts;
using System.Windows;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Net.Http;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Linq.Expressions;
using ArcGIS.Core.CIM;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;



namespace MelroNor
{
    internal class RasterAnalyticsViewModel : PropertyChangedBase
    {
        public RasterAnalyticsViewModel()
        {
        }
        
        /// <summary>
        /// Shows the missing-image message, clears the flag so the next load starts fresh, then
        /// sets ImageName to null, which re-enters the setter and takes its reset branch to empty
        /// every list and channel.
        /// </summary>
        private void NoImageFoundNotify()
        {
            MessageBox.Show("The cloud-optimized archive contains no image for id: " + imageId);
            noImageFound = false;
            ImageName = null;
        }

        /// <summary>
        /// Parsed response of the last successful search, also returned by PopulateBands.
        /// </summary>
        private dynamic jsonResults;

        private string vehicleName;
        private string dateStr;
        /// <summary>
        /// Set by the ImageName setter; it stays empty when the name cannot be parsed.
        /// </summary>
        private string imageId;
        /// <summary>
        /// Id actually sent to the search, either imageId or the legacyIdentifier found for it;
        /// fetchExploitImagery passes this one, not imageId.
        /// </summary>
        private string legacyImageId;

        /// <summary>
        /// Band names from the last search that returned features; a request that throws leaves the
        /// previous contents in place.
        /// </summary>
        private List<string> bandsList = new List<string>();

        private string? _imageName;
        /// <summary>
        /// Setting this drives the whole load: parse, search, then fill the lists, while null
        /// clears them. No change notification is raised for ImageName itself.
        /// </summary>
        public string ImageName
        {
            get
            {
                return _imageName;
            }
            set
            {
                // Assigning the same name again returns here, so the service is not called a
                // second time.
                if (_imageName == value)
                    return;

                _imageName = value;
                BusyVisibility = true;
                if(_imageName == null)
                {
                    //we just reset so get out of here
                    ImageTypes = null;
                    ExploitsList = null;
                    Bands = null;
                    RedChannelBand = null;
                    GreenChannelBand = null;
                    BlueChannelBand = null;
                    return;
                }
                

                // Splitting on both '-' and '/' makes the first token the sensor name in either
                // format, e.g. "LG01" or "WV03".
                vehicleName = _imageName.Split('-', '/')[0];
                // Only "LG06" turns HD off; every other sensor, including unknown ones, enables
                // it.
                if(vehicleName == "LG06")
                {
                    HDEnabled = false;
                }
                else
                {
                    HDEnabled = true;
                }

                // Cleared so that a name which fails to parse leaves both empty instead of keeping
                // the previous image's values.
                imageId = "";
                dateStr = "";

                // Handle different formats:
                //  - new: LG01/2024-12/profile-xxx/17dec06110243-P1BS-504823880050_01_P001-BGN
                //  - legacy: WV03-20200120-104001004F0B4D00

                if (_imageName != null)
                {
                    // New format with directory prefix
                    int lastSlashIndex = _imageName.LastIndexOf('/');

                    // A slash at index 0 counts as no prefix, and the name falls through to the
                    // legacy parsing.
                    if (lastSlashIndex > 0)
                    {
                        // Find the first hyphen after the last '/'
                        int dashAfterLastSlash = _imageName.IndexOf('-', lastSlashIndex);
                        // Example: for "LG01/p/17dec-ID1" the last slash is at 6 and the next dash
                        // is at 12, giving imageId "ID1"; a dash in the last position leaves
                        // imageId empty.
                        if (dashAfterLastSlash > 0 && dashAfterLastSlash < _imageName.Length - 1)
                        {
                            // imageId is everything after that dash
                            imageId = _imageName.Substring(dashAfterLastSlash + 1);

                            // The date portion lies between the first dash and that dash
                            int firstDash = _imageName.IndexOf('-');
                            // The first dash is searched for in the whole name, so a dash before
                            // the last slash makes dateStr span slashes. In the example the first
                            // dash is the same one at 12, so dateStr stays empty.
                            if (firstDash > 0 && firstDash < dashAfterLastSlash)
                            {
                                dateStr = _imageName.Substring(firstDash + 1, dashAfterLastSlash - firstDash - 1);
                            }
                        }
                    }
                    else
                    {
                        // Legacy format without directory prefix: e.g. WV03-20200120-104001004F0B4D00
                        int firstDash = _imageName.IndexOf('-');
                        if (firstDash > 0)
                        {
                            string theRestOfIt = _imageName.Substring(firstDash + 1);

                            // look for four digits followed by a dash; the image id follows that dash
                            bool found = false;
                            // Worked example for "WV03-20200120-104001004F0B4D00": firstDash is 4
                            // and theRestOfIt starts with "20200120-", so the first run of four
                            // digits followed by a dash begins at i = 4 ("0120").
                            for (int i = 0; i < theRestOfIt.Length - 4; i++)
                            {
                                if (char.IsDigit(theRestOfIt[i]) && char.IsDigit(theRestOfIt[i + 1]) && char.IsDigit(theRestOfIt[i + 2]) && char.IsDigit(theRestOfIt[i + 3]) && i + 4 < theRestOfIt.Length && theRestOfIt[i + 4] == '-')
                                {
                                    // Maps i back into the full name: 4 + 1 + 4 + 4 = 13, the dash
                                    // before the id. That gives imageId "104001004F0B4D00" and
                                    // dateStr "20200120".
                                    int idDash = firstDash + 1 + i + 4;
                                    // A match whose dash is the last character yields no id, and
                                    // the scan keeps looking further along.
                                    if (idDash < _imageName.Length - 1)
                                    {
                                        imageId = _imageName.Substring(idDash + 1);
                                        dateStr = _imageName.Substring(firstDash + 1, idDash - firstDash - 1);
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            // otherwise assume the token after the last dash is the image id
                            if (!found)
                            {
                                // Fallback when no digits-then-dash run exists: "AB-CD-EF" gives
                                // imageId "EF" and dateStr "CD", while a name with a single dash
                                // leaves dateStr empty.
                                int lastDash = _imageName.LastIndexOf('-');
                                if (lastDash > 0)
                                {
                                    imageId = _imageName.Substring(lastDash + 1);

                                    // Grab the date portion that was between firstDash and lastDash (if meaningful)
                                    if (firstDash > 0 && firstDash < lastDash)
                                    {
                                        dateStr = _imageName.Substring(firstDash + 1, lastDash - firstDash - 1);
                                    }
                                }
                            }
                        }
                    }
                }

                // Call the api to get the results and build the bands
                if (_imageName != null)
                {
                    // Task.Run keeps PopulateBands' awaits off the calling thread, and Wait blocks
                    // the setter until the search finishes, so bandsList and noImageFound are
                    // current for the checks below.
                    Task.Run(async () => await PopulateBands()).Wait();
                }
                
                // Set by PopulateBands when the search returned zero features. A request that
                // throws leaves it unchanged, and the form is then filled from the existing
                // bandsList.
                if (noImageFound)
                {
                    NoImageFoundNotify();
                    CloseExploitForm();
                }
                else
                {    
                    //list of bands we found in the api
                    Bands = new ObservableCollection<string>(bandsList);

                    //populate the image types and set defaults
                    if (vehicleName == "WV01")
                    {
                        // WV01 is treated as panchromatic only. Setting SelImageType to "Pan" also
                        // replaces Bands with just "pan", discarding the list from the search.
                        ImageTypes = new ObservableCollection<string>() { "Pan" };
                        SelImageType = "Pan";
                        RedChannelBand = "pan";
                        GreenChannelBand = "pan";
                        BlueChannelBand = "pan";

                        //no need for exploits
                        ExploitsList = null;

                    }
                    else
                    {
                        ImageTypes = new ObservableCollection<string>() { "Multi Band", "Pan" };
                        // The "Multi Band" setter already sets red/green/blue, reloads Bands from
                        // bandsList and picks ExploitsList for WV02/WV03; the ExploitsList
                        // assignment below then overrides that choice.
                        SelImageType = "Multi Band";
                        RedChannelBand = "red";
                        GreenChannelBand = "green";
                        BlueChannelBand = "blue";

                        // Sensors listed here get no presets on load; any other sensor name, known
                        // or not, gets the three presets.
                        var exploitDisableSensors = new List<string> {"GE01", "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV04"};
                        if (exploitDisableSensors.Contains(vehicleName))
                        {
                            ExploitsList = null;
                        }
                        else
                        {                            
                            ExploitsList = new ObservableCollection<string>() { "Enhanced Color Infrared", "Vegetation", "Bathymetry" };
                        }
                    }
                }


            }
        }

        private ObservableCollection<string>? _imageTypes;
        public ObservableCollection<string> ImageTypes
        {
            get
            {
                return _imageTypes;
            }
            set
            {
                _imageTypes = value;
                NotifyPropertyChanged("ImageTypes");
            }
        }

        private string? _expPresets;
        public string ExpPresets
        {
            get
            {
                return _expPresets;
            }
            set
            {
                _expPresets = value;
                // check for parameter value here per band and set all three
                if (value != null)
                {
                    // Matched with EndsWith, so a value carrying a prefix still selects its
                    // preset. A value matching none of them leaves the channels as they are, and
                    // null, as SelImageType sets it, changes nothing.
                    if (value.EndsWith("Enhanced Color Infrared"))
                    {
                        RedChannelBand = "nir2";
                        GreenChannelBand = "red_edge";
                        BlueChannelBand = "green";
                    }
                    else if (value.EndsWith("Vegetation"))
                    {
                        RedChannelBand = "nir2";
                        GreenChannelBand = "yellow";
                        BlueChannelBand = "coastal";
                    }
                    else if (value.EndsWith("Bathymetry"))
                    {
                        RedChannelBand = "green";
                        GreenChannelBand = "blue";
                        BlueChannelBand = "coastal";
                    }
                }
                    
                NotifyPropertyChanged("ExpPresets");
            }
        }
        private ObservableCollection<string>? _exploitsList;
        /// <summary>
        /// Null means no presets are offered, as for Pan images and the sensors excluded in the
        /// ImageName setter.
        /// </summary>
        public ObservableCollection<string> ExploitsList
        {
            get
            {
                return _exploitsList;
            }
            set
            {
                _exploitsList = value;
                NotifyPropertyChanged("ExploitsList");
            }
        }

       
        /// <summary>
        /// Read by fetchExploitImagery and passed to ExploitImage. It raises no change
        /// notification, so setting it from code does not update the view; the same holds for
        /// HdChecked.
        /// </summary>
        private bool _acompChecked;
        public bool AcompChecked
        {
            get
            {
                return _acompChecked;
            }
            set
            {
                _acompChecked = value;                
            }
        }

        private bool _hdChecked;
        public bool HdChecked
        {
            get
            {
                return _hdChecked;
            }
            set
            {
                _hdChecked = value;                
            }
        }

        /// <summary>
        /// Written only by the ImageName setter, from the sensor name.
        /// </summary>
        private bool _hdEnabled;
        public bool HDEnabled
        {
            get
            {
                return _hdEnabled;
            }
            set
            {
                _hdEnabled = value;               
                NotifyPropertyChanged("HDEnabled");
            }
        }

        /// <summary>
        /// Choices for the three channel pickers. The list is replaced, not edited, whenever the
        /// image or image type changes.
        /// </summary>
        private ObservableCollection<string>? _bands;
        public ObservableCollection<string> Bands
        {
            get
            {
                return _bands;
            }
            set
            {
                _bands = value;
                NotifyPropertyChanged("Bands");
            }
        }

        private string? _redChannelBand;
        public string RedChannelBand
        {
            get
            {
                return _redChannelBand;
            }
            set
            {
                _redChannelBand = value;
                NotifyPropertyChanged("RedChannelBand");
            }
        }

        private string? _greenChannelBand;
        public string GreenChannelBand
        {
            get
            {
                return _greenChannelBand;
            }
            set
            {
                _greenChannelBand = value;
                NotifyPropertyChanged("GreenChannelBand");
            }
        }

        private string? _blueChannelBand;
        public string BlueChannelBand
        {
            get
            {
                return _blueChannelBand;
            }
            set
            {
                _blueChannelBand = value;
                NotifyPropertyChanged("BlueChannelBand");
            }
        }

        private string? _selImageType;
        public string SelImageType
        {
            get
            {
                return _selImageType;
            }
            set
            {
                _selImageType = value;

                // Values other than "Pan" and "Multi Band" only clear ExpPresets.
                if (value == "Pan")
                {
                    // set all to pan
                    RedChannelBand = "pan";
                    GreenChannelBand = "pan";
                    BlueChannelBand = "pan";
                    // set list to pan only
                    Bands = new ObservableCollection<string>() { "pan" };
                    // disable presets
                    ExploitsList = null;
                }
                else if (value == "Multi Band")
                {
                    // set the default rgb bands
                    RedChannelBand = "red";
                    GreenChannelBand = "green";
                    BlueChannelBand = "blue";
                    // enable and reset the presets
                    Bands = new ObservableCollection<string>(bandsList);
                    // On a switch back to Multi Band, only WV02 and WV03 get presets; this rule
                    // differs from the load-time list in the ImageName setter.
                    if (vehicleName == "WV02")
                    {
                        ExploitsList = new ObservableCollection<string>() { "Enhanced Color Infrared", "Vegetation", "Bathymetry" };

                    }
                    else if (vehicleName == "WV03")
                    {
                        ExploitsList = new ObservableCollection<string>() { "Enhanced Color Infrared", "Vegetation", "Bathymetry" };
                    }
                    else
                    {
                        ExploitsList = null;
                    }
                }
                // Cleared after the channels are set. A null preset leaves them untouched, so the
                // defaults above stand.
                ExpPresets = null;
                NotifyPropertyChanged("SelImageType");
            }
        }

        /// <summary>
        /// Set true when a search finds nothing and reset only by NoImageFoundNotify.
        /// </summary>
        private bool noImageFound = false;
        /// <summary>
        /// Returns the parsed search response, or null when the request fails. It also sets
        /// legacyImageId, noImageFound and bandsList, which the ImageName setter reads after
        /// waiting on it.
        /// </summary>
        public async Task<object?> PopulateBands()
        {
            string idToUse = imageId;
            //check if the id needs a lookup for its legacy identifier
            if (imageId.Trim().Length != 16 && imageId.Split('-').Last() != "inv")
            {
                // Reached for ids that are not 16 characters long and do not end in an "inv"
                // segment. If the lookup returns nothing or an empty legacyIdentifier, imageId
                // itself is searched.
                WFSGetFeature featureGetter = new WFSGetFeature();
                dynamic feat = await featureGetter.GetFeatureByFeatureId(imageId);

                if (feat != null)
                {
                    string legacyIdentifier = feat.properties["legacyIdentifier"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(legacyIdentifier))
                    {
                        idToUse = legacyIdentifier;
                    }
                }
            }
            // Stored before the search, so fetchExploitImagery uses the same id the bands came
            // from.
            legacyImageId = idToUse;

            using HttpClient client = new HttpClient();
            // The endpoint base and token are read from LogInWindowViewModel's static fields at
            // call time.
            string queryPath = LogInWindowViewModel.BaseURL + "/discovery/v1/search?dorlavan_api_key=" + LogInWindowViewModel.ApiStreamToken;

            
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, queryPath);
            List<KeyValuePair<string, string>> requestData = new List<KeyValuePair<string, string>>();                        
            requestData.Add(new KeyValuePair<string, string>("collections", "cloud-optimized-archive"));
            // Sent as form-encoded fields: one collection name and a single id.
            requestData.Add(new KeyValuePair<string, string>("ids", idToUse));

            FormUrlEncodedContent content = new FormUrlEncodedContent(requestData);
            request.Content = content;
            
            HttpResponseMessage response;

           try
           {
                // Network errors and non-success status codes both land in the catch, which
                // reports imageId rather than the id actually sent and returns null.
                response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
           }
           catch (Exception)
           {
                MessageBox.Show("GetFeature request failed! featureId: " + imageId);
                return null;
           }
            
            var featureCollectionResp = await response.Content.ReadAsStringAsync();
            response.Dispose();
            jsonResults = JsonConvert.DeserializeObject<object>(featureCollectionResp);
            dynamic numFeats = jsonResults.SelectToken("numberReturned");
            // A count of zero only sets the flag; the ImageName setter then shows the message and
            // closes the form.
            if(numFeats == 0)
            {
                noImageFound = true;
                return jsonResults;
            }

            

            // Only the first returned feature is used. Its STAC properties carry an "eo:bands"
            // array, whose name fields become bandsList in response order.
            dynamic feature = jsonResults.SelectToken("features")[0];

            // Update to reflect STAC changes
            JToken props = feature["properties"];
            IEnumerable<JToken> eoBands = props["eo:bands"];

            bandsList = new List<string>();
            foreach (JToken eoBand in eoBands)
            {
                string bandName = (string)eoBand["name"];
                bandsList.Add(bandName);
            }
            return jsonResults;
        }


        #region BUTTON_CLICKS

        /// <summary>
        /// Each read builds a new RelayCommand whose can-execute is always true; the other two
        /// commands work the same way.
        /// </summary>
        public ICommand ClearButtonCommand
        {
            get
            {
                return new RelayCommand(() => ClearTiles(), () => true);
            }
        }

        /// <summary>
        /// Runs the layer lookup inside QueuedTask.Run, as the Pro mapping API requires; with no
        /// active map view nothing happens.
        /// </summary>
        public async void ClearTiles()
        {
            await QueuedTask.Run(() =>
            {
                MapView mapView = MapView.Active;
                if (mapView != null)
                {
                    // The first layer with the ExploitImage.RasterAnalyticsLayerName name is cast
                    // to GraphicsLayer, and a missing layer or one of another type gives null and
                    // is skipped. The layer is hidden, not removed, so its graphics remain.
                    GraphicsLayer raLayer = mapView.Map.Layers.FirstOrDefault((layer) => layer.Name.Equals(ExploitImage.RasterAnalyticsLayerName)) as GraphicsLayer;
                    if (raLayer != null)
                    {
                        raLayer.SetVisibility(false);
                    }

                }
            });
        }

        public ICommand ResetButtonCommand
        {
            get
            {
                return new RelayCommand(() => ResetBands(), () => true);
            }
        }

        /// <summary>
        /// WV01 images have only the Pan type, so reset does nothing for them. For other sensors,
        /// setting SelImageType already restores the red/green/blue defaults, reloads Bands and
        /// clears ExpPresets.
        /// </summary>
        public void ResetBands()
        {

            if (vehicleName != "WV01")
            {
                SelImageType = "Multi Band";
                ExpPresets = null;
                RedChannelBand = "red";
                GreenChannelBand = "green";
                BlueChannelBand = "blue";

            }

        }

        public ICommand ApplyButtonCommand
        {
            get
            {
                return new RelayCommand(() => fetchExploitImagery(), () => true);
            }
        }

        public async void fetchExploitImagery()
        {
            string scriptName = "ortho-with-overviews";
            // The active map's spatial reference becomes the output CRS; for example, WKID 3857
            // gives "EPSG:3857".
            string crs = "EPSG:" + MapView.Active.Map.SpatialReference.LatestWkid.ToString();

            // check red, green, blue arent' null and alert if so
            if ((RedChannelBand != null) && (GreenChannelBand != null) && (BlueChannelBand != null))
            {
                //same channels could be handled in the function but we have a dropdown for panchromatic already
                
                string functionName;
                string channelSelects;

                // A type ending in "Pan" takes the single-band "ortho" path. Anything else is
                // pansharpened from the three chosen bands, e.g. "nir2,red_edge,green" under the
                // Enhanced Color Infrared preset.
                if (SelImageType.EndsWith("Pan"))
                {
                    functionName = "ortho";
                    channelSelects = "pan";

                }
                else
                {
                    functionName = "pansharp_ortho";
                    channelSelects = RedChannelBand + "," + GreenChannelBand + "," + BlueChannelBand;
                }
                
                ExploitImage exImg = new ExploitImage();                
                // BusyVisibility stays false while the export is awaited and is set back to true
                // once it completes.
                BusyVisibility = false;
                // legacyImageId is passed, not imageId, matching the id used in the search.
                await exImg.getExploitImagery(scriptName, functionName, legacyImageId, channelSelects, crs, AcompChecked, HdChecked);
                BusyVisibility = true;

            }
            else
            {
                MessageBox.Show("Please select a value for all channels");
            }

        }


        /// <summary>
        /// Activates or deactivates the Pro framework state "exploit_btn_state", which controls
        /// whose DAML condition references that state follow.
        /// </summary>
        public static void ToggleExploitBtnState(bool enabled)
        {
            if (enabled)
            {
                ArcGIS.Desktop.Framework.FrameworkApplication.State.Activate("exploit_btn_state");
            }
            else
            {
                ArcGIS.Desktop.Framework.FrameworkApplication.State.Deactivate("exploit_btn_state");
            }
        }

         #endregion

        private bool _busyVisibility;
        public bool BusyVisibility
        {
            get
            {
                return _busyVisibility;
            }
            set
            {
                _busyVisibility = value;
                NotifyPropertyChanged("BusyVisibility");
            }
        }
        /// <summary>
        /// Works on every open RasterAnalyticsWindow, not only the one bound to this model. For
        /// each window it sets the static LoggingOut and ImageIsExploited flags before calling
        /// Close, so they hold their values when the close runs; with no such window open it does
        /// nothing.
        /// </summary>
        public static void CloseExploitForm()
        {
            var windows = Application.Current.Windows.OfType<RasterAnalyticsWindow>();
            foreach (var window in windows)
            {
                RasterAnalyticsWindow.LoggingOut = true;
                ExploitImage.ImageIsExploited = false;
                window.Close();
            }
        }
    }
}
