/*
 * Handles sign-in and sign-out for an ArcGIS Pro add-in against an imagery service. ClickOk drives
 * sign-in: GetApiStreamToken calls APIconn, which trades the user name and password for an access
 * token with an OpenID Connect password grant. That token is then used to find, replace or create
 * a long-lived "plugin" API key, which is kept in the static ApiStreamToken. After that the ribbon
 * states and map layers are updated and an ImageStream session is started. Credentials, endpoints,
 * the key and Enhanced are static, so Logout and other classes share them; Logout removes the
 * service's layers, reverses the ribbon states and clears credentials. Map and layer work runs
 * inside QueuedTask.Run, as ArcGIS Pro requires.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using static MelroNor.ImageStream;
using static MelroNor.ProjectsViewModel;

namespace MelroNor
{
    /// <summary>
    /// Only Logo raises change notifications through SetProperty; the static properties below just
    /// assign their backing fields, so the view is not told when they change.
    /// </summary>
    public class LogInWindowViewModel : PropertyChangedBase
    {
        #region Properties
        /// <summary>
        /// ClickOk sets this to null before each sign-in, and GetApiStreamToken fills it. ClickOk
        /// then treats a non-null value as a successful login, and the value is sent as the API key
        /// in WFS and WMTS requests.
        /// </summary>
        public static string ApiStreamToken;
        /// <summary>
        /// Assigned each time APIconn runs; Logout matches layer URLs against it and
        /// EnhancedEnabledCheck and AddBaseMgpWmtsLayer build request URLs from it.
        /// </summary>
        public static string BaseURL;
        public static string JWTAcctURL;
        public static string ClientID;
        /// <summary>
        /// One static HttpClient serves every request from every instance, so connections are
        /// pooled and reused instead of opening a new client per call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private static bool _rbBeta = true;
        private static bool _rbProd = false;
        private static string _userName;
        /// <summary>
        /// Static and shared across instances; APIconn trims it before sending, and Logout sets it
        /// back to null.
        /// </summary>
        public static string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;

            }
        }
        private static string _password;
        /// <summary>
        /// Same handling as UserName: trimmed when sent, and cleared on logout.
        /// </summary>
        public static string Password
        {
            get { return _password; }
            set
            {
                _password = value;
            }
        }
        #region Commands
        /// <summary>
        /// Each read of the property builds a new RelayCommand, and the canExecute delegate returns
        /// true, so the button is never disabled.
        /// </summary>
        public ICommand ClickOkCommand => new RelayCommand(() => ClickOk(), () => true);

        public ICommand ClickForgotPasswordCommand => new RelayCommand(() => ClickForgotPassword(), () => true);

        public ICommand ClickNewUserCommand => new RelayCommand(() => ClickNewUser(), () => true);


        public static bool RBBeta
        {
            get
            {
                return _rbBeta;
            }
            set
            {
                _rbBeta = value;
            }
        }

        public static bool RBProd
        {
            get
            {
                return _rbProd;
            }
            set
            {
                _rbProd = value;
            }
        }

        /// <summary>
        /// Set by ClickOk from EnhancedEnabledCheck. Logout reads it to choose which of the two
        /// ribbon states it activated at login to toggle back.
        /// </summary>
        public static bool Enhanced;

        #endregion

        #region Binding
        /// <summary>
        /// Assigned by the hosting view. ClickCancel and a successful ClickOk both invoke it, so it
        /// must be set before either button is used.
        /// </summary>
        public Action CloseAction { get; set; }
        #endregion
        #endregion

        #region Constructors
        /// <summary>
        /// checkformap is async void, so the constructor returns before its map check on the worker
        /// thread has finished.
        /// </summary>
        public LogInWindowViewModel()
        {
            SetLogoForCurrentTheme();
            checkformap();
        }


        #region Button Commands
        public ICommand ClickCancelCommand => new RelayCommand(() => ClickCancel(), () => true);
        #endregion

        #endregion

        private BitmapImage _logo;
        public BitmapImage Logo
        {
            get => _logo;
            set => SetProperty(ref _logo, value, () => Logo);
        }

        /// <summary>
        /// Dark and HighContrast themes both get the image from the dark image folder; any other
        /// theme gets the standard image. The pack URIs point to resources compiled into the add-in
        /// assembly.
        /// </summary>
        private void SetLogoForCurrentTheme()
        {

            var currentAppTheme = FrameworkApplication.ApplicationTheme;

            string logoUri;

            if (currentAppTheme == ApplicationTheme.Dark || currentAppTheme == ApplicationTheme.HighContrast)
            {
                
                logoUri = "pack://application:,,,/MelroNor;component/DarkImages/Quanetia_logo_vertical.png";
            }
            
            else
            {
                
                logoUri = "pack://application:,,,/MelroNor;component/Images/Quanetia_logo_vertical.png";
            }

            
            Logo = new BitmapImage(new Uri(logoUri, UriKind.Absolute));
        }

        /// <summary>
        /// Returns the raw JSON body of the token response on success, or "" when the server
        /// answers with a non-success status. On success it also marks the user as logged in and
        /// switches the login button caption.
        /// </summary>
        public async Task<string> APIconn()
        {
            BaseURL = "https://api.imagery.example";
            JWTAcctURL = "https://account.imagery.example";
            ClientID = "mgp";

            bool validLogin = false;

            // Token endpoint of the account server; the form fields below make up a standard
            // OAuth2 resource-owner password request.
            var request = new HttpRequestMessage(HttpMethod.Post, JWTAcctURL + "/auth/realms/mds/protocol/openid-connect/token");

            var collection = new List<KeyValuePair<string, string>>();
            collection.Add(new KeyValuePair<string, string>("client_id", ClientID));
            // Trim throws if UserName is null, so callers must check it first; ClickOk does this
            // before calling.
            collection.Add(new KeyValuePair<string, string>("username", UserName.Trim()));
            collection.Add(new KeyValuePair<string, string>("password", Password.Trim()));
            collection.Add(new KeyValuePair<string, string>("grant_type", "password"));
            var content = new FormUrlEncodedContent(collection);
            request.Content = content;

            

            // SendAsync sits outside the try, so network failures are not caught here and
            // propagate to the caller instead of showing this method's dialog.
            var response = await LogInWindowViewModel.client.SendAsync(request);
            Debug.WriteLine(response);
            try
            {
                // Throws HttpRequestException for any non-2xx status; the catch shows the message,
                // and validLogin stays false, so "" is returned.
                response.EnsureSuccessStatusCode();
                validLogin = true;
                Module1.LoggedIn = true;
            }
            catch (Exception ex)
            {
                string errMsg = "API Login Failed: Please fix username and/or password. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (validLogin)
            {
                var api_jwt = await response.Content.ReadAsStringAsync();

                ToggleLoginState(isLoggingIn: true);

                

                return api_jwt;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the API key, which is also stored in ApiStreamToken, or null when login or
        /// listing the keys fails. Existing keys are listed first; a usable plugin key is reused,
        /// and otherwise a new one is requested.
        /// </summary>
        public async Task<string> GetApiStreamToken()
        {
            // Get JWT access token
            string jwt = await APIconn();

            if (jwt != "")
            {   //JWT returned - using it to get API key for further queries
                //Convert API token to dict and get access_token
                System.Text.Json.Nodes.JsonObject json_jwt_node = System.Text.Json.Nodes.JsonNode.Parse(jwt).AsObject();
                // The token response is an object whose access_token member becomes the Bearer
                // credential for every api-key request below.
                string access_token = json_jwt_node["access_token"].ToString();
                string jwt_access_token = "Bearer " + access_token;


                // The GET on this endpoint lists the keys that already exist for the signed-in
                // account.
                var request = new HttpRequestMessage(HttpMethod.Get, JWTAcctURL + "/api-key/api/v2/api-key");
                request.Headers.Add("Authorization", jwt_access_token);

                var response = await LogInWindowViewModel.client.SendAsync(request);
                try
                {
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    string errMsg = "API Login Failed: JWT expired. Error: \n" + ex.Message;
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "JWT expired", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                var tokenStatus = await response.Content.ReadAsStringAsync();

                // An empty JSON array "[]" is two characters, so a body shorter than 3 is treated
                // as having no keys, and a new plugin key is created right away.
                if (tokenStatus.Length < 3)
                {
                    // No tokens.

                    // Create a POST endpoint to create a new long-lived API Key
                    var requestGetToken = new HttpRequestMessage(HttpMethod.Post, JWTAcctURL + "/api-key/api/v2/api-key");
                    requestGetToken.Headers.Add("Authorization", jwt_access_token);

                    // Provide API Key type
                    var content = new StringContent("{\r\n    \"type\":\"plugin\"\r\n}", null, "application/json");
                    // A key is still read from the body after a failed status: the catch only
                    // shows a dialog and does not return.
                    requestGetToken.Content = content;
                    var responseToken = await LogInWindowViewModel.client.SendAsync(requestGetToken);

                    try
                    {
                        responseToken.EnsureSuccessStatusCode();

                    }
                    catch (Exception ex)
                    {
                        string errMsg = "API Login Failed: Could not create API Token. Error: \n" + ex.Message;
                        ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "API Token failure", MessageBoxButton.OK, MessageBoxImage.Error);

                    }
                    string newToken = await responseToken.Content.ReadAsStringAsync();
                    
                    var resultsNew = JsonConvert.DeserializeObject<dynamic>(newToken);
                    // The creation response is parsed dynamically, and its api_key member becomes
                    // the stored key.
                    ApiStreamToken = (string)resultsNew["api_key"];



                    return ApiStreamToken;
                }

                // Expected to be a JSON array whose items carry expiration_date, type, id and
                // api_key.
                var results = JsonConvert.DeserializeObject<dynamic>(tokenStatus);
                bool tokenGood = false;

                DateTime dateTodayUTC = DateTime.Now.ToUniversalTime();

                // Picks the first plugin key with at least a week of life left. Keys of other
                // types and expired keys are skipped. Plugin keys that are still valid but expire
                // within a week are deleted. Example: 100 hours remaining is under 168, so the key
                // is deleted and the loop moves on; 200 hours remaining means that key is used.
                foreach (var item in results)
                {
                   
                    string tokenExpireDate = (string)item["expiration_date"];
                    // Date format 2024-01-01T12:40:25.000Z
                    DateTime tokenDate = DateTime.Parse(tokenExpireDate, System.Globalization.CultureInfo.InvariantCulture);
                    string tokenType = (string)item["type"];
                   
                    if (tokenType == "plugin")
                    {
                        if (tokenDate > dateTodayUTC)
                        {
                            // 24 * 7 = 168 hours is the threshold: below it the key is considered
                            // too close to expiring to keep.
                            TimeSpan timespan = tokenDate - dateTodayUTC;
                            //Check how soon the token will expire
                            if (timespan.TotalHours < 24 * 7)
                            {
                                //Delete this token
                                var requestDelToken = new HttpRequestMessage(HttpMethod.Delete, JWTAcctURL + "/api-key/api/v2/api-key");
                                requestDelToken.Headers.Add("Authorization", jwt_access_token);
                                string tokenIdJson = (string)item["id"];
                                // The DELETE body is a JSON object with an ids array holding just
                                // this key's id, built by string concatenation.
                                requestDelToken.Content = new StringContent("{ \"ids\": [\"" + tokenIdJson + "\"] }", Encoding.UTF8, "application/json");
                                var responseToken = await LogInWindowViewModel.client.SendAsync(requestDelToken);

                                try
                                {
                                    responseToken.EnsureSuccessStatusCode();

                                }
                                catch (Exception ex)
                                {
                                    string errMsg = "API delete Failed: Could not delete API Token. Error: \n" + ex.Message;
                                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "API Token delete failure", MessageBoxButton.OK, MessageBoxImage.Error);

                                }
                                // Even after deleting, tokenGood stays false, so the loop keeps
                                // searching and a new key is created if no other key qualifies.
                                tokenGood = false;
                            }
                            else
                            {
                                // Break keeps this key as the result and skips the items that
                                // follow.
                                ApiStreamToken = (string)item["api_key"];
                                tokenGood = true;
                                break;
                            }

                        }
                        else
                        {
                            tokenGood = false;
                        }
                    }
                    else
                    {
                        tokenGood = false;
                    }
               
                }
                // Reached when no listed key qualified; it repeats the same create request as the
                // empty-list branch.
                if (!tokenGood)
                {
                    // No tokens.

                    // Create a POST endpoint to create a new long-lived API Key
                    var requestGetToken = new HttpRequestMessage(HttpMethod.Post, JWTAcctURL + "/api-key/api/v2/api-key");
                    requestGetToken.Headers.Add("Authorization", jwt_access_token);

                    // Provide API Key type
                    var content = new StringContent("{\r\n    \"type\":\"plugin\"\r\n}", null, "application/json");
                    requestGetToken.Content = content;
                    var responseToken = await LogInWindowViewModel.client.SendAsync(requestGetToken);

                    try
                    {
                        responseToken.EnsureSuccessStatusCode();

                    }
                    catch (Exception ex)
                    {
                        string errMsg = "API Login Failed: Could not create API Token. Error: \n" + ex.Message;
                        ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "API Token failure", MessageBoxButton.OK, MessageBoxImage.Error);

                    }
                    string newToken = await responseToken.Content.ReadAsStringAsync();
                    var resultsNew = JsonConvert.DeserializeObject<dynamic>(newToken);
                    ApiStreamToken = (string)resultsNew["api_key"];
                }
                // Either the reused key from the loop or the newly created one.
                return ApiStreamToken;
            }
            else
            {
                return null;
            }
        }

        //Logout button action...
        public static async void Logout()
        {
            //message box saysing confirm logout
            string message = "Are you sure you want to log out?";
            string title = "Logout";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            // Logout asks for confirmation first, and only an explicit No cancels. The token is
            // cleared and the footprints view is notified before the map is checked.
            MessageBoxResult result = ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(message, title, buttons);

            if (result == MessageBoxResult.No)
                return;
     
            //clear session token
            ImageStream.apiToken = null;
            Module1.Current.Footprints_cc_vm?.OnLoggedOut();

            ArcGIS.Desktop.Mapping.Map currentMap = MapView.Active?.Map;

            // With no active map view the method stops here: the token is already cleared, but
            // layers, ribbon states, credentials and windows are left as they are.
            if (currentMap == null)
            {
                return;
            }

            //remove all tiled MGP layers
            foreach (var tileLyr in currentMap.GetLayersAsFlattenedList().OfType<ArcGIS.Desktop.Mapping.TiledServiceLayer>())
            {
                // Only tiled layers whose URL starts with the service base URL are removed; each
                // removal runs in its own QueuedTask.
                if (tileLyr.URL.StartsWith(BaseURL))
                {
                    await QueuedTask.Run(() => currentMap.RemoveLayer(tileLyr));
                }
            }

            //remove WMS layers
            foreach (var wmsLyr in currentMap.GetLayersAsFlattenedList().OfType<ArcGIS.Desktop.Mapping.WMSLayer>())
            {
                if (wmsLyr.URL.StartsWith(BaseURL))
                {
                    await QueuedTask.Run(() => currentMap.RemoveLayer(wmsLyr));
                }
            }


            //remove MGP-Hosted services. && footprints
            foreach (var firstLookLyr in currentMap.GetLayersAsFlattenedList().OfType<ArcGIS.Desktop.Mapping.FeatureLayer>())
            {
                await QueuedTask.Run(() =>
                {
                    // Feature layers are identified by the text of their data connection; only
                    // those starting with the hosted-service prefix are removed.
                    var cred = firstLookLyr.GetDataConnection().ToString();

                    if (cred.StartsWith("https://partner.egis.imagery.example"))
                    {
                        currentMap.RemoveLayer(firstLookLyr);
                    }

                   
                });
            }

          
            //remove raster layers
            foreach (var rasterLayer in currentMap.GetLayersAsFlattenedList().OfType<RasterLayer>())
            {
                // Declared outside the lambda so the values read on the worker thread can be
                // assigned from inside it.
                CIMDataConnection dataConn = null;
                String dataset = null;

                await QueuedTask.Run(() =>
                {
                    // The base CIMDataConnection type does not expose Dataset or
                    // WorkspaceConnectionString, so reflection reads them from the connection's
                    // runtime type.
                    dataConn = rasterLayer.GetDataConnection();
                    dynamic connDynamic = dataConn;

                    // Access the 'Dataset' property dynamically
                    dataset =(string) connDynamic.GetType().GetProperty("Dataset").GetValue(connDynamic);
                    var workspaceConnectionString = (string)connDynamic.GetType().GetProperty("WorkspaceConnectionString").GetValue(connDynamic);

                    //test to see if layer to be removed.
                    if (dataset.StartsWith("/vsicurl/" + BaseURL + "/analytics/v1/raster/"))
                    {
                        // Raster layers read over HTTP from the service's analytics raster path
                        // are removed.
                        currentMap.RemoveLayer(rasterLayer);
                    }

                    // Raster layers whose workspace connection contains this folder name are
                    // removed too; both checks can match, but each is tested on its own.
                    if (workspaceConnectionString.Contains("Archive_PNG_DIR"))
                    {

                        currentMap.RemoveLayer(rasterLayer);

                    }
                });

                
                  
            }


            //Raster Analytics
            await QueuedTask.Run(() =>
            {
                // Only top-level layers are searched here, by the name ExploitImage exposes for
                // the raster analytics graphics layer.
                var rasterAnalyticsLayer = currentMap.Layers.FirstOrDefault(layer => layer.Name.Equals(ExploitImage.RasterAnalyticsLayerName)) as ArcGIS.Desktop.Mapping.GraphicsLayer;
                if (rasterAnalyticsLayer != null)
                {
                    currentMap.RemoveLayer(rasterAnalyticsLayer);
                }
            });

            // Remove GroupLayers
            List<string> mgpGrpLryNames = new List<string>
        {
            "Online Imagery",
            "Vivid Standard",
            "Vivid Advanced (15 cm HD)",
            "FirstLook Events",
            "FirstLook AOIs",
            "Archive Imagery",
            "Imagery Search Results",
            "Enhanced HD",
            "Enhanced Accuracy",
            "Change Polygons",
            // Also the Group Layers for Footprints
            "Archive Footprints",
            "Online Footprints",
        };

            // Adds one "CM year" name for each year from 2014 through the current UTC year; with
            // the current year Y that is Y − 2013 names.
            for (int year = 2014; year <= DateTime.UtcNow.Year; year++)
            {
                mgpGrpLryNames.Add($"CM {year}");
            }
            // Adds the group names recorded when projects were added; Distinct keeps each name
            // once in the list.
            mgpGrpLryNames.AddRange(ProjectsViewModel.projectsGroupNamesAdded.Distinct());

            // Only top-level group layers are checked. ToList takes a snapshot, so removing layers
            // does not change the collection being looped over.
            var mapGrpLyrs = currentMap.Layers.OfType<GroupLayer>().ToList();

            foreach (var grpLyr in mapGrpLyrs)
            {
                if (mgpGrpLryNames.Contains(grpLyr.Name))
                {
                    
                    await QueuedTask.Run(() => currentMap.RemoveLayer(grpLyr));
                }
            }
            //Toggle state for Enhanced/Imagery
            ToggleLoginState(isLoggingIn: false);
            // ToggleRibbonState flips a state, so these calls undo what ClickOk activated at
            // login. That holds only while login and logout strictly alternate.
            ToggleRibbonState(stateID: "group_state");
            if (Enhanced)
            {

                ToggleRibbonState(stateID: "enhanced_group_state");
            }
            else
            {
                ToggleRibbonState(stateID: "imagery_group_state");
            }

            //Reset UserName & Password
            UserName = null;
            // Clearing both credentials makes ClickOk's empty-field check stop the next attempt
            // until they are entered again.
            Password = null;
            //Close the ImageLoader Dockpane if open
            ImagePropertiesDockpaneViewModel.Hide();

            // Close ImageLoader Windows
            foreach (var window in Application.Current.Windows.OfType<ImageLoader>())
            {
                // The static filter flags of ImageLoaderViewModel are reset, and
                // ImageLoader.LoggingOut is set, before each open ImageLoader window is closed.
                ImageLoaderViewModel.dateSelected = false;
                ImageLoaderViewModel.cloudSelected = false;
                ImageLoaderViewModel.imagesSelected = false;
                ImageLoaderViewModel.onaSelected = false;
                ImageLoaderViewModel.sunElSelected = false;

                ImageLoader.LoggingOut = true;
                window.Close();

            }

            //Close Raster Analytics Form if open
            RasterAnalyticsViewModel.CloseExploitForm();
            //Un-Subscribe Events
            MapViewCameraChangedEvent.Unsubscribe(Module1.mapViewCameraChangedToken);
            // These tokens were stored in Module1 when the subscriptions were made; unsubscribing
            // stops the camera, draw and TOC handlers from running after logout.
            DrawCompleteEvent.Unsubscribe(Module1.mapDrawCompleteToken);
            TOCSelectionChangedEvent.Unsubscribe(Module1.TOCSelectionChangedToken);

            // Reset the ImageLoader comboboxes to default values
            Module1.Current.Image_ComboBox?.SetDefaultValue();
            // The null-conditional calls skip any controls or view models that Module1 has not
            // created.
            Module1.Current.Image_Type_ComboBox?.SetDefaultValue();
            Module1.Current.Vivid_cc_vm?.Refresh();
            Module1.Current.PCM_cc_vm?.Refresh();

            //Close Projects window
            foreach (var window in Application.Current.Windows.OfType<ProjectsWindow>())
            {
                // Closes every open ProjectsWindow as the last logout step.
                window.Close();
            }
        }


        /// <summary>
        /// When no map view is active, a map with the gray basemap is created and opened in a new
        /// pane. CreateMapPaneAsync is not awaited inside the lambda.
        /// </summary>
        public async void checkformap()
        {
   
            await QueuedTask.Run(() =>
            {
                var activeView = MapView.Active;
                if (activeView == null)
                {
                    var map = MapFactory.Instance.CreateMap("Map", ArcGIS.Core.CIM.MapType.Map, MapViewingMode.Map, Basemap.Gray);
                    FrameworkApplication.Panes.CreateMapPaneAsync(map);
                }

            });
        }

        /// <summary>
        /// Adds a WMTS tiled layer to the active map. Any failure, including having no active map
        /// view, is caught and shown as a dialog.
        /// </summary>
        public void AddBaseMgpWmtsLayer()
        {
            try
            {
                // The server connection is built by Module1 from the WMTS GetCapabilities URL
                // under BaseURL.
                CIMInternetServerConnection mgpWmts = Module1.CreateMGPWmtsServerConnection(BaseURL + "/streaming/v1/ogc/gwc/service/wmts?request=getcapabilities");

                // What we are looking for.
                CIMWMTSServiceConnection dailyTake = new CIMWMTSServiceConnection()
                {
                    Dimensions = new Dictionary<string, object> { { "featureProfile", "Global_Currency_Profile" } },
                    ImageFormat = "image/png",
                    LayerName = "Dorlavan:Imagery",
                    ServerConnection = mgpWmts,
                    Style = "_null",
                    TileMatrixSet = null,
                    Version = "1.0.0"
                };

                // ServiceCustomParameters attaches the API key to every request the layer sends to
                // the service.
                LayerCreationParams lyrParams = new LayerCreationParams(dailyTake)
                {
                    Name = "Dorlavan MGP DailyTake",
                    ServiceCustomParameters = new Dictionary<string, string>() { { "dorlavan_api_key", ApiStreamToken } },
                    IsVisible = true
                };

                // When no view is active, activeView is null, and reading Map throws into the
                // catch below.
                MapView activeView = MapView.Active;
                LayerFactory.Instance.CreateLayer<ArcGIS.Desktop.Mapping.TiledServiceLayer>(lyrParams, activeView.Map);
                
            }
            catch (Exception ex)
            {
                String errMsg = "Could not load Daily Take imagery. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "Daily take imagery failed", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Must run on the ArcGIS Pro worker thread; ClickOk calls it through QueuedTask.Run.
        /// Layers are matched by name only: names containing the prefix used by
        /// AddBaseMgpWmtsLayer, names containing "Vivid", and names starting with "CM ".
        /// </summary>
        public void CheckForOldLayers()
        {
            // We want to remove layers from the api other than the latest.
            var formerImageryMGPLayers = ArcGIS.Desktop.Mapping.MapView.Active.Map.GetLayersAsFlattenedList().Where(l => l.Name.Contains("Dorlavan MGP"));
            foreach (var layer in formerImageryMGPLayers)
            {
                ArcGIS.Desktop.Mapping.MapView.Active.Map.RemoveLayer(layer);
            }

            var exMGPvivids = ArcGIS.Desktop.Mapping.MapView.Active.Map.GetLayersAsFlattenedList().Where(l => l.Name.Contains("Vivid"));
            foreach (var item in exMGPvivids)
            {
                ArcGIS.Desktop.Mapping.MapView.Active.Map.RemoveLayer(item);
            }

            // "CM " with its trailing space matches the yearly group names that Logout also
            // builds.
            var exMGPchips = ArcGIS.Desktop.Mapping.MapView.Active.Map.GetLayersAsFlattenedList().Where(l => l.Name.StartsWith("CM "));
            foreach (var item in exMGPchips)
            {
                ArcGIS.Desktop.Mapping.MapView.Active.Map.RemoveLayer(item);
            }
        }

        /// <summary>
        /// Also needs the worker thread. It sets the active map to WGS 84 / World Mercator,
        /// well-known ID 3395.
        /// </summary>
        public void SetMapProjection()
        {
            // 3395 WGS 84 / World Mercator 
            var srWorldMercator = ArcGIS.Core.Geometry.SpatialReferenceBuilder.CreateSpatialReference(3395);
            
            ArcGIS.Desktop.Mapping.MapView.Active.Map.SetSpatialReference(srWorldMercator);

          

        }

        /// <summary>
        /// Flips a ribbon state condition: active becomes inactive, and inactive becomes active.
        /// Two calls with the same ID cancel out.
        /// </summary>
        public static void ToggleRibbonState(string stateID)
        {
            if (FrameworkApplication.State.Contains(stateID))
            {
                FrameworkApplication.State.Deactivate(stateID);
            }
            else
            {
                FrameworkApplication.State.Activate(stateID);
            }
        }

        /// <summary>
        /// Activates the given state and blanks the login button caption to a single space.
        /// </summary>
        public static void DisableLoginButton(string stateName)
        {
            FrameworkApplication.State.Activate(stateName);
            var plugin = FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow", true);
            plugin.Caption = " ";
            return;
        }

        /// <summary>
        /// The login button shows "Logout" while logged in and "Login" otherwise, and the shared
        /// Module1.LoggedIn flag follows it.
        /// </summary>
        public static void ToggleLoginState(bool isLoggingIn)
        {
            var plugin = FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow", true);
            plugin.Caption = isLoggingIn ? "Logout" : "Login";
            Module1.LoggedIn = isLoggingIn;
        }

        /// <summary>
        /// Sends a WFS GetFeature request limited to a fixed bounding box and groundSampleDistance
        /// &lt; 0.4. The account is treated as having Enhanced access if any feature comes back.
        /// Any non-success status, parse error or exception gives false.
        /// </summary>
        public static async Task<bool> EnhancedEnabledCheck()
        {
            string bbox = "BBOX(featureGeometry, 39.929306730540944, -105.13389892447859, 39.99680274316504, -104.99950072128118)";
            string apiCall = $"{BaseURL}/streaming/v1/ogc/wfs?service=WFS&request=getfeature&typenames=Dorlavan:EnhancedImageryFeature&outputformat=json&cql_filter=groundSampleDistance<0.4 and {bbox}&dorlavan_api_key={ApiStreamToken}";

            try
            {
                // Make the GET request
                HttpResponseMessage response = await client.GetAsync(apiCall);

                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                // Read response content
                string responseBody = await response.Content.ReadAsStringAsync();

                // Parse JSON and read the "numberReturned" key
                JObject json = JObject.Parse(responseBody);
                // numberReturned is the feature count that this WFS JSON response reports.
                int numberReturned = json.Value<int>("numberReturned");

                if (numberReturned > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calling API: {ex.Message}");
                return false;
            }
        }

        #region Button Methods
        /// <summary>
        /// async void: anything thrown outside the try propagates to the dispatcher rather than to
        /// a caller. The wait cursor is reset on each path before a dialog is shown.
        /// </summary>
        private async void ClickOk()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            if (string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(UserName))
            {
                Mouse.OverrideCursor = null;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Please enter a Username and Password.", "Enter MGP Creds", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Resetting here keeps a key from an earlier session from being read as a success if
            // this attempt fails.
            ApiStreamToken = null;
            try
            {
                // The return value is ignored; success is judged only by ApiStreamToken
                // afterwards.
                await GetApiStreamToken();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                string errMsg = "API Login Failed. Error: \n" + ex.Message;
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(errMsg, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Mouse.OverrideCursor = null;
            

            if (ApiStreamToken != null)
            {

                // APIconn has already switched the caption; calling it again is harmless, because
                // it sets the same values.
                ToggleLoginState(isLoggingIn: true);

                // Check if the user has Enhanced access
                bool isEnhanced = await EnhancedEnabledCheck();
                Enhanced = isEnhanced;

                // Toggle states for Enhanced/Imagery
                if (Enhanced)
                {
                    // Exactly one of the two group states is activated, based on Enhanced; Logout
                    // relies on that same flag to toggle the matching one back.
                    ToggleRibbonState(stateID: "enhanced_group_state");
                }
                else
                {
                    ToggleRibbonState(stateID: "imagery_group_state");
                }
                ToggleRibbonState(stateID: "group_state");

                // The three steps run one after another, each in its own QueuedTask: old layers
                // are removed, the projection is set, and then ImageStream refreshes its layers.
                await QueuedTask.Run(() => CheckForOldLayers());

                await QueuedTask.Run(() => SetMapProjection());
                await QueuedTask.Run(() => ImageStream.InvokeUpdateLayers());

                if (Module1.LoggedIn)
                {
                    ImagePropertiesDockpaneViewModel.Show();
                }

                ImageStream session = new ImageStream();
                // If session setup fails, the method returns without closing the dialog, although
                // the login state and ribbon were already switched above.
                bool inited = await session.Init(ApiStreamToken);

                if (!inited) return;
                CloseAction.Invoke();
            }
        }

        private void ClickCancel()
        {
            Debug.WriteLine("Clicked cancel");
            // Closes the dialog with no other state change.
            CloseAction();
        }

        private void ClickForgotPassword()
        {
            Debug.WriteLine("Clicked Forgot Password");
            string url = "https://account.imagery.example/auth/realms/mds/login-actions/reset-credentials";

            // UseShellExecute lets the operating system open the URL in the default browser;
            // starting a URL as an executable would fail without it.
            ProcessStartInfo sInfo = new ProcessStartInfo(url)
            {
                UseShellExecute = true
            };
            Process.Start(sInfo);
        }

        private void ClickNewUser()
        {
            Debug.WriteLine("Clicked NewUser");
            string url = "https://explore.imagery.example/mgp-pro-demo.html";

            // Same shell launch as ClickForgotPassword, but for the new-user sign-up page.
            ProcessStartInfo sInfo = new ProcessStartInfo(url)
            {
                UseShellExecute = true
            };
            Process.Start(sInfo);
        }
        #endregion
    }
}
