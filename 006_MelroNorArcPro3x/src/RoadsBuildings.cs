/*
 * Fetches change polygons for a bounding box from a remote WFS service as GeoJSON, keeps only
 * features whose properties carry a non-blank feature_type, writes them through the JSON To
 * Features tool into the project's default file geodatabase, and shows the result in a top-level
 * group layer. GetChangeRoadFeature drives the whole chain: it clears the old group, downloads and
 * filters the JSON, rebuilds the feature class, adds or moves the layer into the group, then calls
 * ApplySymbology. ApplySymbology makes sure a text ChangeCategory field exists, fills it row by
 * row with an age bucket taken from the row's change date, and swaps in a unique value renderer
 * keyed on those bucket labels. The bucket strings written by UpdateChangeCategoryProgrammatically
 * and the keys in UniqueValueRenderer must match exactly for rows to get their colored outlines.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Core.Data.Exceptions;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using ArcGIS.Desktop.Framework.Dialogs;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;


namespace MelroNor
{
    /// <summary>
    /// Holds only static members and no instance state; the three constants below tie the group
    /// layer, the category field and the default feature class name together across methods.
    /// </summary>
    class RoadsBuildings
    {
        // --- Misc --- //
        // Group Layer and Feature for Maxar Roads and Buildings
        private const string GroupLayerName = "Change Polygons";
        /// <summary>
        /// Text field of up to 50 characters that holds the age bucket; the renderer reads this
        /// same field, so the two must stay in step.
        /// </summary>
        private const string FieldChangeCategory = "ChangeCategory";

        /// <summary>
        /// Name of the feature class written by GetChangeRoadFeature; ApplySymbology also compares
        /// against it to pick which date field and date format the rows carry.
        /// </summary>
        private const string FcNameDefault = "Buildings_and_Roads";
    
        // Check Feature Class In Geodatabase
        public static bool CheckForFeatureClassInGdb(Geodatabase geodatabase, string featureClassName)
        {
            try
            {
                // GetDefinition throws when no dataset of that name exists, and any exception here
                // is read as absence, so a failure for another reason also returns false.
                FeatureClassDefinition featureClassDef = geodatabase.GetDefinition<FeatureClassDefinition>(featureClassName);
                // The definition is needed only to prove existence, so it is released at once.
                featureClassDef.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Delete Feature CLass
        public static void DeleteFeatureClass(Geodatabase geodatabase, string featureClassName)
        {
            using (FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(featureClassName))
            {
                // The description is built from the open dataset's definition; the SchemaBuilder
                // only queues the delete, and nothing changes until Build runs.
                FeatureClassDescription featureClassDescription = new FeatureClassDescription(featureClass.GetDefinition());
                SchemaBuilder schemaBuilder = new SchemaBuilder(geodatabase);
                schemaBuilder.Delete(featureClassDescription);
                // Build reports failure by returning false rather than throwing; the collected
                // ErrorMessages are shown joined by semicolons, and the method returns normally
                // either way.
                bool status = schemaBuilder.Build();
                if (!status)
                {
                    var errMsgs = schemaBuilder.ErrorMessages;
                    MessageBox.Show("Unable to delete FeatureClass " + featureClassName + System.Environment.NewLine + string.Join(";", errMsgs));
                }
            }
        }

        //Get Group Layer
        public static GroupLayer GetGroupLayer(string groupLayerName)
        {
            GroupLayer groupLayer = null;
            // The flattened list includes group layers nested inside other groups, not only
            // top-level ones.
            var lyrList = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList();
            foreach (var lyr in lyrList)
            {
                // There is no break, so if several groups share the name in any letter case, the
                // last one in list order is returned; null when none match.
                if (lyr.Name.Equals(groupLayerName, System.StringComparison.OrdinalIgnoreCase))
                    groupLayer = lyr;
            }
            return groupLayer;
        }

        /// <summary>
        /// Apply Unique Symbology to FeatureClass in Group Layer
        /// </summary>
        /// <param name="fcName"></param>
        public static async Task ApplySymbology(string fcName)
        {
            // Runs the field check, the optional field add, the category calculation and the
            // renderer swap in order on the queued worker thread; fcName must exist in the
            // project's default geodatabase or OpenDataset throws.
            await QueuedTask.Run(async () =>
            {
                string dbPath = Project.Current.DefaultGeodatabasePath;
                using (var geodatabase = new ArcGIS.Core.Data.Geodatabase(new FileGeodatabaseConnectionPath(new Uri(dbPath))))
                {
                    // Returns without doing anything when there is no top-level group named
                    // GroupLayerName or no feature layer named fcName directly inside it.
                    var featureLayer = FindLayerInGroup(GroupLayerName, fcName);
                    if (featureLayer == null)
                        return;;
                    using (var featureClass = geodatabase.OpenDataset<FeatureClass>(fcName))
                    {
                        var fields = featureClass.GetDefinition().GetFields();
                        string fieldName = FieldChangeCategory;
                        // The field check reads the dataset schema, while the add goes through the
                        // layer; a failed add stops before any rows are written.
                        bool fieldExists = fields.Any(f => f.Name.Equals(fieldName, System.StringComparison.OrdinalIgnoreCase));

                        if (!fieldExists)
                        {
                            if (!await AddFieldToFeatureLayer(featureLayer, FieldChangeCategory, "TEXT", 50))
                                return;
                        }

                        // change selects the parsing branch in
                        // UpdateChangeCategoryProgrammatically: true reads an integer ChangeDate
                        // in yyyyMMdd form, false reads a text change_date in yyyy-MM-dd form;
                        // only the default feature class name gets false.
                        bool change = true;
                        if (string.Equals(fcName, FcNameDefault, StringComparison.OrdinalIgnoreCase))
                        {
                            change = false;
                        }

                        await UpdateChangeCategoryProgrammatically(featureLayer, change);
                        // The renderer has fixed classes and does not depend on the values just
                        // written; rows labeled Invalid match no class and draw with the default
                        // symbol.
                        CIMRenderer renderer = UniqueValueRenderer();
                        featureLayer.SetRenderer(renderer);
                    }
                }
            });
        }

        private static FeatureLayer? FindLayerInGroup(string groupName, string targetLayerName)
        {
            // Only the active map's top-level layers are searched for the group, and only the
            // group's direct children for the layer, so a layer in a nested subgroup is not found.
            var group = MapView.Active.Map.Layers
                .OfType<GroupLayer>()
                .FirstOrDefault(gl => string.Equals(gl.Name, groupName, StringComparison.OrdinalIgnoreCase));
            if (group == null) return null;

            return group.Layers
                .OfType<FeatureLayer>()
                .FirstOrDefault(l => string.Equals(l.Name, targetLayerName, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Add Field temply
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="fieldName"></param>
        /// <param name="fieldType"></param>
        /// <param name="fieldLength"></param>
        public static async Task<bool> AddFieldToFeatureLayer(ArcGIS.Desktop.Mapping.FeatureLayer layer, string fieldName, string fieldType, int? fieldLength = null)
        {
            return await QueuedTask.Run(async () =>
            {
                // Returns false when no map view is active or the layer is null, and true without
                // running the tool when the field already exists, so callers read true as the
                // field being present.
                var activeMap = MapView.Active?.Map;
                if (activeMap == null)
                    return false;

                var targetLayer = layer;
                if (targetLayer == null)
                return false;

                using (var table = targetLayer.GetTable())
                {
                    var definition = table.GetDefinition();
                    if (definition.FindField(fieldName) != -1)
                        return true;
                }

                // Positional AddField arguments: the two nulls leave precision and scale unset,
                // fieldLength follows, then an empty alias, nullable, not required and no domain.
                var fieldParams = Geoprocessing.MakeValueArray(
                    targetLayer,
                    fieldName,
                    fieldType,
                    null,
                    null,
                    fieldLength,
                    "",
                    "NULLABLE",
                    "NON_REQUIRED",
                    ""
                );

                // SynchronousValidate checks the parameters before the run, and AddToHistory
                // records the call in the project's geoprocessing history.
                IGPResult result = await Geoprocessing.ExecuteToolAsync(
                    "AddField_management",
                    fieldParams,
                    null,
                    default,
                    null,
                    GPExecuteToolFlags.SynchronousValidate |
                    GPExecuteToolFlags.AddToHistory);
                // On failure the user is pointed to the geoprocessing messages, and the result's
                // failed state becomes the return value.
                if (result.IsFailed)
                    MessageBox.Show("Add Field failed. See Geoprocessing messages for details.", "GP Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return !result.IsFailed;
            });
        }
        /// <summary>
        /// calculate Field
        /// </summary>
        /// <param name="myLayer"></param>
        /// <param name="change"></param>
        public static async Task UpdateChangeCategoryProgrammatically(FeatureLayer myLayer, bool change)
        {
            // Walks every row and stores each one, so every feature ends up with exactly one
            // label: an age bucket, No Change Date or Invalid.
            await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() =>
            {
                var layer = myLayer;

                var fClass = layer.GetFeatureClass();
                // The feature class is disposed through its Table base type when the block ends.
                using (ArcGIS.Core.Data.Table table = fClass)
                {
                    // A null filter selects all rows; recycling set to false gives each Current
                    // its own row object that can be stored and disposed separately.
                    using (ArcGIS.Core.Data.RowCursor cursor = table.Search(null, false))
                    {
                        if (change)
                        {
                            while (cursor.MoveNext())
                            {
                                using (ArcGIS.Core.Data.Feature feature = cursor.Current as ArcGIS.Core.Data.Feature)
                                {
                                    var changeDateValue = feature["ChangeDate"];
                                    // Null and DBNull both count as missing; the row is stored at
                                    // once and the loop skips the parsing.
                                    if (changeDateValue == null || changeDateValue == DBNull.Value)
                                    {
                                        feature[FieldChangeCategory] = "No Change Date";
                                        feature.Store();
                                        continue;
                                    }

                                    string category = "Invalid";
                                    try
                                    {
                                        // The value is taken as an integer and turned back into
                                        // digits, so only eight-digit values can match yyyyMMdd; a
                                        // seven-digit value, for example, makes ParseExact throw
                                        // and ends in the catch as Invalid.
                                        long changeDateLong = Convert.ToInt64(changeDateValue);
                                        string changeDateStr = changeDateLong.ToString();
                                        DateTime changeDate = DateTime.ParseExact(changeDateStr, "yyyyMMdd", CultureInfo.InvariantCulture);

                                        // Days counts whole days back from the local clock and
                                        // drops partial days; a date in the future gives a
                                        // negative count and so falls in <1 Month.
                                        int totalDays = (DateTime.Now - changeDate).Days;
                                        // Each bound is inclusive: 30 days gives <1 Month, 31
                                        // gives 1-3 Months, 90 stays in 1-3 Months, 365 is 6-12
                                        // Months and 366 is >1 Year.
                                        if (totalDays <= 30) category = "<1 Month";
                                        else if (totalDays <= 90) category = "1-3 Months";
                                        else if (totalDays <= 180) category = "3-6 Months";
                                        else if (totalDays <= 365) category = "6-12 Months";
                                        else category = ">1 Year";
                                    }
                                    catch
                                    {
                                        // Any conversion or parse exception, including a value
                                        // that is not numeric, maps to Invalid.
                                        category = "Invalid";
                                    }
                                    feature[FieldChangeCategory] = category;
                                    feature.Store();
                                }
                            }
                        }
                        else
                        {
                            while (cursor.MoveNext())
                            {
                                using (ArcGIS.Core.Data.Feature feature = cursor.Current as ArcGIS.Core.Data.Feature)
                                {
                                    // This branch reads a different field, change_date, and also
                                    // treats a blank or whitespace-only text value as missing.
                                    var updateDateValue = feature["change_date"];
                                    if (updateDateValue == null || updateDateValue == DBNull.Value || string.IsNullOrWhiteSpace(updateDateValue.ToString()))
                                    {
                                        feature[FieldChangeCategory] = "No Change Date";
                                        feature.Store();
                                        continue;
                                    }

                                    string category = "Invalid";
                                    try
                                    {
                                        string dateStr = updateDateValue.ToString();
                                        // TryParseExact with no DateTimeStyles needs exactly
                                        // yyyy-MM-dd with no time part or surrounding spaces; a
                                        // mismatch yields Invalid without throwing.
                                        if (DateTime.TryParseExact(dateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime changeDate))
                                        {
                                            // Same inclusive bucket bounds as the integer branch,
                                            // so both date formats produce identical labels.
                                            int totalDays = (DateTime.Now - changeDate).Days;
                                            if (totalDays <= 30) category = "<1 Month";
                                            else if (totalDays <= 90) category = "1-3 Months";
                                            else if (totalDays <= 180) category = "3-6 Months";
                                            else if (totalDays <= 365) category = "6-12 Months";
                                            else category = ">1 Year";
                                        }
                                        else
                                        {
                                            category = "Invalid";
                                        }
                                    }
                                    catch
                                    {
                                        category = "Invalid";
                                    }
                                    feature[FieldChangeCategory] = category;
                                    feature.Store();
                                }
                            }
                        }
                    }
                }
            });
        }


        /// <summary>
        /// Builds one class per dictionary label, each a hollow polygon whose 2-point outline takes
        /// that label's color; rows are matched on the exact ChangeCategory text.
        /// </summary>
        private static CIMRenderer UniqueValueRenderer()
        {
            // UseDefaultSymbol lets rows whose value matches no class, such as Invalid, still draw
            // with the renderer's default symbol.
            var renderer = new CIMUniqueValueRenderer
            {
                Fields = new[] { FieldChangeCategory },
                UseDefaultSymbol = true
            };

            // Keys must equal the strings written in UpdateChangeCategoryProgrammatically; the
            // fourth argument is alpha, where 100 gives fully opaque outlines. Invalid has no
            // entry here.
            var categories = new Dictionary<string, CIMColor>
    {
        {"<1 Month", CIMColor.CreateRGBColor(255,0,0,100)},
        { "1-3 Months", CIMColor.CreateRGBColor(255, 192, 203, 100) }, // Pink
        {"3-6 Months", CIMColor.CreateRGBColor(255,165,0,100)},
        {"6-12 Months", CIMColor.CreateRGBColor(50,205,50,100)},
        {">1 Year", CIMColor.CreateRGBColor(0,100,0,100)},
        { "No Change Date", CIMColor.CreateRGBColor(112, 112, 112, 100) } // Gray
    };

            var uniqueValueClasses = new List<CIMUniqueValueClass>();
            foreach (var kvp in categories)
            {
                string categoryName = kvp.Key;
                CIMColor outlineColor = kvp.Value;
                // Alpha 0 makes the fill fully transparent, so only the outline shows and polygons
                // underneath stay visible.
                CIMColor transparent = ColorFactory.Instance.CreateRGBColor(0, 0, 0, 0);
                CIMStroke outlineStroke = SymbolFactory.Instance.ConstructStroke(outlineColor, 2.0, SimpleLineStyle.Solid);
                CIMPolygonSymbol fillSymbol = SymbolFactory.Instance.ConstructPolygonSymbol(transparent, SimpleFillStyle.Solid, outlineStroke);

                var symbolRef = new CIMSymbolReference { Symbol = fillSymbol };

                // Each class matches exactly one field value, its own label, which also serves as
                // the legend text.
                var uvClass = new CIMUniqueValueClass
                {
                    Label = categoryName,
                    Editable = false,
                    Visible = true,
                    Values = new[]
                    {
                new CIMUniqueValue { FieldValues = new[] { categoryName } }
            },
                    Symbol = symbolRef
                };

                uniqueValueClasses.Add(uvClass);
            }

            // All classes sit under a single group shown with the heading Age.
            var group = new CIMUniqueValueGroup
            {
                Heading = "Age",
                Classes = uniqueValueClasses.ToArray()
            };

            renderer.Groups = new[] { group };
            return renderer;
        }


        /// <summary>
        /// Whole Process for Maxar Roads and Buildings 
        /// </summary>
        /// <param name="bbox"></param>
        public static async Task GetChangeRoadFeature(string bbox)
        {
            // Remove Existing Group Layer
            await QueuedTask.Run(() =>
            {
                // The old group and every layer in it leave the map before the download, so a
                // failed or empty request leaves no change layers shown.
                var groupLayerToRemove = GetGroupLayer(GroupLayerName);
                if (groupLayerToRemove != null)
                    MapView.Active.Map.RemoveLayer(groupLayerToRemove);
            });

            string fcName = FcNameDefault;
            // The token comes from the login view model's static property and travels in the query
            // string.
            string apitoken = LogInWindowViewModel.ApiStreamToken;

            using var client = new HttpClient();
            // bbox is inserted into the query as given, so it must already be in the form the WFS
            // expects; outputFormat asks for GeoJSON.
            string apiCall = $"https://api.maxar.com/insights/v1/geoserver/Maxar/wfs?version=1.0.0&request=GetFeature&typename=Maxar:brc_standard&outputFormat=application/json&bbox={bbox}&maxar_api_key={apitoken}";
            using var requestFeatures = new HttpRequestMessage(HttpMethod.Get, apiCall);
            HttpResponseMessage features;
            try
            {
                // EnsureSuccessStatusCode turns a non-success status into an exception, so network
                // errors and HTTP errors take the same path: a message box, then an early return.
                features = await client.SendAsync(requestFeatures);
                features.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                string errMsg = "API Failed. " + "\n" + ex.Message;
                MessageBox.Show(errMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The response body is read fully into a string before the response is disposed;
            // everything after this works on that string.
            string geoJsonContent = await features.Content.ReadAsStringAsync();
            features.Dispose();

            // Two checks run in turn: the raw response must have features, then the filtered one
            // must still have some; each empty case gets its own information message.
            if (!GeoJsonHasFeatures(geoJsonContent))
            {
                MessageBox.Show("No features returned for this bbox.", "WFS", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string filteredGeoJson = RemoveMissingFeatureType(geoJsonContent);
            if (!GeoJsonHasFeatures(filteredGeoJson))
            {
                MessageBox.Show("No features with feature_type present.", "WFS", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A false result has already shown its own error message, so the method just stops.
            if (!await BuildFeatureClassUsingGpJsonToFeatures(fcName, filteredGeoJson))
                return;

            string projectGDBPath = Project.Current.DefaultGeodatabasePath;
            // A feature class inside a file geodatabase is addressed as the geodatabase folder
            // path joined with the class name.
            string outputPath = Path.Combine(projectGDBPath, fcName);

            await QueuedTask.Run(() =>
            {
                var activeMap = MapView.Active.Map;

                CIMStroke outlineStroke = SymbolFactory.Instance.ConstructStroke(
                    ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100), 2.0, SimpleLineStyle.Solid);
                // This white cross-hatched fill with a red outline is only the first look;
                // ApplySymbology replaces it with the category renderer at the end.
                var renderer = new SimpleRendererDefinition
                {
                    SymbolTemplate = SymbolFactory.Instance
                                    .ConstructPolygonSymbol(ColorFactory.Instance.WhiteRGB, SimpleFillStyle.Cross, outlineStroke)
                                    .MakeSymbolReference()
                };

                FeatureLayerCreationParams layerParams = new FeatureLayerCreationParams(new Uri(outputPath))
                {
                    IsVisible = true,
                    RendererDefinition = renderer
                };


                // The group was removed at the start, so this normally creates it again at index
                // 0, the top of the map's layer list.
                var groupLayer = GetGroupLayer(GroupLayerName);
                if (groupLayer == null)
                    groupLayer = LayerFactory.Instance.CreateGroupLayer(activeMap, 0, GroupLayerName);


                // The whole flattened map is searched, so a same-named layer outside the group is
                // moved into it instead of a second layer being added.
                var targetLayer = activeMap.GetLayersAsFlattenedList()
                    .OfType<FeatureLayer>()
                    .FirstOrDefault(l => string.Equals(l.Name, fcName, StringComparison.OrdinalIgnoreCase));

                if (targetLayer != null)
                {
                    activeMap.MoveLayer(targetLayer, groupLayer, 0);
                }
                else
                {
                    LayerFactory.Instance.CreateLayer<FeatureLayer>(layerParams, groupLayer);
                }

                // Expanding the group shows the new layer in the Contents pane.
                groupLayer.SetExpanded(true);
            });

            // Runs after the layer sits inside the group, because ApplySymbology finds the layer
            // only as a direct child of that group.
            await ApplySymbology(fcName);
        }

        /// <summary>
        /// Accepts a collection with a non-empty features array, or a single object whose type is
        /// Feature; an empty features array returns false whatever the type says.
        /// </summary>
        private static bool GeoJsonHasFeatures(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            // Text that is not valid JSON makes JsonDocument.Parse throw a JsonException to the
            // caller.
            using var doc = JsonDocument.Parse(json);

            var root = doc.RootElement;
            if (root.TryGetProperty("features", out var feats) && feats.ValueKind == JsonValueKind.Array)
                return feats.GetArrayLength() > 0;
            // Single Feature
            if (root.TryGetProperty("type", out var typeProp) &&
                string.Equals(typeProp.GetString(), "Feature", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private static string RemoveMissingFeatureType(string geoJson)
        {
            // A root that is not an object, or that has no features array, comes back unchanged.
            if (JsonNode.Parse(geoJson) is not JsonObject root)
                return geoJson;

            if (root["features"] is not JsonArray features)
                return geoJson;

            var keptFeatures = new JsonArray();

            foreach (var f in features)
            {
                // Null features, missing properties and a missing feature_type all leave s null,
                // which drops the feature.
                var props = f?["properties"] as JsonObject;
                var ft = props?["feature_type"];

                string? s = null;
                try
                {
                    // GetValue<string> throws when the value is a number, boolean or other
                    // non-string, and the empty catch turns that into a drop.
                    s = ft?.GetValue<string>();
                }
                catch { }
                if (!string.IsNullOrWhiteSpace(s))
                    keptFeatures.Add(JsonNode.Parse(f!.ToJsonString()));
            }

            // Replacing only the features array keeps every other root property as it was; the
            // output is written without indentation.
            root["features"] = keptFeatures;
            var opts = new JsonSerializerOptions { WriteIndented = false };
            return root.ToJsonString(opts);
        }

        private static async Task<bool> BuildFeatureClassUsingGpJsonToFeatures(string fcName, string geoJson)
        {
            // The N format gives 32 hex digits without hyphens, so separate runs write to separate
            // temp files.
            string tmpPath = Path.Combine(Path.GetTempPath(), $"mgp_json_{Guid.NewGuid():N}.geojson");
            try
            {
                File.WriteAllText(tmpPath, geoJson);

                string gdbPath = ArcGIS.Desktop.Core.Project.Current.DefaultGeodatabasePath;
                string outPath = Path.Combine(gdbPath, fcName);

                // Any existing class of this name is deleted first so the tool's output path is
                // free.
                await QueuedTask.Run(() =>
                {
                    using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                    {
                        if (CheckForFeatureClassInGdb(gdb, fcName))
                        {
                            DeleteFeatureClass(gdb, fcName);
                        }
                    }
                });
                // The tool reads the temp GeoJSON file and writes the new class at the geodatabase
                // path joined with the class name.
                var gpParams = Geoprocessing.MakeValueArray(tmpPath, outPath);
                IGPResult result = await Geoprocessing.ExecuteToolAsync(
                    "JSONToFeatures_conversion",
                    gpParams,
                    null,
                    default,
                    null,
                    GPExecuteToolFlags.AddToHistory | GPExecuteToolFlags.SynchronousValidate);

                if (result.IsFailed)
                {
                    MessageBox.Show("JSON To Features failed. See Geoprocessing messages for details.", "GP Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                return true;
            }
            finally
            {
                // The temp file is removed whether the tool succeeded, failed or threw, and a
                // failed delete is ignored.
                try { File.Delete(tmpPath); } catch { }
            }
        }
    }
}
