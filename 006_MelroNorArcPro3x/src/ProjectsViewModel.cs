using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using Geodatabase = ArcGIS.Core.Data.Geodatabase;
using Path = System.IO.Path;
using Project = ArcGIS.Desktop.Core.Project;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using System.Net.Http;
using System.Net.Http.Json;


namespace MelroNor
{
    /// <summary>
    /// Lists the account's published projects. For the selected project it adds the AOI, comment
    /// layers and one WMS layer per image to the active map.
    /// </summary>
    public class ProjectsViewModel : PropertyChangedBase
    {
        private System.Data.DataTable _projectsTable { get; set; }
        private DataRowView _projectsDataGridSelectedItem;
        /// <summary>
        /// Read once, when the view model is created. A token that changes later is not seen by
        /// this instance.
        /// </summary>
        string token = LogInWindowViewModel.ApiStreamToken;
        public HttpClient client = new HttpClient();

        //store the project names that are being added to the map
        public static List<string> projectsGroupNamesAdded = new List<string>();
        public ProjectsViewModel()
        {
            // Starts loading without awaiting. The table is filled later, and the grid learns of
            // it through the notification GetProjects raises.
            GetProjects();
        }
        public System.Data.DataTable ProjectsTable
        {
            get { return _projectsTable; }
            // The setter raises no change notification. GetProjects writes the field and raises
            // the notification itself once all rows are in.
            set
            {
                _projectsTable = value;
            }
        }

        public DataRowView ProjectsDataGridSelectedItem
        {
            get { return _projectsDataGridSelectedItem; }
            set
            {
                _projectsDataGridSelectedItem = value;
                NotifyPropertyChanged(() => ProjectsDataGridSelectedItem);
            }
        }

        /// <summary>
        /// Always enabled. A missing selection is reported inside LoadProjectButton.
        /// </summary>
        public ICommand LoadProjectButtonCommand => new RelayCommand(() => LoadProjectButton(), () => true);

        private void LoadProjectButton()
        {
            if(this._projectsDataGridSelectedItem != null)
            {
                // Index 2 is "Project ID", following the column order built in GetProjects.
                string projectId = this._projectsDataGridSelectedItem[2].ToString();
                if (projectId != "")
                {
                    GetProjectAoiAndFeatures(projectId);
                }

            }
            else
            {
                MessageBox.Show("Please select a Project.");
            }

        }

        public async Task<string>CallProjectsAPI(string apiCallUrl)
        {
            // No Authorization header is sent. The key travels in the query string as
            // dorlavan_api_key.
            client.DefaultRequestHeaders.Authorization = null;
            var request = new HttpRequestMessage(HttpMethod.Get, apiCallUrl);

            HttpResponseMessage response = null;

            try
            {
                // A non-success status throws from EnsureSuccessStatusCode with response set, so
                // the user sees the status code. A transport failure leaves response null, so the
                // exception message is shown instead.
                response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Console.WriteLine(response?.StatusCode);
                MessageBox.Show(response == null ? ex.Message : $"Received {response.StatusCode} response from API.");
                // Null means "stop". Every caller checks for it and returns.
                return null;
            }

            string projectResponse = await response.Content.ReadAsStringAsync();
            return projectResponse;
        }

        public async void GetProjects()
        {
            // Every exit path below resets the cursor to null, including the early returns and the
            // catch.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                string apiCallUrl = $"{LogInWindowViewModel.BaseURL}/streaming/v1/projects?dorlavan_api_key={token}";
                Console.WriteLine($"{LogInWindowViewModel.BaseURL}/streaming/v1/projects");
                var projectResponse = await CallProjectsAPI(apiCallUrl);
                if (projectResponse == null)
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    return;
                }
                // Deserialize the JSON data
                dynamic resultsProjects = JsonConvert.DeserializeObject(projectResponse);
                // The first request uses the service's default page size. Only its total_count is
                // used, to size the second request.
                var projectCount = (string)resultsProjects["total_count"].ToString();
                // A non-numeric count throws here, and the catch below shows it as a projects
                // failure.
                int projectNumber = Convert.ToInt32(projectCount);
                //if we get projects returned
                if(projectNumber > 0)
                {
                    //the default page returns 10 projects, this address runs the call again to include all projects
                    _projectsTable = new System.Data.DataTable();
                    _projectsTable.Clear();
                    _projectsTable.Columns.Add("Name", typeof(string));
                    _projectsTable.Columns.Add("Updated Date", typeof(DateTime));
                    _projectsTable.Columns.Add("Project ID", typeof(string));

                    // Requests a single page as large as the total: total_count 37 gives
                    // "&page_size=37", so every project comes back in one response.
                    string allProjectsUrl = $"{apiCallUrl}&page_size={projectNumber}";
                    var allProjectsResponse = await CallProjectsAPI(allProjectsUrl);
                    if (allProjectsResponse == null)
                    {
                        System.Windows.Input.Mouse.OverrideCursor = null;
                        return;
                    }

                    JObject parsedJson = JObject.Parse(allProjectsResponse);
                    JArray projects = (JArray)parsedJson["projects"];

                    // Iterate over the projects
                    foreach (JObject project in projects)
                    {
                        System.Diagnostics.Debug.WriteLine(project["published"].ToString());
                        //only get published projects to display to user
                        if(project["published"].ToString() == "True")
                        {
                            // A JSON boolean true prints as "True". Any other value, including the
                            // string "true", leaves the project out of the table.
                            DataRow row = _projectsTable.NewRow();
                            row["Name"] = project["name"].ToString();
                            // Parsed with invariant culture. One unparsable date aborts the whole
                            // list through the catch.
                            row["Updated Date"] = DateTime.Parse(project["updated_date"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                            row["Project ID"] = project["project_id"].ToString();
                            _projectsTable.Rows.Add(row);
                        }
                    

                    }
                    // Raised once, after all rows are added, because the table's setter does not
                    // notify.
                    NotifyPropertyChanged(() => ProjectsTable);
                }
                else
                {
                    // Reached when total_count is zero or negative.
                    MessageBox.Show("No Projects found for your account please create one first", "Projects failure");
                }
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                MessageBox.Show(ex.Message, "Projects failure");
            }

            
        }

        /// <summary>
        /// Steps run in this order: project group, comment layers, AOI layer, then the image
        /// layers. The AOI and comment layers are looked up inside the project group, so the group
        /// has to exist first.
        /// </summary>
        public async void GetProjectAoiAndFeatures(string projectId)
        {
            //get the featureCollection for the selected project to add AOI and comments

            // Call the API and store the response in a string
            string projectUrl = $"{LogInWindowViewModel.BaseURL}/streaming/v1/projects/{projectId}?dorlavan_api_key={token}";
            string projectResponse = await CallProjectsAPI(projectUrl);
            if (projectResponse == null)
                return;
            // Deserialize the JSON data
            dynamic resultsProjects = JsonConvert.DeserializeObject(projectResponse);
            // Gets null both on a parse error and when there are no features.
            // CheckProjectForFeatures has already shown a message in either case.
            List<List<string>> featureIdStackingIndexList = await CheckProjectForFeatures(projectResponse);
            //if there are features continue
            if (featureIdStackingIndexList != null && featureIdStackingIndexList.Count > 0)
            {
                // The cleanup removes every character except ASCII letters, digits and spaces.
                var projectName = (string)resultsProjects["name"].ToString();
                //regex removes special chars and replaces spaces with underscores
                string projectNameFix = Regex.Replace(projectName, @"[^a-zA-Z0-9 ]", "");
                // A leading number moves to the end: "12 North Site!" becomes "12 North Site" and
                // then "North_Site_12". Without a leading number, spaces become underscores.
                var match = Regex.Match(projectNameFix, @"^(\d+)\s*(.*)");
                if (match.Success)
                {
                    // Extract numeric prefix and the rest of the string
                    string numericPrefix = match.Groups[1].Value;
                    string restOfName = match.Groups[2].Value;

                    // Construct new name: non-numeric part + "_" + numeric part
                    projectNameFix = restOfName.Replace(" ", "_") + "_" + numericPrefix;
                }
                else
                {
                    // Default behavior: replace spaces with underscores
                    projectNameFix = projectNameFix.Replace(" ", "_");
                }

                // Counts distinct catalog ids. The same image used in several cells counts once
                // toward the 200 limit.
                if(featureIdStackingIndexList.Select(f => f[0]).Distinct().Count() > 200)
                {
                    MessageBox.Show($"{projectNameFix} project has over 200 unique images please limit project size to 200 or less.");
                    return;
                }

                Module1.Current.Image_ComboBox?.SetNoneValue();
                //store the project name being added, it must be unique in the map
                ProjectsViewModel.projectsGroupNamesAdded.Add(projectNameFix);
                // The group name has to be unique in the map. An existing group with this name
                // stops the load before anything is added.
                GroupLayer groupLayer = ProjectsViewModel.GetGroupLayer(projectNameFix);
                //check the groups map name to see if another project with the same name exists
                if (groupLayer == null)
                {
                    //create a group layer in the map to hold a project images
                    groupLayer = await QueuedTask.Run(() => Module1.CreateGroupLayer(projectNameFix));
                }
                else
                {
                    MessageBox.Show($"This project, {projectNameFix}, has already been loaded to the map.");
                    return;
                }

                //Get the AOI of the project and format for the FeatureClass geometry
                var aoiGeoJson = (string)resultsProjects["geometry"].ToString();

                JObject jsonResultsAoi = JObject.Parse(aoiGeoJson);
                // Takes only the first geometry and its first coordinate array, the outer ring of
                // a polygon, so holes are dropped. For a Point, element 0 is a number and this
                // value is null. It is used only for polygons.
                JArray aoiCoordinates = jsonResultsAoi["geometries"][0]["coordinates"][0] as JArray;
                Debug.WriteLine(projectName);
                var geomType = (string)jsonResultsAoi["geometries"][0]["type"];
                //create project AOI FeatureClass
                string aoiProjectName = projectNameFix + "_AOI";

                //check if there is comments, and create a comments FeatureClass for each comment geometryType
                bool hasComments = HasCommentThreads(projectResponse);

                if (hasComments)
                {
                    var commentsDict = ProjectsViewModel.ExtractCommentsAndGeometry(projectResponse);
                    //check for comment group layer in map
                    GroupLayer commentGroupLayer = GetCommentGroupLayer(projectNameFix, "Comments");
                    if (commentGroupLayer == null)
                    {
                        // The Comments group is nested in the project group, and comment layers
                        // are found there by the name "Comments".
                        commentGroupLayer = await QueuedTask.Run(() => Module1.CreateInnerGroupLayer(groupLayer, "Comments"));
                    }
                    HashSet<string> seenComments = new HashSet<string>(); // Track unique comments
                    bool shouldAddImages = true; // Flag to determine if images should be added
                    foreach (var item in commentsDict)
                    {
                        // Item3 is the thread id. Its first 8 characters make comment class names
                        // distinct per thread, and an id shorter than 8 characters throws.
                        var fullComment = item.Value.Item3;
                        //get the first 8 characters of the comment thread id
                        string dateString = fullComment.Substring(0, 8);
                        var comment = item.Value.Item1.Trim();
                        //remove special characters from the comment title, spaces are replaced with underscores
                        var commentFixed = Regex.Replace(comment, @"[^a-zA-Z0-9 ]", "");
                        // Unlike the project-name pattern, this one needs whitespace after the
                        // number. "3 Road Damage" matches, but "3Road" keeps its digits in place.
                        var pattern = @"^(\d+)\s+(.*)$";
                        var matchPatt = Regex.Match(commentFixed, pattern);
                        string featureName;

                        if (matchPatt.Success && matchPatt.Groups.Count > 2)
                        {
                            // Group 1 holds the number, Group 2 holds the text
                            string extractedNumber = matchPatt.Groups[1].Value;
                            string extractedName = matchPatt.Groups[2].Value;

                            // Construct FeatureClass name with text first and number last
                            featureName = extractedName.Replace(" ", "_") + "_" + extractedNumber;
                            // Title "3 Road Damage" with thread id "abcd1234xyz" gives
                            // "Road_Damage_3_abcd1234_Comment".
                            featureName = featureName + "_" + dateString + "_Comment";
                        }
                        else
                        {
                            featureName = commentFixed.Replace(" ", "_");
                            featureName = featureName + "_" + dateString + "_Comment";
                        }

                        // Comments in the same thread share the title and id, so they get the same
                        // class name. The first creates the class and its layer, and later ones
                        // only add rows to it.
                        if (seenComments.Contains(featureName))
                        {
                            shouldAddImages = false;
                        }
                        else
                        {
                            seenComments.Add(featureName);
                            shouldAddImages = true;
                        }

                        //set limit to 255 characters for the comment text
                        int maxLength = 255;
                        // 255 matches the length of the Comment field that CreateFeatureClass
                        // defines.
                        string truncatedComment = item.Key.Length > maxLength
                            ? item.Key.Substring(0, maxLength)
                            : item.Key;

                        var location = item.Value.Item2;

                        //if coordinates in feature collection are comment threads get the "geometry" to load to map
                        JObject jsonResults = JObject.Parse(location);
                        var resultsGeomType = jsonResults["type"]?.ToString();
                        JArray coordinates = (JArray)jsonResults["coordinates"];

                        // Geometry types other than Polygon and Point are skipped with no message.
                        if (resultsGeomType == "Polygon" || resultsGeomType == "Point")
                        {
                            // CreateFeatureClass deletes any existing class of this name first, so
                            // a reload starts the comment class empty.
                            if (shouldAddImages)
                            {
                                //create the comment feature class in the project geodatabase
                                await CreateFeatureClass(featureName, resultsGeomType, hasComments);
                                //create the feature in the new FeatureClass
                                await CreatePolygonFeatureComments(featureName, coordinates, truncatedComment, resultsGeomType);
                                //add the new FeatureClasses to the map
                                await AddFeatureClassToMapAndZoom(featureName, projectNameFix, hasComments, resultsGeomType);
                            }
                            else
                            {
                                await CreatePolygonFeatureComments(featureName, coordinates, truncatedComment, resultsGeomType);
                            }
                        }
                    }
                }

                // False selects the schema with a Name field and places the layer in the main
                // project group, not in Comments.
                bool projectComments = false;
                //create the Project AOI FeatureClass in the userProject.gdb
                await CreateFeatureClass(aoiProjectName, geomType, projectComments);
                //Check geom type for Polygon or Point
                if (geomType == "Polygon")
                {
                    // For a Point AOI the class and its layer are created, but no feature is
                    // written.
                    await CreatePolygonFeature(aoiProjectName, aoiCoordinates);
                }

                await AddFeatureClassToMapAndZoom(aoiProjectName, projectNameFix, projectComments, geomType);

                //Adding footprint extents for each image feature id in group then add layers to map/group layer as group with AOI
                Dictionary<string, string[]> footprints = await ImageStream.GetFootprintExtentsByLegacyIds(LogInWindowViewModel.BaseURL, token, featureIdStackingIndexList.Select(f => f[0]));

                // Footprints are keyed by catalog id, which is the first element of each entry.
                // LayerFactory needs the QueuedTask thread, hence the wrapper.
                await QueuedTask.Run(() => AddImagesWMS(featureIdStackingIndexList, projectNameFix, footprints));
            }


            
        }

        //create the shapefile in the current project geodatabase and folder
        //https://pro.arcgis.com/en/pro-app/latest/arcpy/data-access/createfeatureclass.htm
        private static async Task CreateFeatureClass(string featureClassName, string geomType,  bool projectComments)
        {
            //the filepath of the current project
            string projectGDBPath = Project.Current.DefaultGeodatabasePath;
            //defalt Geometry type
            GeometryType geometryType = GeometryType.Unknown;
            //set the geometry type for either polygon or point
            if(geomType== "Polygon")
            {
                // Any geomType other than Polygon or Point leaves the shape type Unknown.
                geometryType = GeometryType.Polygon;

            }
            if (geomType == "Point")
            {
                geometryType = GeometryType.Point;
            }

            await QueuedTask.Run(() =>
            {
                //create a new database connection
                using (Geodatabase geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(projectGDBPath))))
                {
                    // An existing class with the same name is deleted before it is recreated, so
                    // every load rebuilds it from the service data.
                    if (CheckForFeatureClassInGdb(geodatabase, featureClassName))
                    {
                        DeleteFeatureClass(geodatabase, featureClassName);
                    }

                    // Stored in WGS84 because the service coordinates are GeoJSON longitude and
                    // latitude.
                    SpatialReference wgs84 = SpatialReferences.WGS84;

                    //FeatureClassDescription setup and add to database
                    FieldDescription fieldObjID = FieldDescription.CreateObjectIDField();
                    //project comments or aoi layer
                    //aoi uses names for labeling and comments overrides that
                    if (projectComments)
                    {
                        // Comment classes get a Comment field, and AOI classes get a Name field.
                        // The row writers fill exactly these names.
                        FieldDescription comments = FieldDescription.CreateStringField("Comment", 255);
                        //add description paramters
                        List<FieldDescription> listFieldDescriptions = new List<FieldDescription> { fieldObjID, comments };
                        //create shape description
                        ShapeDescription shapeDescription = new ShapeDescription(geometryType, wgs84);
                        //create a feature class description object
                        FeatureClassDescription featureClassDescription = new FeatureClassDescription(featureClassName, listFieldDescriptions, shapeDescription);
                        //create schema builder
                        SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);
                        //build featurclass
                        schemaBuilder.Create(featureClassDescription);
                        //buld schema addition
                        bool success = schemaBuilder.Build();
                        // A failed build shows the schema errors but throws nothing, so the caller
                        // carries on.
                        if (!success)
                        {
                            System.Windows.MessageBox.Show("Unable to create Comment FeatureClass " + featureClassName + Environment.NewLine + string.Join(Environment.NewLine, schemaBuilder.ErrorMessages));
                        }
                    }
                    //create project aoi featureClass
                    else
                    {
                        FieldDescription name = FieldDescription.CreateStringField("Name", 255);
                        //add description paramters
                        List<FieldDescription> listFieldDescriptions = new List<FieldDescription> { fieldObjID, name };
                        //create shape description 
                        ShapeDescription shapeDescription = new ShapeDescription(geometryType, wgs84);
                        //create a feature class description object'
                        FeatureClassDescription featureClassDescription = new FeatureClassDescription(featureClassName, listFieldDescriptions, shapeDescription);
                        //create schema builder
                        SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);
                        //build featurclass
                        schemaBuilder.Create(featureClassDescription);
                        //buld schema addition
                        bool success = schemaBuilder.Build();
                        if (!success)
                        {
                            System.Windows.MessageBox.Show("Unable to create AOI FeatureClass " + featureClassName + Environment.NewLine + string.Join(Environment.NewLine, schemaBuilder.ErrorMessages));
                        }
                    }
                }

            }
               );
        }

        //check if featureclass exists https://github.com/Esri/arcgis-pro-sdk-community-samples/blob/master/Geodatabase/CatalogData/DDL/FeatureClassDDL.cs#L103
        public static bool CheckForFeatureClassInGdb(Geodatabase geodatabase, String featureClassName)
        {
            // GetDefinition throws when the class does not exist. Any exception here is read as
            // "not present".
            try
            {
                using (FeatureClassDefinition definition = geodatabase.GetDefinition<FeatureClassDefinition>(featureClassName))
                {
                }

                return true;
            }
            catch
            {
                // Could not open the feature class, need to create it
                return false;
            }
        }

        //Create Polygon feature in userProject.gdb
        public static async Task CreatePolygonFeature(string featureClassName, JArray coordinates)
        {
            string projectGDBPath = Project.Current.DefaultGeodatabasePath;

            //convert long lat bbox back to bbox coords list
            List<Coordinate2D> newCoordinates = new List<Coordinate2D>();

            // Each position is [x, y], meaning longitude then latitude. Any further values, such
            // as z, are ignored.
            foreach (var point in coordinates.Cast<JArray>())
            {
                double x = (double)point[0];
                double y = (double)point[1];
                newCoordinates.Add(new Coordinate2D(x, y));
            };

            // Create the polygon geometry.
            Polygon polygon = PolygonBuilderEx.CreatePolygon(newCoordinates);

            await QueuedTask.Run(() =>
            {
                using (Geodatabase geodatabase = new Geodatabase(
                new FileGeodatabaseConnectionPath(new Uri(projectGDBPath))))
                {
                    //Open a featureclass from the Geodatabase by name
                    using (FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName))
                    {
                        //Get the featureclass definition to acquire the shape field
                        FeatureClassDefinition definition = featureClass.GetDefinition();
                        //Apply the edit operations through ApplyEdits
                        geodatabase.ApplyEdits(() =>
                        {
                            //A row buffer to add the polygon geometry to a new feature
                            using (RowBuffer rowBuffer = featureClass.CreateRowBuffer())
                            {
                                // Labels the AOI feature with the name of its own feature class.
                                rowBuffer["name"] = featureClassName;
                                rowBuffer[definition.GetShapeField()] = polygon;
                                featureClass.CreateRow(rowBuffer).Dispose();
                            }


                        });
                    }
                }
            }
            );
        }

        //Add FeatureClass to GDB and to Map
        public static async Task AddFeatureClassToMapAndZoom(string featureClassName, string groupLayerName, bool projectComments, string geomType)
        {
            //check that the project AOI is not already in the map under the same name
            if (CheckForLayerInMap(groupLayerName))
            {
                // Compares groupLayerName against feature layer names. When one matches, nothing
                // is added.
                Debug.WriteLine("Layer Exists");
                MessageBox.Show($"Map already contains {featureClassName}.");
                return;
            }

            try
            {
                await QueuedTask.Run(() =>
                {
                //workspacename aka db that stores the feature
                string dbPath = Project.Current.DefaultGeodatabasePath;

                    // The layer URI is the geodatabase path joined with the class name.
                    var layerPath = Path.Combine(dbPath, featureClassName);

                //return the featurelayer
                FeatureLayer layer;

                //add polygon feature class
                if (geomType == "Polygon")
                    {
                        //get the group layer from map 
                        CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.CreateRGBColor(0, 153, 255, 100), 2.0, SimpleLineStyle.Solid);
                        // A hollow fill with a blue outline leaves the imagery under the AOI
                        // visible.
                        SimpleRendererDefinition simpleRendererDefinition = new ArcGIS.Desktop.Mapping.SimpleRendererDefinition
                        {
                            SymbolTemplate = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.WhiteRGB, SimpleFillStyle.Null, outline).MakeSymbolReference()
                        };
                        var layerUri = new Uri(layerPath);
                        var layerCreationParamsFeature = new FeatureLayerCreationParams(layerUri)
                        { IsVisible = true, RendererDefinition = simpleRendererDefinition };

                        //aoi will not have project comments and comments group gets added
                        if (!projectComments)
                        {
                            var groupLayer = GetGroupLayer(groupLayerName);
                            layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(
                            layerCreationParamsFeature, groupLayer);
                            // Only AOI layers zoom the map. Comment layers are added without
                            // moving the view.
                            MapView.Active.ZoomTo(layer);
                            //move the AOI layer to the first position in the group layer
                            int desiredPosition = 0;
                            // Keeps the AOI at the top of its project group, above the image
                            // layers.
                            groupLayer.MoveLayer(layer, desiredPosition);
                        }
                        else
                        {
                            //addd comments to the comment group layer
                            var groupLayer = GetCommentGroupLayer(groupLayerName, "Comments");
                            layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(
                            layerCreationParamsFeature, groupLayer);
                        }
                    }
                    //add point aoi feature class
                    if (geomType == "Point")
                    {
                        {
                            //attempt to make a symbol template
                            CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.CreateRGBColor(255, 255, 255, 100), 2.0, SimpleLineStyle.Solid);
                            // An 11-point blue marker with a white halo of size 2.
                            CIMPointSymbol pointSymbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.BlueRGB, 11.0);
                            pointSymbol.HaloSize = 2.0;
                            pointSymbol.HaloSymbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.WhiteRGB, SimpleFillStyle.Null, outline);

                            //change symbol template to a cim point symbol
                            SimpleRendererDefinition simpleRendererDefinition = new ArcGIS.Desktop.Mapping.SimpleRendererDefinition
                            {
                                SymbolTemplate = pointSymbol.MakeSymbolReference()
                            };
                            var layerUri = new Uri(layerPath);
                            var layerCreationParamsFeature = new FeatureLayerCreationParams(layerUri)
                            { IsVisible = true, RendererDefinition = simpleRendererDefinition };

                            //aoi will not have project comments and comments group gets added
                            if (!projectComments)
                            {
                                var groupLayer = GetGroupLayer(groupLayerName);
                                layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(
                                layerCreationParamsFeature, groupLayer);
                                MapView.Active.ZoomTo(layer);
                            }
                            else
                            {
                            //addd comments to the comment group layer
                            var groupLayer = GetCommentGroupLayer(groupLayerName, "Comments");
                                layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(
                                layerCreationParamsFeature, groupLayer);
                            }
                        }
                    }
                }

                    );
            }

            catch(Exception e)
            {
                Console.WriteLine("Error loading FeatureClass: " + e.Message);
                MessageBox.Show("Error loading FeatureClass: " + e.Message);
            }
            

        }

        /// <summary>
        /// Exact, case-sensitive match against feature layers only. Group layers and WMS layers are
        /// not compared.
        /// </summary>
        public static bool CheckForLayerInMap(string layerName)
        {
            var mapLayers = MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>().ToList();

            // Iterate through each featurelayer in the resulting collection.
            foreach (var layer in mapLayers)
            {
                if (layer.Name.Equals(layerName))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Searches every nesting level. If names repeat, the last match wins. Returns null when
        /// none match.
        /// </summary>
        public static GroupLayer GetGroupLayer(string groupLayerName)
        {
            GroupLayer grpLayer = null;
            var mapLayers = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList();

            // Iterate through each group layer in the resulting collection.
            foreach (var layer in mapLayers)
            {
                if (layer.Name.Equals(groupLayerName))
                    grpLayer = layer;
            }

            return grpLayer;
        }

        public static GroupLayer GetCommentGroupLayer(string groupLayerName, string commentName)
        {
            GroupLayer mainGroup = null;
            var mapLayers = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList();

            
            foreach (var layer in mapLayers)
            {
                if (layer.Name.Equals(groupLayerName))
                      mainGroup = layer;
            }

            if (mainGroup == null) return null;
            // Looks for the nested group only among the direct children of the project group.
            var commentGroup = mainGroup.Layers.OfType<GroupLayer>()
                        .FirstOrDefault(gl => gl.Name == commentName);

            if(commentGroup != null)
            {
                return commentGroup; // Return the nested group
            }
            else
            {
                // The nested group is not found
                return null;
            }
        }


        /// <summary>
        /// Returns one [catalog id, stacking index, label] entry per ingredient across all cells,
        /// duplicates included. Returns null on any parse error or when the list is empty.
        /// </summary>
        public static async Task<List<List<string>>> CheckProjectForFeatures(string projectResponse)
        {
            //create a dict or list current feature id to stacking index 
            List<List<string>> featureList = new List<List<string>>();
            try
            {
                // Parse the JSON string to JObject
                JObject jsonData = JObject.Parse(projectResponse);

                // Check if "cells" exists
                var cells = jsonData["cells"] as JArray;

                if (cells != null)
                {
                    // Iterate over the cells
                    foreach (var cell in cells)
                    {
                        // Check if "ingredients" exist
                        var ingredients = cell["ingredients"] as JArray;
                        if (ingredients != null)
                        {
                            //parse the ingredients data to extract feature Ids
                            foreach (var ingredient in ingredients)
                            {
                                // Extract the ID and name
                                string featureId = ingredient["feature_id"]?.Value<string>();
                                // A missing stacking_index becomes an empty string, which the
                                // int.Parse in AddImagesWMS rejects.
                                int? stackingIndex = ingredient["stacking_index"]?.Value<int>();

                                //parse the metadata to extract the catalog Id
                                var metadata = JObject.Parse(ingredient["metadata"]?.Value<string>());
                                // Metadata is a JSON string inside the ingredient and is parsed a
                                // second time. Missing metadata throws, and the whole project then
                                // returns null.
                                string catId = metadata["catId"]?.Value<string>();
                                string source = metadata["source"]?.Value<string>();
                                DateTime rawAcqDate = DateTime.Parse(metadata["acquisition_date"]?.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                                // ToShortDateString follows the current culture, so the date part
                                // of the label depends on the user's regional settings.
                                string acqDate = rawAcqDate.Date.ToShortDateString();

                                // The label becomes the WMS layer name shown in the contents pane.
                                string layerLabel = $"{source}-{acqDate}-{catId}";
                                List<string> extractedValues = new List<string>
                                {
                                    catId,
                                    stackingIndex.ToString(),
                                    layerLabel
                                };
                                featureList.Add(extractedValues);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing JSON: " + ex.Message);
                MessageBox.Show("Error parsing JSON for FeatureIds: " + ex.Message);
                return null;
            }

            foreach (List<string> item in featureList)
            {
                Console.WriteLine(item);
            }

            if(featureList.Count > 0)
            {
                return featureList;
            }
            else
            {
                MessageBox.Show("No Features found for Project.");
                //end process if no features
                return null;
            }
            
        }

        /// <summary>
        /// Uses LayerFactory and layer setters, so it has to run on the QueuedTask thread. Expects
        /// the project group to exist already.
        /// </summary>
        public static void AddImagesWMS(List<List<string>> featureIdsToAdd, string projectName, Dictionary<string, string[]> footprints = null)
        {
            //check if the fiture ids exist
            if(featureIdsToAdd.Count > 0)
            {
                // Use HashSet to keep track of unique featureList lines (assuming line is a string or object with equals functionality)
                HashSet<string> seenFeatureList = new HashSet<string>();

                // Create a List to store unique lines in their original order
                List<List<string>> uniqueFeatureList = new List<List<string>>();

                // Deduplicates by catalog id and keeps the first occurrence, with its stacking
                // index and label.
                foreach (var item in featureIdsToAdd)
                {
                    // Skip invalid entries
                    if (item.Count == 0)
                        continue;

                    string legacyIdentifier = item[0];

                    // Check if the line is unique using HashSet
                    if (!seenFeatureList.Contains(legacyIdentifier))
                    {
                        // Add value to HashSet for tracking uniqueness
                        seenFeatureList.Add(legacyIdentifier);

                        // Add value to List for preserving order
                        uniqueFeatureList.Add(item);
                    }
                }

                // featureIdsToAdd[0] contains feature ids, second element is the stacking indices, label is combo of source, acq date and catId
                var sortedFeatureStackingIndexList = uniqueFeatureList.OrderBy(x => int.Parse(x[1]));

                //get the project gorup layer
                GroupLayer groupLayer = GetGroupLayer(projectName);

                //creat backwards to reorder each layer to the bottom of layer stack
                //IDK why but had to add this to reorder mosaic layers
                foreach (var item in sortedFeatureStackingIndexList.Reverse())
                {
                    // Entries are sorted by stacking index and created from the highest down, so
                    // indices 2, 0, 1 are created in the order 2, 1, 0. Single quotes are doubled
                    // to keep the id one CQL string literal: O'X becomes legacyIdentifier='O''X'.
                    var whereClause = $"legacyIdentifier='{item[0]?.Replace("'", "''")}'";
                    var displayLabel = item[2];
                    try
                    {
                        string url = $"{LogInWindowViewModel.BaseURL}/streaming/v1/ogc/ows?request=getcapabilities";
                        // Every image uses the same service and layer name. Only cql_filter tells
                        // the layers apart.
                        var mgpConn = Module1.CreateMGPWmtsServerConnection(url);

                        // Create a CIMWMSServiceConnection using the WMSServerConnection.
                        var cimWMSConnection = new CIMWMSServiceConnection()
                        {
                            LayerName = "Dorlavan:Imagery",
                            ServerConnection = mgpConn,
                            Version = "1.3.0"
                        };

                        var auth_key = LogInWindowViewModel.ApiStreamToken;
                        // These key-value pairs are sent as extra query parameters with each
                        // request this layer makes.
                        var serviceParams = new Dictionary<string, string>() {
                            { "cql_filter",  whereClause},
                            { "dorlavan_api_key",  auth_key},
                            { "origin", "ArcPro" }
                        };

                        //create new WMS layer instance
                        var webParams = new LayerCreationParams(cimWMSConnection);
                        webParams.Name = displayLabel;
                        webParams.ServiceCustomParameters = serviceParams;

                        // Set the IsVisible property to true
                        webParams.IsVisible = true;

                        // Add the WMS layer to the group layer
                        var layer = LayerFactory.Instance.CreateLayer<WMSLayer>(webParams, groupLayer);
                        // Image layers start hidden and uncached, so turning one on draws fresh
                        // from the service.
                        layer.SetVisibility(false);
                        layer.SetCacheOptions(LayerCacheType.None);

                        //set the footprint of the image
                        if(footprints != null && footprints.TryGetValue(item[0], out string[] extent) && extent.Length == 4)
                        {
                            // A footprint is stored only when the extent has exactly four values.
                            ImageStream.StoreImageExtent(layer, extent[0], extent[1], extent[2], extent[3]);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one image is shown and the loop moves on to the next image.
                        string message = "Could not load image data please try again. Error: \n" + e.Message;
                        MessageBox.Show(message, "Image data error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }

            

            }

        //delete a featureclass from the geodatabase
        public static async void DeleteFeatureClass(Geodatabase geodatabase, string featureClassName)
        {
            await QueuedTask.Run(() =>
            {
                //open the featureclass and create a description of it to delete
                using (FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName))
                {
                    // The delete description is built from the class's own definition. Build
                    // errors are shown, not thrown.
                    FeatureClassDescription featureClassToDelete = new FeatureClassDescription(featureClass.GetDefinition());

                    //create a schemabuilder and add delete action, build the schemabuilder
                    SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);
                    schemaBuilder.Delete(featureClassToDelete);
                    bool success = schemaBuilder.Build();
                    if (!success)
                    {
                        System.Windows.MessageBox.Show("Unable to delete FeatureClass " + featureClassName + Environment.NewLine + string.Join(Environment.NewLine, schemaBuilder.ErrorMessages));
                    }
                }
            }
            );
        
        }

        //checks if project has comment threads
        public bool HasCommentThreads(string jsonResponse)
        {
            JObject jsonObject = JObject.Parse(jsonResponse);
            // Checks only that the key exists. An empty comment_threads array still returns true.
            return jsonObject.ContainsKey("comment_threads");
        }

        //Parse JSON for comment threads and geometries, return the title, geometry and id for each comment
        public static List<KeyValuePair<string, (string, string, string)>> ExtractCommentsAndGeometry(string jsonResponse)
        {
            // Produces one entry per non-empty comment, keyed by the comment text, with (title,
            // geometry JSON, thread id) as the value. A list is used so repeated texts are all
            // kept.
            var results = new List<KeyValuePair<string, (string, string, string)>>();
            JObject jsonObject = JObject.Parse(jsonResponse);
            JArray commentThreads = (JArray)jsonObject["comment_threads"];

            if (commentThreads != null)
            {
                foreach (JToken commentThread in commentThreads)
                {
                    // Extract geometry (as string)
                    string geometry = commentThread["geometry"]?.ToString() ?? "";
                    string title = commentThread["title"]?.ToString() ?? "";
                    // Missing title, geometry or id become empty strings instead of null.
                    string id = commentThread["id"]?.ToString() ?? "";

                    // Extract comments (as string)
                    JArray comments = commentThread["comments"] as JArray;
                    if (comments != null)
                    {
                        foreach (JToken comment in comments)
                        {
                            string commentText = comment["comment"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(commentText))
                            {
                                results.Add(new KeyValuePair<string, (string, string, string)>(commentText, (title, geometry, id))); // Store comment with geometry
                            }
                        }
                    }
                }
            }

            return results;
        }

        // method to create a polygon feature using project comments GeoJSON (feature collection assume)
        public static async Task CreatePolygonFeatureComments(string featureClassName, JArray coordinates, string comment, string geomType)
        {
            string projectGDBPath = Project.Current.DefaultGeodatabasePath;

            // Polygon coordinates arrive as rings, with the outer ring first and any holes
            // dropped. Point coordinates arrive as [longitude, latitude]. Any other type writes
            // nothing.
            if (geomType == "Polygon")
            {
                //convert to format to make polygon
                List<Coordinate2D> newCoordinates = new List<Coordinate2D>();
                //pull the comment coordinates and polygon from the featureCollection comment features
                JArray coords = (JArray)coordinates[0];
                foreach (JToken coordinate in coords)
                {
                    JArray point = (JArray)coordinate;
                    double x = point[0].ToObject<double>();
                    double y = point[1].ToObject<double>();
                    newCoordinates.Add(new Coordinate2D(x, y));
                }
                
                // Create the polygon geometry.
                Polygon polygon = PolygonBuilderEx.CreatePolygon(newCoordinates);

                await QueuedTask.Run(() =>
                {
                    using (Geodatabase geodatabase = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(projectGDBPath))))
                    {
                        //Open a featureclass from the Geodatabase by name
                        using (FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName))
                        {
                            //Get the featureclass definition to acquire the shape field
                            FeatureClassDefinition definition = featureClass.GetDefinition();
                            //Apply the edit operations through ApplyEdits
                            geodatabase.ApplyEdits(() =>
                            {
                            //A row buffer to add the polygon geometry to a new feature
                            using (RowBuffer rowBuffer = featureClass.CreateRowBuffer())
                                {
                                // The Comment field exists only in classes created with
                                // projectComments set to true.
                                rowBuffer["Comment"] = comment;
                                    rowBuffer[definition.GetShapeField()] = polygon;
                                    featureClass.CreateRow(rowBuffer).Dispose();
                                }

                            });
                        }
                    }
                }
                );
            }

            //for comment points
            if (geomType == "Point")
            {
                // Parse Longitude (1st element) and Latitude (2nd element)
                double longitude = (double)coordinates[0];  // X-coordinate
                double latitude = (double)coordinates[1];   // Y-coordinate

                Coordinate2D pointCoordinates = new Coordinate2D(longitude, latitude);

                MapPoint point = MapPointBuilderEx.CreateMapPoint(pointCoordinates);

                await QueuedTask.Run(() =>
                {
                    using (Geodatabase geodatabase = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(projectGDBPath))))
                    {
                        //Open a featureclass from the Geodatabase by name
                        using (FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName))
                        {
                            //Get the featureclass definition to acquire the shape field
                            FeatureClassDefinition definition = featureClass.GetDefinition();
                            //Apply the edit operations through ApplyEdits
                            geodatabase.ApplyEdits(() =>
                            {
                            //A row buffer to add the point geometry to a new feature
                            using (RowBuffer rowBuffer = featureClass.CreateRowBuffer())
                                {
                                rowBuffer["Comment"] = comment;
                                    rowBuffer[definition.GetShapeField()] = point;
                                    featureClass.CreateRow(rowBuffer).Dispose();
                                }

                            });
                        }
                    }
                }
                );
            }
        }
    }
}
