using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Events;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Geometry = ArcGIS.Core.Geometry.Geometry;
using Feature = GeoJSON.Net.Feature.Feature;
using Polygon = ArcGIS.Core.Geometry.Polygon;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelroNor
{
    /// <summary>
    /// Loads satellite footprints for the active map extent into a feature class in the project's
    /// default geodatabase and shows them as one layer per time window. All state lives on the UI
    /// thread. Geodatabase and map work runs inside QueuedTask.Run.
    /// </summary>
    internal class FootprintsCustomControlViewModel : CustomControl
    {
        private const string Footprints24HourFc = "footprints_24hour";
        private const string Footprints48HourFc = "footprints_48hour";
        private const string Footprints72HourFc = "footprints_72hour";
        private const string Footprints7DayFc = "footprints_7day";
        private const string Footprints30DayFc = "footprints_30day";
        private const string Footprints6MonthFc = "footprints_6month";
        private const string Footprints1YearFc = "footprints_1year";
        private const string ArchiveFootprintsGroup = "Archive Footprints";
        private const string OnlineFootprintsGroup = "Online Footprints";

        // Human-readable names used for both the dropdown and the map layer.
        private const string Footprints24HourName = "Last 24 Hours";
        private const string Footprints48HourName = "Last 48 Hours";
        private const string Footprints72HourName = "Last 72 Hours";
        private const string Footprints7DayName = "Last 7 Days";
        private const string Footprints30DayName = "Last 30 Days";
        private const string Footprints6MonthName = "Last 6 Months";
        private const string Footprints1YearName = "Last Year";

        private const string AgeCategoryField = "image_age";

        // Maximum map scale allowed before a windowed footprints load is permitted.
        // Smaller values are zoomed in.
        private const double MinScale7Day = 100000000;   // 100 million
        private const double MinScale30Day = 20000000;    // 20 million
        private const double MinScale6Month = 10000000;    // 10 million
        private const double MinScale1Year = 5000000;     // 5 million
        /// <summary>
        /// A result of 0 means no scale limit, which applies to the 24, 48 and 72 hour windows.
        /// Callers test minScale &gt; 0. Example: at 1:50,000,000 the 30-day layer (limit
        /// 20,000,000) is refused and the 7-day layer (limit 100,000,000) loads.
        /// </summary>
        private static double GetMinScale(string fcName) => fcName switch
        {
            Footprints7DayFc => MinScale7Day,
            Footprints30DayFc => MinScale30Day,
            Footprints6MonthFc => MinScale6Month,
            Footprints1YearFc => MinScale1Year,
            _ => 0
        };
        /// <summary>
        /// The default arm also covers footprints_24hour. RemoveFootprintsLayer finds layers by
        /// this name, so a layer created under a different name would never be removed.
        /// </summary>
        private static string GetLayerDisplayName(string fcName) => fcName switch
        {
            Footprints48HourFc => Footprints48HourName,
            Footprints72HourFc => Footprints72HourName,
            Footprints7DayFc => Footprints7DayName,
            Footprints30DayFc => Footprints30DayName,
            Footprints6MonthFc => Footprints6MonthName,
            Footprints1YearFc => Footprints1YearName,
            _ => Footprints24HourName
        };

        private const string NoneOption = "None";

        private enum FootprintSource { Archive, Online }

        private class FootprintFieldInfo
        {
            public string FieldName { get; }
            public string PropertyKey { get; }
            public FieldType FieldType { get; }

            public FootprintFieldInfo(string fieldName, string propertyKey, FieldType fieldType)
            {
                FieldName = fieldName;
                PropertyKey = propertyKey;
                FieldType = fieldType;
            }
        }

        /// <summary>
        /// Value is what gets stored in the image_age column and is also the renderer's match key,
        /// so it must fit the 8-character field.
        /// </summary>
        private class AgeCategoryInfo
        {
            public string Value { get; }
            public string Label { get; }
            public double MaxHours { get; }
            public CIMColor Color { get; }

            public AgeCategoryInfo(string value, string label, double maxHours, CIMColor color)
            {
                Value = value;
                Label = label;
                MaxHours = maxHours;
                Color = color;
            }
        }

        public class SensorOption : INotifyPropertyChanged
        {
            private readonly Action<SensorOption> _onChanged;
            private bool _isSelected;

            public string Name { get; }

            /// <summary>
            /// Assigning the current value returns early and fires neither the event nor the
            /// callback. This is why clearing options that are already clear costs nothing.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    _onChanged?.Invoke(this);
                }
            }

            public SensorOption(string name, bool isSelected, Action<SensorOption> onChanged)
            {
                Name = name;
                _isSelected = isSelected;
                _onChanged = onChanged;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// The entries must match the labels in TryGetFootprintSelection exactly. Any other string
        /// gives no feature class and loads nothing.
        /// </summary>
        public ObservableCollection<string> FootprintOptions { get; } = new ObservableCollection<string>
        {
            NoneOption,
            Footprints24HourName,
            Footprints48HourName,
            Footprints72HourName,
            Footprints7DayName,
            Footprints30DayName,
            Footprints6MonthName,
            Footprints1YearName
        };

        // Footprint sensor filter. "ALL" selects everything. Archive footprints are matched
        // on their title attribute, Online footprints on their source attribute.
        private const string SensorAll = "ALL";
        public ObservableCollection<SensorOption> SensorOptions { get; }

        /// <summary>
        /// Shows "ALL" whenever GetSelectedSensors returns the empty list.
        /// </summary>
        public string SensorSummary
        {
            get
            {
                var selected = GetSelectedSensors();
                return selected.Count == 0 ? SensorAll : string.Join(", ", selected);
            }
        }
        private string _currentFcName;
        private bool _suppressReload; // true while SelectedFootprint is reset programmatically
        private string _selectedFootprint = NoneOption;
        private bool _updatingSensors; // guards against recursion of the mutually exclusive ALL logic

        // Sensor key of the currently applied footprints.
        private string _appliedSensorKey = "";
        // Which source the applied features belong to (null = nothing applied yet).
        private FootprintSource? _appliedSource;
        /// <summary>
        /// Archive properties in this set become Date fields and are never classed as numeric.
        /// </summary>
        private static readonly HashSet<string> DateProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "collect_time_start",
            "collect_time_end"
        };
        private static readonly HashSet<string> OnlineDateProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "acquisitionDate"
        };
        // Shared HttpClient so footprint requests do not each
        // spin up and tear down their own handler/sockets.
        private static readonly HttpClient FootprintsHttpClient = new HttpClient();

        // ---------------- Streaming mode ----------------
        // Off by default. When on, the footprints are re-fetched (debounced) on every camera
        // change for the live map extent.

        private bool _isStreaming;
        private SubscriptionToken _cameraChangedToken;
        private DispatcherTimer _streamDebounceTimer;
        private bool _streamReloadInProgress;
        private bool _streamReloadPending;
        private Camera _lastStreamCamera;
        private bool _streamScaleWarningShown; // resets when the user zooms back in
        private const int StreamDebounceMs = 500;

        public FootprintsCustomControlViewModel()
        {
            // Only ALL starts checked. MatchesSensor treats names with the "WV03_" prefix
            // specially and matches every other name on the part before its first '_'.
            var sensors = new[] { SensorAll, "GE01", "WV01", "WV02", "WV03_VNIR", "WV03_SWIR", "LG01", "LG02", "LG03", "LG04", "LG05", "LG06", "WV04" };
            SensorOptions = new ObservableCollection<SensorOption>();
            foreach (var s in sensors)
                SensorOptions.Add(new SensorOption(s, s == SensorAll, OnSensorToggled));
            // Registers this instance on Module1 so code outside the control can reach it.
            Module1.Current.Footprints_cc_vm = this;
        }

        public bool IsStreaming
        {
            get => _isStreaming;
            set
            {
                if (_isStreaming == value) return;

                if (value)
                {
                    // Confirm before enabling streaming (turning it on fetches footprints continuously).
                    var confirm = MessageBox.Show(
                        "This will update footprints every time you pan or zoom. ArcPro may be slower than normal.\n\nAre you sure you want to enable streaming?",
                        "Stream Footprints",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (confirm != MessageBoxResult.Yes)
                    {
                        // The value is left unchanged, but the change is still raised so a bound
                        // toggle snaps back to off.
                        NotifyPropertyChanged(nameof(IsStreaming));
                        return;
                    }
                }

                _isStreaming = value;
                NotifyPropertyChanged(nameof(IsStreaming));
                if (_isStreaming)
                {
                    SubscribeStreaming();
                    if (_selectedFootprint != NoneOption)
                    {
                        // Clearing the last camera keeps SameView from skipping the first streamed
                        // load.
                        _lastStreamCamera = null;
                        _ = StreamReloadFootprints();
                    }
                }
                else UnsubscribeStreaming();
            }
        }

        private void SubscribeStreaming()
        {
            // The null checks make repeated enabling idempotent. There is at most one camera
            // subscription and one timer, and the timer is reused across enable and disable.
            if (_cameraChangedToken == null)
                _cameraChangedToken = MapViewCameraChangedEvent.Subscribe(OnStreamCameraChanged, false);
            if (_streamDebounceTimer == null)
            {
                _streamDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(StreamDebounceMs) };
                _streamDebounceTimer.Tick += OnStreamDebounceTick;
            }
        }

        private void UnsubscribeStreaming()
        {
            if (_cameraChangedToken != null)
            {
                MapViewCameraChangedEvent.Unsubscribe(_cameraChangedToken);
                _cameraChangedToken = null;
            }
            // The timer is only stopped, not dropped. A queued follow-up reload is discarded, and
            // the warning flag is cleared so the next out-of-range zoom warns again.
            _streamDebounceTimer?.Stop();
            _streamReloadPending = false;
            _streamScaleWarningShown = false;
        }

        private void OnStreamCameraChanged(MapViewCameraChangedEventArgs args)
        {
            if (!_isStreaming) return;
            // Only react to the active map view's camera.
            if (!ReferenceEquals(args.MapView, ArcGIS.Desktop.Mapping.MapView.Active)) return;
            // Stop followed by Start restarts the 500 ms interval. A burst of camera changes
            // therefore produces a single reload, 500 ms after the last change.
            _streamDebounceTimer.Stop();
            _streamDebounceTimer.Start();
        }

        private void OnStreamDebounceTick(object sender, EventArgs e)
        {
            // The timer is used one-shot: each tick stops it until the next camera change restarts
            // it.
            _streamDebounceTimer.Stop();
            if (_isStreaming && Module1.LoggedIn)
                _ = StreamReloadFootprints();
        }

        // Re-fetches and redraws footprints for the CURRENT map view. Reloads are
        // serialized: if one is running, at most one follow-up runs after it, so the
        // latest camera ends up on screen.
        private async Task StreamReloadFootprints()
        {
            // After logout, streaming must not re-fetch with the stale api tokens. Just skip.
            if (!Module1.LoggedIn) return;

            // A reload is already running. This records that one follow-up is needed, and any
            // number of calls collapse into that single follow-up.
            if (_streamReloadInProgress)
            {
                _streamReloadPending = true;
                return;
            }
            if (_selectedFootprint == NoneOption || MapView.Active == null) return;

            if (!TryGetFootprintSelection(_selectedFootprint, out var fcName, out var hours))
                return;

            var minScale = GetMinScale(fcName);
            if (minScale > 0 && MapView.Active.Camera.Scale > minScale)
            {
                // Warns once per out-of-range stretch rather than on every camera change while
                // zoomed out.
                if (!_streamScaleWarningShown)
                {
                    _streamScaleWarningShown = true;
                    ShowScaleWarning(GetLayerDisplayName(fcName), minScale);
                }
                _lastStreamCamera = null; // re-trigger once the user zooms in
                return;
            }
            _streamScaleWarningShown = false; // back within range

            var current = MapView.Active.Camera;
            // If the camera still matches the last loaded view, nothing is fetched.
            if (SameView(_lastStreamCamera, current)) return;
            _lastStreamCamera = current;

            _streamReloadInProgress = true;
            try
            {
                await LoadFootprints(fcName, hours, silent: true);
            }
            finally
            {
                // Clearing the flag in finally keeps a load that throws from blocking every later
                // reload.
                _streamReloadInProgress = false;
            }

            // The follow-up starts only after the flag is cleared, and it reads the camera as it
            // is now. Intermediate views are skipped and the latest one loads.
            if (_streamReloadPending)
            {
                _streamReloadPending = false;
                _ = StreamReloadFootprints();
            }
        }

        // Called when the Archive/Online selection changes while footprints are applied.
        public void OnImagerySourceChanged()
        {
            // Acts only when streaming, logged in and with a window selected. Without streaming,
            // the change is picked up by OnFootprintReselected.
            if (!(_isStreaming && _selectedFootprint != NoneOption) || !Module1.LoggedIn) return;
            _lastStreamCamera = null;
            _ = StreamReloadFootprints();
        }

        // Called when the user logs out, so streaming doesn't keep reloading with stale tokens.
        public void OnLoggedOut()
        {
            _lastStreamCamera = null;
            if (_isStreaming)
            {
                // Writes the field directly instead of going through IsStreaming, so logging out
                // never raises the confirmation dialog.
                _isStreaming = false;
                NotifyPropertyChanged(nameof(IsStreaming));
            }
            UnsubscribeStreaming();
        }

        /// <summary>
        /// Null on either side counts as different, which is how callers force a reload. The
        /// tolerance scales with the camera scale: at 1:1,000,000 it is 1e6 × 1e-6 = 1, so X, Y and
        /// Scale must each differ by at most 1 to match.
        /// </summary>
        private static bool SameView(Camera a, Camera b)
        {
            if (a == null || b == null) return false;
            var tol = Math.Max(Math.Abs(b.Scale), 1) * 1e-6;
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol && Math.Abs(a.Scale - b.Scale) <= tol;
        }

        private static void ShowScaleWarning(string layerDisplayName, double minScale)
        {
            MessageBox.Show(
                $"The \"{layerDisplayName}\" layer requires you to zoom in to " +
                $"1:{minScale:N0} or closer before loading.\n\nPlease zoom in and try again.",
                "Zoom In Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        public string SelectedFootprint
        {
            get => _selectedFootprint;
            set
            {
                // Picking the same item again never reaches ApplyFootprintSelection here. The view
                // calls OnFootprintReselected for that case.
                if (_selectedFootprint == value)
                    return;
                _selectedFootprint = value;
                NotifyPropertyChanged(nameof(SelectedFootprint));
                // ResetSelection sets _suppressReload so that resetting to None does not start a
                // reload.
                if (!_suppressReload)
                    ApplyFootprintSelection();
            }
        }

        // ALL is mutually exclusive with the specific sensors: choosing a specific sensor
        // deselects ALL, and checking ALL clears the specific sensors. The user confirms the
        // footprint selection afterwards (via the dropdown a second time).
        private void OnSensorToggled(SensorOption option)
        {
            // The nested IsSelected assignments below call back into this method. The flag turns
            // those calls into no-ops, so only the user's toggle is acted on.
            if (_updatingSensors) return;
            _updatingSensors = true;
            try
            {
                if (option.Name == SensorAll && option.IsSelected)
                {
                    foreach (var o in SensorOptions)
                        if (o.Name != SensorAll) o.IsSelected = false;
                }
                else if (option.Name != SensorAll && option.IsSelected)
                {
                    foreach (var o in SensorOptions)
                        if (o.Name == SensorAll) o.IsSelected = false;
                }

                // Covers unchecking ALL or the last sensor. ALL is re-checked so the selection is
                // never empty.
                if (SensorOptions.All(o => !o.IsSelected))
                    SensorOptions.First(o => o.Name == SensorAll).IsSelected = true;
            }
            finally
            {
                _updatingSensors = false;
            }
            NotifyPropertyChanged(nameof(SensorSummary));
            // No automatic reload (and no camera refresh) on sensor change. The new filter
            // applies on the user's next footprint selection — e.g. by picking the footprint
            // dropdown again, which reapplies the current selection even if unchanged.
        }

        // Called by the view when the sensor dropdown closes (toggling alone never reloads).
        public void OnSensorSelectionCommitted()
        {
            if (_suppressReload || _selectedFootprint == NoneOption) return;
            // Compares against the key recorded by the last successful load, not against the
            // previous checkbox state.
            if (SensorKey() == _appliedSensorKey) return;  // expanding/collapsing is a cheap no-op
            ApplyFootprintSelection();
        }

        // Called by the view when the footprints dropdown closes, so picking the SAME
        // selection again still applies (e.g. after changing the sensor, which never
        // auto-reloads). Skips redundant reloads when nothing actually changed.
        public void OnFootprintReselected()
        {
            if (_suppressReload || _selectedFootprint == NoneOption || MapView.Active == null) return;
            // Nothing changed if the source is the same and the camera still shows the applied view.
            var sourceChanged = _appliedSource.HasValue && _appliedSource.Value != GetFootprintSource();
            // _lastStreamCamera is also recorded after non-streaming loads, so this compares
            // against the view of the last successful load.
            if (!sourceChanged && SameView(_lastStreamCamera, MapView.Active.Camera)) return;
            ApplyFootprintSelection();
        }

        // Empty list == ALL selected (no sensor filtering).
        private List<string> GetSelectedSensors()
        {
            // The empty list means no filtering. MatchesSensor, SensorSummary and SensorKey all
            // rely on this.
            var all = SensorOptions.FirstOrDefault(o => o.Name == SensorAll);
            if (all != null && all.IsSelected) return new List<string>();
            return SensorOptions.Where(o => o.IsSelected).Select(o => o.Name).ToList();
        }

        // Simple key for comparing against the applied sensor selection.
        private string SensorKey() => string.Join("|", GetSelectedSensors());

        // Applies the current Footprints selection to the map (and re-applies a selected
        // sensor filter).
        private async Task ApplyFootprintSelection()
        {
            // The previous layer is removed before the new load starts, so a failed load leaves no
            // footprints on the map.
            if (!string.IsNullOrEmpty(_currentFcName))
            {
                await RemoveFootprints(_currentFcName);
                _currentFcName = null;
            }
            if (_selectedFootprint == NoneOption) return;

            // Streaming mode: load for the live camera extent right away instead of waiting
            // for the next camera change.
            if (_isStreaming)
            {
                // Clearing the camera makes StreamReloadFootprints load even when the view has not
                // moved.
                _lastStreamCamera = null; // force a load regardless of the debounce
                _streamScaleWarningShown = false;
                await StreamReloadFootprints();
                return;
            }

            if (TryGetFootprintSelection(_selectedFootprint, out var fcName, out var hours))
                await LoadFootprints(fcName, hours);
        }

        /// <summary>
        /// The hours are the window lengths: 168 = 7 × 24, 720 = 30 × 24, 4380 = 8760 / 2, 8760 =
        /// 365 × 24.
        /// </summary>
        private static bool TryGetFootprintSelection(string label, out string fcName, out int hours)
        {
            switch (label)
            {
                case Footprints24HourName:
                    fcName = Footprints24HourFc;
                    hours = 24;
                    return true;
                case Footprints48HourName:
                    fcName = Footprints48HourFc;
                    hours = 48;
                    return true;
                case Footprints72HourName:
                    fcName = Footprints72HourFc;
                    hours = 72;
                    return true;
                case Footprints7DayName:
                    fcName = Footprints7DayFc;
                    hours = 168;
                    return true;
                case Footprints30DayName:
                    fcName = Footprints30DayFc;
                    hours = 720;
                    return true;
                case Footprints6MonthName:
                    fcName = Footprints6MonthFc;
                    hours = 4380;
                    return true;
                case Footprints1YearName:
                    fcName = Footprints1YearFc;
                    hours = 8760;
                    return true;
                default:
                    fcName = null;
                    hours = 0;
                    return false;
            }
        }

        /// <summary>
        /// silent is true for streamed loads. In that mode failures show no dialog and keep the
        /// current selection. Non-silent failures show an error and reset the selection to None.
        /// </summary>
        private async Task LoadFootprints(string fcName, int hours, bool silent = false)
        {
            // If the user already logged out, tokens are gone — bail out.
            if (!Module1.LoggedIn) return;
            // The source is read once, so the whole load, its group and _appliedSource all agree
            // even if the imagery combo box changes mid-load.
            var source = GetFootprintSource();
            var apiToken = LogInWindowViewModel.ApiStreamToken;
            var baseUrl = LogInWindowViewModel.BaseURL;
            if (string.IsNullOrEmpty(apiToken) || string.IsNullOrEmpty(baseUrl) || MapView.Active == null)
            {
                if (!silent)
                {
                    ShowError("Log in and open a map before loading footprints.", "Footprints");
                    ResetSelection();
                }
                return;
            }

            var minScale = GetMinScale(fcName);
            if (minScale > 0 && MapView.Active.Camera.Scale > minScale)
            {
                if (!silent)
                {
                    ShowScaleWarning(GetLayerDisplayName(fcName), minScale);
                    ResetSelection();
                }
                return;
            }

            ProgressDialog progressDialog = null;
            try
            {
                progressDialog = new ProgressDialog($"Loading {GetLayerDisplayName(fcName)} {GetSourceLabel(source)} Footprints, please wait...", false);
                progressDialog.Show();

                FeatureCollection collection;
                if (source == FootprintSource.Online)
                {
                    // Online results arrive unordered, so page through them and filter
                    // to the requested window afterwards.
                    var onlineBbox = await GetExtentBbox(latLonOrder: true);
                    collection = await FetchOnlineFeatures(baseUrl, apiToken, onlineBbox, silent);
                }
                else
                {
                    var bbox = await GetExtentBbox();
                    collection = await FetchFeatures(baseUrl, apiToken, bbox, hours, silent);
                }
                // The fetchers return null when their first page failed. Results from any earlier
                // pages are used as they are.
                if (collection == null)
                {
                    if (!silent) ResetSelection();
                    return;
                }

                var sensors = GetSelectedSensors();
                var query = collection.Features
                    ?.Where(f => f != null && !IsInTrackStereo(f) && MatchesSensor(f, sensors, source));
                if (source == FootprintSource.Online && query != null)
                {
                    // Vivid products are excluded from the Online layer.
                    query = query.Where(f => !IsVividProduct(f));
                    // Archive results are windowed by the datetime parameter of the request.
                    // Online results are windowed only here.
                    query = FilterByWindow(query, hours);
                }
                // The deferred filters, including the cutoff time in FilterByWindow, are evaluated
                // at this point.
                var footprints = query?.ToList();

                if (footprints == null || footprints.Count == 0)
                {
                    // While streaming, a panned/zoomed view may legitimately have no footprints
                    // for this window/filter: clear the layer and show no dialog (otherwise
                    // the "no features" modal would reappear on every camera change).
                    if (silent)
                    {
                        // A streamed view with no matches clears the layer, so footprints from the
                        // previous view do not stay behind.
                        await RemoveFootprints(fcName);
                        _currentFcName = null;
                        return;
                    }

                    var sensorNote = sensors.Count == 0 ? string.Empty : $" for sensor(s) {string.Join(", ", sensors)}";
                    ShowError($"No footprints were found in the current extent for the last {hours} hours{sensorNote}.", "Footprints");
                    ResetSelection();
                    return;
                }

                // Build a dynamic field map: every distinct feature property (except a
                // few excluded ones) becomes a field, with dates stored as Date fields,
                // purely numeric properties as Doubles and everything else as text.
                var fieldMap = BuildFieldMap(footprints, source);

                // The layer that reads the old feature class is taken off the map before that
                // class is deleted and re-created under the same name.
                await RemoveFootprintsLayer(fcName);
                var created = await CreateFootprintsFeatureClass(fcName, fieldMap);
                if (!created)
                {
                    if (!silent) ResetSelection();
                    return;
                }

                await PopulateFootprintsFeatureClass(fcName, footprints, fieldMap, source);
                // The selection changed while this load ran: its layer no longer belongs on the map.
                if (!TryGetFootprintSelection(_selectedFootprint, out var selectedFcName, out _) || selectedFcName != fcName) return;
                await AddFootprintsLayerToMap(fcName, GetFootprintsGroupName(source));
                _currentFcName = fcName;
                // The applied state is recorded only after the layer is on the map.
                // OnSensorSelectionCommitted and OnFootprintReselected compare against it.
                _appliedSensorKey = SensorKey();
                _appliedSource = source;
                _lastStreamCamera = MapView.Active?.Camera;
            }
            catch (Exception exc)
            {
                if (!silent)
                {
                    ShowError("Unable to load footprints. Error: \n" + exc.Message, "Footprints");
                    ResetSelection();
                }
            }
            finally
            {
                // Every return after the dialog is shown passes through here, so the dialog is
                // always hidden.
                progressDialog?.Hide();
            }
        }

        private async Task RemoveFootprints(string fcName)
        {
            try
            {
                if (MapView.Active == null) return;
                await RemoveFootprintsLayer(fcName);
            }
            catch (Exception exc)
            {
                ShowError("Unable to remove footprints. Error: \n" + exc.Message, "Footprints");
            }
        }

        private static async Task<string> GetExtentBbox(bool latLonOrder = false)
        {
            return await QueuedTask.Run(() =>
            {
                var wgs84 = SpatialReferenceBuilder.CreateSpatialReference(4326);
                // Projecting to WKID 4326 puts the bbox in degrees, whatever the map's spatial
                // reference.
                var envelope = (Envelope)GeometryEngine.Instance.Project(MapView.Active.Extent, wgs84);

                // API expects bbox=minLon,minLat,maxLon,maxLat (the Online layer uses
                // latitude,longitude order). Replace any ',' decimal separator with '.'
                // so the value is the same regardless of the Windows locale
                // (e.g. de-DE). Any comma is then unambiguously a bbox delimiter.
                var minLon = envelope.XMin.ToString().Replace(',', '.'); // X = longitude
                var minLat = envelope.YMin.ToString().Replace(',', '.'); // Y = latitude
                var maxLon = envelope.XMax.ToString().Replace(',', '.');
                var maxLat = envelope.YMax.ToString().Replace(',', '.');
                return latLonOrder
                    ? $"bbox={minLat},{minLon},{maxLat},{maxLon}"
                    : $"bbox={minLon},{minLat},{maxLon},{maxLat}";
            });
        }

        // discovery/v1/search takes datetime (and limit) as query parameters.
        private static string BuildDiscoveryUrl(string baseUrl, string apiToken, string bbox, int hours, int page)
        {
            // The window ends now (UTC). Example: hours = 48 requests the range from 48 hours
            // before now up to now, both written with a Z suffix.
            var nowUtc = DateTime.UtcNow;
            var startUtc = nowUtc.AddHours(-hours);
            var startStr = startUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            var endStr = nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            return
                $"{baseUrl}/discovery/v1/search?&collections=imagery&limit={PageSize}&page={page}&datetime={startStr}/{endStr}&dorlavan_api_key={apiToken}&{bbox}";
        }

        /// <summary>
        /// Both sources stop at 10,000 features: 100 archive pages of 100, or 10 Online pages of
        /// 1000.
        /// </summary>
        private const int MaxFeatures = 10000;
        private const int PageSize = 100;
        private const int OnlinePageSize = 1000;

        // How many pages to request concurrently when fetching features.
        private const int PageBatchSize = 8;

        // Some footprints arrive with stray vertices or spikes that distort the drawn
        // outline badly. These limits are used to drop such vertices and reject
        // footprints that remain implausibly large.
        private const double MaxFootprintLonSpanDegrees = 180; // consecutive longitude jump beyond this -> rejected
        /// <summary>
        /// In degrees, because footprints are built in WGS84.
        /// </summary>
        private const double MaxFootprintExtentDegrees = 5; // polygon wider or taller than this -> rejected
        private const double MaxFootprintVertexStepDegrees = 5; // vertex jumping this far from both neighbours -> dropped

        private static async Task<FeatureCollection> FetchFeatures(string baseUrl, string apiToken, string bbox, int hours, bool silent)
        {
            FeatureCollection aggregate = null;

            // Request pages in concurrent batches of PageBatchSize rather than one
            // sequential round trip at a time.
            var maxPages = MaxFeatures / PageSize;
            var done = false;
            // Archive pages are 1-based. With 100 pages and batches of 8, the batches start at
            // pages 1, 9, …, 97, and the last batch holds 100 − 97 + 1 = 4 pages.
            for (var firstPage = 1; firstPage <= maxPages && !done; firstPage += PageBatchSize)
            {
                var batchCount = Math.Min(PageBatchSize, maxPages - firstPage + 1);
                var tasks = new Task<FeatureCollection>[batchCount];
                for (var i = 0; i < batchCount; i++)
                {
                    var apiCall = BuildDiscoveryUrl(baseUrl, apiToken, bbox, hours, firstPage + i);
                    tasks[i] = FetchFeaturePage(apiCall, silent, includeCollection: true);
                }

                // Pages are examined in page order once the whole batch has finished. Any requests
                // in the same batch after a short page are still sent, but their results are
                // ignored. An exception thrown by a request surfaces here and reaches the catch in
                // LoadFootprints.
                var batchResults = await Task.WhenAll(tasks);
                foreach (var pageResult in batchResults)
                {
                    // A failed page ends paging, and only the pages before it are kept.
                    if (pageResult == null)
                    {
                        done = true; // this page errored — stop and use what we have
                        break;
                    }

                    var returned = pageResult.Features?.Count ?? 0;
                    // The first page object becomes the result, and the features of later pages
                    // are appended to its list.
                    if (aggregate == null)
                        aggregate = pageResult;
                    else if (returned > 0)
                        aggregate.Features.AddRange(pageResult.Features);

                    // A page with fewer than PageSize features is treated as the last one.
                    if (returned < PageSize)
                    {
                        done = true; // last (partial or empty) page
                        break;
                    }
                }
            }

            return aggregate;
        }

        // Requests a single page of features. Shared by the archive and Online fetches.
        private static async Task<FeatureCollection> FetchFeaturePage(string apiCall, bool silent, bool includeCollection = false)
        {
            var requestFeatures = new HttpRequestMessage(HttpMethod.Get, apiCall);
            var features = await FootprintsHttpClient.SendAsync(requestFeatures);
            // A non-success status shows an error (unless silent) and returns null, which stops
            // paging in both fetchers.
            try { features.EnsureSuccessStatusCode(); }
            catch (Exception exc)
            {
                var errMsg = "Unable to get footprints in extent. Error: \n" + exc.Message;
                if (!silent) ShowError(errMsg, "Footprints");
                return null;
            }

            var json = await features.Content.ReadAsStringAsync();

            // Archive pages need each feature's "collection" surfaced into its properties
            // (the archive sensor filter reads it there).
            return includeCollection
                ? DeserializeWithCollection(json)
                : JsonConvert.DeserializeObject<FeatureCollection>(json);
        }

        // Deserializes a FeatureCollection while surfacing each feature's "collection"
        // value into its properties. The API sets "collection" on the feature itself,
        // not inside properties, and the plain DTOs do not map it.
        private static FeatureCollection DeserializeWithCollection(string json)
        {
            var doc = JObject.Parse(json);
            if (doc["features"] is JArray features)
            {
                foreach (var feature in features)
                {
                    var collectionToken = feature["collection"];
                    if (collectionToken == null || collectionToken.Type == JTokenType.Null) continue;
                    // An existing "collection" property is never overwritten. Features with no
                    // properties object are left as they are.
                    if (feature["properties"] is JObject props && props["collection"] == null)
                        props["collection"] = collectionToken;
                }
            }

            return doc.ToObject<FeatureCollection>();
        }

        // Online footprints come from the streaming/v1 WFS endpoint. Results are NOT
        // sorted by date, so we page with startIndex and let the caller filter to the
        // requested window/sensor.
        private static async Task<FeatureCollection> FetchOnlineFeatures(string baseUrl, string apiToken, string bbox, bool silent)
        {
            FeatureCollection aggregate = null;

            // Request pages in concurrent batches (startIndex offsets) for speed.
            var maxPages = MaxFeatures / OnlinePageSize;
            var done = false;
            // Online paging uses 0-based item offsets: 0, 1000, …, 9000. With 10 pages and batches
            // of 8, the two batches hold 8 and 2 pages.
            for (var firstPage = 0; firstPage < maxPages && !done; firstPage += PageBatchSize)
            {
                var batchCount = Math.Min(PageBatchSize, maxPages - firstPage);
                var tasks = new Task<FeatureCollection>[batchCount];
                for (var i = 0; i < batchCount; i++)
                {
                    var apiCall = BuildOnlineUrl(baseUrl, apiToken, bbox, (firstPage + i) * OnlinePageSize);
                    tasks[i] = FetchFeaturePage(apiCall, silent, includeCollection: false);
                }

                var batchResults = await Task.WhenAll(tasks);
                foreach (var pageResult in batchResults)
                {
                    if (pageResult == null)
                    {
                        done = true;
                        break;
                    }

                    var returned = pageResult.Features?.Count ?? 0;
                    if (aggregate == null)
                        aggregate = pageResult;
                    else if (returned > 0)
                        aggregate.Features.AddRange(pageResult.Features);

                    if (returned < OnlinePageSize)
                    {
                        done = true;
                        break;
                    }
                }
            }

            return aggregate;
        }

        private static string BuildOnlineUrl(string baseUrl, string apiToken, string bbox, int startIndex)
        {
            return
                $"{baseUrl}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature&version=2.0.0&typename=Dorlavan:FinishedFeature&outputFormat=application/json&count={OnlinePageSize}&startIndex={startIndex}&dorlavan_api_key={apiToken}&{bbox}";
        }

        // Enforces the requested window client-side using the acquisitionDate value.
        private static IEnumerable<Feature> FilterByWindow(IEnumerable<Feature> features, int hours)
        {
            // This is an iterator, so the cutoff is taken when the sequence is first enumerated.
            // Features whose acquisitionDate is missing or cannot be parsed are dropped.
            var cutoff = DateTime.UtcNow.AddHours(-hours);
            foreach (var feature in features)
            {
                if (feature.Properties != null
                    && feature.Properties.TryGetValue("acquisitionDate", out var raw)
                    && ConvertToDate(raw) is DateTime acquiredUtc
                    && acquiredUtc >= cutoff)
                {
                    yield return feature;
                }
            }
        }

        // Detects Vivid products by their legacyIdentifier; the field can be absent or
        // null, hence the guard. Case-insensitive so "vivid" variants are caught.
        private static bool IsVividProduct(Feature feature)
        {
            if (feature.Properties != null
                && feature.Properties.TryGetValue("legacyIdentifier", out var raw)
                && raw != null)
            {
                // This is a substring test, so "Vivid" anywhere in the identifier excludes the
                // feature.
                return raw.ToString().IndexOf("Vivid", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return false;
        }

        // Stereo products, e.g. "... InTrack Stereo ...". Detected on the title
        // attribute; case-insensitive so "InTrack Stereo" / "intrack stereo"
        // variants are all caught. Such features are excluded from both layers.
        private static bool IsInTrackStereo(Feature feature)
        {
            if (feature.Properties != null
                && feature.Properties.TryGetValue("title", out var raw)
                && raw != null)
            {
                return raw.ToString().IndexOf("InTrack Stereo", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return false;
        }

        // Returns true when the footprint matches any of the selected sensor filter
        // strings. WV03_* sensors match the archive "collection" field (e.g. "WV03-VNIR");
        // online, WV03_VNIR matches when the source contains "WV03". Every other sensor
        // matches when the sensor attribute contains the part before the first '_'.
        private static bool MatchesSensor(Feature feature, List<string> sensors, FootprintSource source)
        {
            // The empty list means ALL, which matches even features that have no properties.
            if (sensors == null || sensors.Count == 0)
                return true;
            if (feature.Properties == null)
                return false;

            // The sensor lives in title on archive and source online.
            var sensorKey = GetSensorPropertyKey(source);

            string sensorValue = null;
            if (feature.Properties.TryGetValue(sensorKey, out var raw) && raw != null)
                sensorValue = raw.ToString();

            foreach (var sensor in sensors)
            {
                // WV03_ names never fall through to the mission-name test below. On archive,
                // "collection" must equal the name with '_' replaced by '-', for example WV03_SWIR
                // → "WV03-SWIR". Online, only WV03_VNIR can match, and WV03_SWIR never does.
                if (sensor.StartsWith("WV03_", StringComparison.OrdinalIgnoreCase))
                {
                    // "collection" holds e.g. "WV03-VNIR" on archive features.
                    if (source == FootprintSource.Archive
                        && feature.Properties.TryGetValue("collection", out var collection)
                        && collection != null
                        && string.Equals(collection.ToString(), sensor.Replace('_', '-'), StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (source == FootprintSource.Online
                        && string.Equals(sensor, "WV03_VNIR", StringComparison.OrdinalIgnoreCase)
                        && sensorValue != null
                        && sensorValue.IndexOf("WV03", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    continue;
                }

                // The section before the first '_' is the mission name, compared
                // case-insensitively against the sensor attribute.
                var op = sensor.Split('_')[0];
                if (sensorValue != null && sensorValue.IndexOf(op, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        // Builds one FootprintFieldInfo per distinct feature attribute (excluding a few
        // properties that would just create useless columns).
        private static List<FootprintFieldInfo> BuildFieldMap(List<Feature> features, FootprintSource source)
        {
            // The union of keys over all features, in the order each key is first seen. This is
            // the column order before ReorderFieldMap.
            var orderedKeys = new List<string>();
            var seenKeys = new HashSet<string>();
            foreach (var feature in features)
            {
                if (feature.Properties == null) continue;
                foreach (var key in feature.Properties.Keys)
                {
                    if (seenKeys.Add(key))
                        orderedKeys.Add(key);
                }
            }

            var dateProperties = GetDateProperties(source);
            var numericKeys = DetermineNumericKeys(features, dateProperties);

            var map = new List<FootprintFieldInfo>();
            // The check is case-insensitive because field names in the geodatabase are. Keys that
            // differ only in case would otherwise collide.
            var usedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The backing feature class already has an implicit OBJECTID field, so skip
            // any property that sanitizes to that name. Field names must also not
            // collide with other reserved words (case-insensitive comparison).
            var reservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "OBJECTID", "SHAPE", "SHAPE_LENGTH", "SHAPE_AREA", "FID",
                "ADD", "ALTER", "AND", "AS", "ASC", "BETWEEN", "BY",
                "COLUMN", "CREATE", "DATE", "DATETIME", "DELETE", "DESC", "DROP",
                "EXISTS", "FOR", "FROM", "GROUP", "HAVING", "IN", "INSERT", "INTO",
                "IS", "LIKE", "NOT", "NULL", "OR", "ORDER", "SELECT", "SET",
                "TABLE", "TIME", "TIMESTAMP", "UPDATE", "USER", "VALUES", "WHERE", "ZONE"
            };

            foreach (var key in orderedKeys)
            {
                // "datetime", "associations" and "rasterType" are not stored.
                if (string.Equals(key, "datetime", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "associations", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "rasterType", StringComparison.OrdinalIgnoreCase)) continue;

                // The "title" attribute becomes the "image_identifier" field.
                var fieldName = string.Equals(key, "title", StringComparison.OrdinalIgnoreCase)
                    ? "image_identifier"
                    : SanitizeFieldName(key);

                // Prefix reserved names to dodge the reserved/collision cases
                // while keeping the name readable and traceable.
                if (reservedNames.Contains(fieldName))
                    fieldName = "f_" + fieldName;

                var baseFieldName = fieldName;
                var counter = 1;
                // Distinct keys that sanitize to the same name get numbered suffixes, for example
                // "a-b" and "a_b" become "a_b" and "a_b_1".
                while (usedFieldNames.Contains(fieldName))
                    fieldName = $"{baseFieldName}_{counter++}";
                usedFieldNames.Add(fieldName);

                FieldType fieldType;
                // The type is chosen by the original property key, not the field name. Date takes
                // precedence over numeric.
                if (dateProperties.Contains(key))
                    fieldType = FieldType.Date;
                else if (numericKeys.Contains(key))
                    fieldType = FieldType.Double;
                else
                    fieldType = FieldType.String;

                map.Add(new FootprintFieldInfo(fieldName, key, fieldType));
            }

            return ReorderFieldMap(map, source);
        }

        /// <summary>
        /// A key is numeric only if every non-null value in every feature is numeric. A single
        /// non-numeric value disqualifies the key for the rest of the scan. A key whose values are
        /// all null ends up as String.
        /// </summary>
        private static HashSet<string> DetermineNumericKeys(List<Feature> features, HashSet<string> dateProperties)
        {
            var numericKeys = new HashSet<string>();
            var disqualifiedKeys = new HashSet<string>();

            foreach (var feature in features)
            {
                if (feature.Properties == null) continue;
                foreach (var kvp in feature.Properties)
                {
                    if (kvp.Value == null) continue;
                    if (IsNumeric(kvp.Value))
                    {
                        if (!disqualifiedKeys.Contains(kvp.Key))
                            numericKeys.Add(kvp.Key);
                    }
                    else
                    {
                        disqualifiedKeys.Add(kvp.Key);
                        numericKeys.Remove(kvp.Key);
                    }
                }
            }

            // Exclude obvious identifier properties even if their values happen
            // to be numeric in a particular query. These stay as Text fields.
            numericKeys.Remove("title");
            numericKeys.Remove("legacyIdentifier");
            numericKeys.Remove("featureId");

            // Date properties are handled separately; never treat them as plain numbers.
            foreach (var key in dateProperties)
                numericKeys.Remove(key);

            return numericKeys;
        }

        private static bool IsNumeric(object raw)
        {
            if (raw == null) return false;

            // Only JSON numbers count. A numeric string such as "12" stays text.
            if (raw is JToken token)
                return token.Type == JTokenType.Integer || token.Type == JTokenType.Float;

            return raw is sbyte || raw is byte || raw is short || raw is ushort
                   || raw is int || raw is uint || raw is long || raw is ulong
                   || raw is float || raw is double || raw is decimal;
        }

        // Pulls the identifier/date fields to the front of the list and moves "gsd"
        // to the end, rather than whatever order the API happened to deliver.
        private static List<FootprintFieldInfo> ReorderFieldMap(List<FootprintFieldInfo> map, FootprintSource source)
        {
            var result = new List<FootprintFieldInfo>();
            // Hoist matches on FieldName and removes entries from map, the caller's list. Whatever
            // is left keeps its first-seen order between the leading fields and "gsd".
            if (source == FootprintSource.Online)
            {
                // Identifier/date lead, "gsd" goes last.
                Hoist("legacyIdentifier");
                Hoist("acquisitionDate");

                var numericFirst = new List<FootprintFieldInfo>();
                Hoist("gsd", numericFirst);
                result.AddRange(map);
                result.AddRange(numericFirst);
            }
            else
            {
                // Identifier/date fields lead, "gsd" goes last.
                Hoist("image_identifier");
                Hoist("collect_time_start");
                Hoist("collect_time_end");
                Hoist("collection");

                var numericFirst = new List<FootprintFieldInfo>();
                Hoist("gsd", numericFirst);
                result.AddRange(map);
                result.AddRange(numericFirst);
            }
            return result;

            // Moves the first entry with the given field name from map to target.
            void Hoist(string fieldName, List<FootprintFieldInfo> target = null)
            {
                var index = map.FindIndex(p => string.Equals(p.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return;
                (target ?? result).Add(map[index]);
                map.RemoveAt(index);
            }
        }

        private static string SanitizeFieldName(string key)
        {
            // Every character other than a letter, digit or '_' becomes '_', for example
            // "view:angle" → "view_angle".
            var sb = new StringBuilder();
            foreach (var c in key)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');

            var sanitized = sb.ToString();
            if (sanitized.Length == 0)
                sanitized = "field";

            // Field names should not start with a digit.
            if (!char.IsLetter(sanitized[0]))
                sanitized = "f_" + sanitized;

            // Keep well under ArcGIS's 64-character limit to leave room for a
            // collision-resolution suffix.
            if (sanitized.Length > 60)
                sanitized = sanitized.Substring(0, 60);

            return sanitized;
        }

        private static async Task<bool> CreateFootprintsFeatureClass(string fcName, List<FootprintFieldInfo> fieldMap)
        {
            var projectGDBPath = Project.Current.DefaultGeodatabasePath;
            return await QueuedTask.Run(() =>
            {
                using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(projectGDBPath))))
                {
                    // Delete any existing footprints feature class so the dataset always reflects
                    // the current attribute set.
                    try
                    {
                        // OpenDataset throws when the class does not exist, and the catch below
                        // absorbs that. If the delete fails, its errors are shown and creation is
                        // still attempted.
                        using (var existing = gdb.OpenDataset<FeatureClass>(fcName))
                        {
                            var existingDescription = new FeatureClassDescription(existing.GetDefinition());
                            var deleteSchema = new SchemaBuilder(gdb);
                            deleteSchema.Delete(existingDescription);
                            if (!deleteSchema.Build())
                            {
                                var deleteErrors = "Unable to delete existing Footprints FeatureClass " + fcName + Environment.NewLine +
                                                   string.Join(Environment.NewLine, deleteSchema.ErrorMessages);
                                ShowError(deleteErrors, "Footprints");
                            }
                        }
                    }
                    catch { /* dataset did not exist */ }

                    var spatialRef = SpatialReferences.WGS84;

                    // Build the field description list (geometry is handled separately
                    // via the ShapeDescription).
                    var oidField = FieldDescription.CreateObjectIDField();

                    var fieldDescriptions = new List<FieldDescription> { oidField };

                    foreach (var field in fieldMap)
                    {
                        // Date/numeric fields go in as typed columns; other attributes remain text.
                        if (field.FieldType == FieldType.Date)
                            fieldDescriptions.Add(new FieldDescription(field.FieldName, FieldType.Date));
                        else if (field.FieldType == FieldType.Double)
                            fieldDescriptions.Add(new FieldDescription(field.FieldName, FieldType.Double));
                        else
                            fieldDescriptions.Add(FieldDescription.CreateStringField(field.FieldName, MaxFieldLength));
                    }

                    // Only the windowed classes get image_age. Eight characters hold every
                    // category value, such as "30d" or "6mo".
                    if (fcName != Footprints24HourFc)
                        fieldDescriptions.Add(FieldDescription.CreateStringField(AgeCategoryField, 8));

                    var shapeDescription = new ShapeDescription(GeometryType.Polygon, spatialRef);

                    var featureClassDescription = new FeatureClassDescription(
                        fcName,
                        fieldDescriptions,
                        shapeDescription);

                    var schemaBuilder = new SchemaBuilder(gdb);
                    schemaBuilder.Create(featureClassDescription);
                    var buildSucceeded = schemaBuilder.Build();

                    if (!buildSucceeded)
                    {
                        var errors = schemaBuilder.ErrorMessages;
                        var message = "Unable to create Footprints FeatureClass " + fcName + Environment.NewLine +
                                      string.Join(Environment.NewLine, errors);
                        ShowError(message, "Footprints");
                    }

                    return buildSucceeded;
                }
            });
        }

        private static async Task PopulateFootprintsFeatureClass(string fcName, List<Feature> features, List<FootprintFieldInfo> fieldMap, FootprintSource source)
        {
            var projectGDBPath = Project.Current.DefaultGeodatabasePath;
            var dateKey = GetPrimaryDateKey(source);
            await QueuedTask.Run(() =>
            {
                using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(projectGDBPath))))
                using (var featureClass = gdb.OpenDataset<FeatureClass>(fcName))
                {
                    var definition = featureClass.GetDefinition();
                    var shapeField = definition.GetShapeField();
                    // All insertions are wrapped in one ApplyEdits call.
                    gdb.ApplyEdits(() =>
                    {
                    foreach (var feature in features)
                    {
                        try
                        {
                            var polygon = BuildPolygon(feature.Geometry);
                            // Features whose geometry BuildPolygon rejects get no row.
                            if (polygon == null)
                            {
                                continue;
                            }

                            using (var rowBuffer = featureClass.CreateRowBuffer())
                            {
                                foreach (var field in fieldMap)
                                {
                                    // A property missing on this feature is stored as null in its
                                    // column.
                                    object typedValue = null;
                                    if (feature.Properties != null
                                        && feature.Properties.TryGetValue(field.PropertyKey, out var rawValue))
                                    {
                                        // The "title" attribute becomes the "image_identifier".
                                        if (string.Equals(field.PropertyKey, "title", StringComparison.OrdinalIgnoreCase))
                                            typedValue = ExtractImageIdentifier(rawValue?.ToString());
                                        else if (field.FieldType == FieldType.Date)
                                            typedValue = ConvertToDate(rawValue);
                                        else if (field.FieldType == FieldType.Double)
                                            typedValue = ConvertToDouble(rawValue);
                                        else
                                            typedValue = ConvertValue(rawValue);
                                    }
                                    rowBuffer[field.FieldName] = typedValue;
                                }

                                // The 24-hour class has no image_age column, so the value must not
                                // be written there.
                                if (fcName != Footprints24HourFc)
                                    rowBuffer[AgeCategoryField] = ComputeAgeCategory(feature, fcName, dateKey);

                                rowBuffer[shapeField] = polygon;
                                // Creating the row returns the new Row, which holds an
                                // unmanaged reference that must be disposed.
                                featureClass.CreateRow(rowBuffer).Dispose();
                            }
                        }
                        catch (Exception exc)
                        {
                            // Isolate every row: skip any feature that fails rather than
                            // aborting the whole batch.
                            Debug.WriteLine("Skipped a footprint feature: " + exc.Message);
                        }
                    }
                    }); // end ApplyEdits
                } // dispose feature class and geodatabase
            });
        }

        // Takes the text after "Image " (if present), up to the first space; titles
        // without it are trimmed and cut at the first space as well.
        private static string ExtractImageIdentifier(string title)
        {
            // Null or whitespace-only titles are returned unchanged. Example: "X Image AB12 pan" →
            // "AB12"; "AB12 pan" → "AB12".
            if (string.IsNullOrWhiteSpace(title)) return title;

            int sectionStart = title.IndexOf("Image ", StringComparison.OrdinalIgnoreCase);
            var identifier = sectionStart >= 0
                ? title.Substring(sectionStart + "Image ".Length).Trim()
                : title.Trim();

            int cut = identifier.IndexOf(' ');
            if (cut >= 0) identifier = identifier.Substring(0, cut);
            return identifier;
        }

        /// <summary>
        /// This is both the length of the text fields and the cap in ConvertValue. The two must
        /// stay equal.
        /// </summary>
        private const int MaxFieldLength = 4000;

        // Only called for fields created as FieldType.String; every string value goes
        // through this method so the row values and the field definitions stay aligned.
        private static object ConvertValue(object raw)
        {
            if (raw == null) return null;

            string text;
            switch (raw)
            {
                case string s:
                    text = s;
                    break;
                case JToken token:
                    // An empty array or object is stored as null rather than "[]" or "{}".
                    if ((token.Type == JTokenType.Array || token.Type == JTokenType.Object) && !token.HasValues)
                        return null;
                    // Arrays and objects are stored as compact single-line JSON.
                    text = token.ToString(Formatting.None);
                    break;
                default:
                    // Primitives are formatted with the invariant culture, so 1.5 is stored as
                    // "1.5" on every locale.
                    text = raw is bool || raw is decimal || raw.GetType().IsPrimitive
                        ? Convert.ToString(raw, CultureInfo.InvariantCulture)
                        : JsonConvert.SerializeObject(raw);
                    break;
            }

            // Control characters are removed before the cap, so the 4000-character limit counts
            // only the cleaned text.
            text = RemoveControlCharacters(text);

            // Cap each value to the string field's maximum length.
            if (text.Length > MaxFieldLength)
                text = text.Substring(0, MaxFieldLength);

            // Text that is empty after cleaning is stored as null.
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static string RemoveControlCharacters(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var sb = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                // Strip \r \n \t and other control characters.
                if (!char.IsControl(ch))
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        // ISO dates (e.g. "2026-05-20T14:04:20Z") arrive as Newtonsoft JTokens.
        // Unwrap them first, then convert to UTC; unspecified times are taken as UTC.
        private static object ConvertToDate(object raw)
        {
            if (raw == null) return null;

            if (raw is JToken token && token.Type == JTokenType.Date)
                raw = token.Value<DateTime>();

            if (raw is DateTimeOffset offset)
                return offset.UtcDateTime;

            // A Local kind is converted. An Unspecified kind is relabelled as UTC without shifting
            // the time.
            if (raw is DateTime dt)
                return dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();

            var text = raw is JToken t ? t.ToString() : Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Text without an offset is read as UTC.
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed.UtcDateTime;

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var fallback))
                return fallback;

            // An unparsable date yields null. FilterByWindow then drops the feature, and
            // ComputeAgeCategory puts it in the outermost bucket.
            return null;
        }

        // Smallest (most recent) bucket first; each bucket's MaxHours is its upper bound
        // and the outermost bucket absorbs anything older than its window.
        private static IReadOnlyList<AgeCategoryInfo> GetAgeCategories(string fcName)
        {
            // Every color is created opaque. FilledPolygonSymbol reuses the RGB with a fill alpha
            // of 30 and keeps the full color for the outline.
            var red1 = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(139, 0, 0, 100);
            var red2 = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100);
            var orange = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(255, 165, 0, 100);
            var yellow = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(255, 255, 0, 100);
            var lightGreen = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(144, 238, 144, 100);
            var green = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(0, 128, 0, 100);
            var blue = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100);

            var allCategories = new[]
            {
                new AgeCategoryInfo("24", Footprints24HourName, 24, red1),
                new AgeCategoryInfo("48", "24 - 48 Hours", 48, red2),
                new AgeCategoryInfo("72", "48 - 72 Hours", 72, orange),
                new AgeCategoryInfo("7d", "72 Hours - 7 Days", 168, yellow),
                new AgeCategoryInfo("30d", "7 - 30 Days", 720, lightGreen),
                new AgeCategoryInfo("6mo", "30 Days - 6 Months", 4380, green),
                new AgeCategoryInfo("1yr", "6 Months - 1 Year", 8760, blue)
            };

            // The count covers the buckets up to the layer's own window. Example: footprints_7day
            // gets "24", "48", "72" and "7d". The 24-hour class gets none.
            var count = fcName switch
            {
                Footprints48HourFc => 2,
                Footprints72HourFc => 3,
                Footprints7DayFc => 4,
                Footprints30DayFc => 5,
                Footprints6MonthFc => 6,
                Footprints1YearFc => 7,
                _ => 0
            };
            return allCategories.Take(count).ToArray();
        }

        // Assigns the first bucket whose upper bound is at or above the image's age in
        // hours; the outermost bucket absorbs any older images, so every footprint on a
        // windowed layer gets a value.
        private static string ComputeAgeCategory(Feature feature, string fcName, string dateKey)
        {
            var categories = GetAgeCategories(fcName);
            if (categories.Count == 0) return string.Empty;

            // A missing or unparsable date gives the maximum age, which lands in the outermost
            // bucket.
            var hours = double.MaxValue;
            if (feature.Properties != null && feature.Properties.TryGetValue(dateKey, out var raw)
                && ConvertToDate(raw) is DateTime dateUtc)
            {
                hours = (DateTime.UtcNow - dateUtc).TotalHours;
            }

            foreach (var category in categories)
            {
                // Bounds are inclusive. Example on the 30-day layer: 100 hours is over 72 and at
                // most 168, so the value is "7d". Exactly 24 hours gives "24".
                if (hours <= category.MaxHours)
                    return category.Value;
            }

            // An image older than the window, for example 800 hours on the 30-day layer, gets
            // "30d".
            return categories[categories.Count - 1].Value;
        }

        private static object ConvertToDouble(object raw)
        {
            if (raw == null) return null;

            try
            {
                // Values that cannot be converted throw, and the catch turns that into null.
                if (raw is JToken token)
                    return token.ToObject<double>();

                return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        // Wraps a longitude into [-180, 180] to neutralise footprints published with
        // +360 longitude offsets.
        private static double NormalizeLongitude(double lon)
        {
            // C# % keeps the sign, for example 370 → 10, 190 → −170, −190 → 170. ±540 gives ±180,
            // which the range keeps as it is.
            lon %= 360;
            if (lon > 180) lon -= 360;
            else if (lon < -180) lon += 360;
            return lon;
        }

        private static Polygon BuildPolygon(IGeometryObject geometry)
        {
            var rings = ExtractRings(geometry);
            if (rings.Count == 0) return null;

            var builder = new PolygonBuilderEx(SpatialReferences.WGS84);
            var hasValidPart = false;
            var spansAntimeridian = false;

            // One GeoJSON ring == one polygon part (body or hole).
            foreach (var ring in rings)
            {
                var positions = new List<(double Lon, double Lat)>(ring.Count);
                foreach (var position in ring)
                    positions.Add((NormalizeLongitude(position.Longitude), position.Latitude));

                // Drop a duplicated closing vertex so it is not added twice.
                if (positions.Count > 1
                    && positions[0].Lon == positions[positions.Count - 1].Lon
                    && positions[0].Lat == positions[positions.Count - 1].Lat)
                {
                    // The ring is treated as open from here on, and the modulo indexing below
                    // wraps from the last vertex back to the first.
                    positions.RemoveAt(positions.Count - 1);
                }

                // A vertex that sits more than 5 deg from BOTH neighbours (a lone
                // spike/extra point) is dropped.
                var vertexCount = positions.Count;
                var cleanRing = new List<MapPoint>(vertexCount);
                double? lastKeptLon = null;
                for (var vi = 0; vi < vertexCount; vi++)
                {
                    var current = positions[vi];
                    // The spike test needs at least 3 vertices. Smaller rings keep all of them.
                    if (vertexCount >= 3)
                    {
                        var previous = positions[(vi - 1 + vertexCount) % vertexCount];
                        var next = positions[(vi + 1) % vertexCount];
                        // Example: longitudes 10, 10.5, 30, 11 — the 30 is more than 5° from both
                        // 10.5 and 11, so it is dropped. On each side, either axis exceeding 5°
                        // counts as a jump.
                        var jumpsToPrevious =
                            Math.Abs(current.Lon - previous.Lon) > MaxFootprintVertexStepDegrees
                            || Math.Abs(current.Lat - previous.Lat) > MaxFootprintVertexStepDegrees;
                        var jumpsToNext =
                            Math.Abs(current.Lon - next.Lon) > MaxFootprintVertexStepDegrees
                            || Math.Abs(current.Lat - next.Lat) > MaxFootprintVertexStepDegrees;

                        if (jumpsToPrevious && jumpsToNext)
                            continue; // lone spike/extra point, not part of the footprint edge
                    }

                    // A consecutive longitude jump of more than 180 degrees marks a ring
                    // that crosses the antimeridian; such footprints are rejected.
                    if (lastKeptLon.HasValue)
                    {
                        // Measured between kept vertices only. After normalisation, crossing from
                        // 179 to −179 gives a jump of 358.
                        var lonJump = Math.Abs(current.Lon - lastKeptLon.Value);
                        if (lonJump > MaxFootprintLonSpanDegrees)
                            spansAntimeridian = true;
                    }
                    lastKeptLon = current.Lon;
                    cleanRing.Add(MapPointBuilderEx.CreateMapPoint(current.Lon, current.Lat, SpatialReferences.WGS84));
                }

                // A ring that loses all its vertices adds no part.
                if (cleanRing.Count == 0) continue;

                builder.AddPart(cleanRing);
                hasValidPart = true;
            }

            if (!hasValidPart) return null;
            // One crossing ring rejects the whole footprint.
            if (spansAntimeridian) return null;

            // Reject anything still too wide or tall after removing lone spikes.
            var polygon = builder.ToGeometry();
            // Example: a footprint 6° wide is rejected even though no single vertex was flagged.
            if (polygon?.Extent != null && (polygon.Extent.Width > MaxFootprintExtentDegrees
                                            || polygon.Extent.Height > MaxFootprintExtentDegrees))
                return null;

            return polygon;
        }

        // Collects every ring (polygon body + each hole) as its own list so hole
        // vertices do not close against the outer boundary.
        private static List<IReadOnlyList<IPosition>> ExtractRings(IGeometryObject geometry)
        {
            var rings = new List<IReadOnlyList<IPosition>>();

            // Other geometry types yield no rings, so BuildPolygon returns null and the feature is
            // skipped.
            if (geometry is GeoJSON.Net.Geometry.Polygon polygon)
            {
                foreach (var ring in polygon.Coordinates)
                    rings.Add(ring.Coordinates);
            }
            else if (geometry is GeoJSON.Net.Geometry.MultiPolygon multiPolygon)
            {
                foreach (var poly in multiPolygon.Coordinates)
                    foreach (var ring in poly.Coordinates)
                        rings.Add(ring.Coordinates);
            }

            return rings;
        }

        private static async Task AddFootprintsLayerToMap(string fcName, string groupName)
        {
            await QueuedTask.Run(() =>
            {
                var projectGDBPath = Project.Current.DefaultGeodatabasePath;
                // The layer URI is the geodatabase path followed by the feature class name.
                var layerFilePath = Path.Combine(projectGDBPath, fcName);
                Uri featureLayerUri = new Uri(layerFilePath);

                var layerParams = new FeatureLayerCreationParams(featureLayerUri)
                {
                    Name = GetLayerDisplayName(fcName),
                    IsVisible = true
                };

                var activeMap = MapView.Active.Map;

                var footprintsGroup = activeMap.GetLayersAsFlattenedList()
                    .OfType<GroupLayer>()
                    .FirstOrDefault(g => g.Name == groupName);

                // An existing group with this name is reused. A new group goes to the top of the
                // map's layer list.
                footprintsGroup ??= LayerFactory.Instance.CreateGroupLayer(activeMap, 0, groupName);

                var layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(layerParams, footprintsGroup);
                layer.SetRenderer(BuildFootprintsRenderer(fcName));
                // Keep the group expanded in the Contents pane.
                footprintsGroup.SetExpanded(true);
            });
        }

        // Renderers per layer: the 24-hour layer stays a plain filled polygon, while
        // each windowed layer is styled by its image_age category.
        private static CIMRenderer BuildFootprintsRenderer(string fcName)
        {
            // The 24-hour class has no image_age column, so it gets a single symbol.
            if (fcName == Footprints24HourFc)
            {
                var red = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(139, 0, 0, 100);
                return new CIMSimpleRenderer { Symbol = FilledPolygonSymbol(red) };
            }

            var categories = GetAgeCategories(fcName);
            var classes = categories.Select(cat =>
            {
                return new CIMUniqueValueClass
                {
                    Label = cat.Label,
                    Editable = false,
                    Visible = true,
                    Values = new[] { new CIMUniqueValue { FieldValues = new[] { cat.Value } } },
                    Symbol = FilledPolygonSymbol(cat.Color)
                };
            }).ToArray();

            var group = new CIMUniqueValueGroup
            {
                Heading = string.Empty,
                Classes = classes
            };

            // With no default symbol, only features whose image_age matches a class are drawn.
            // ComputeAgeCategory only returns values from the same category list.
            return new CIMUniqueValueRenderer
            {
                Fields = new[] { AgeCategoryField },
                UseDefaultSymbol = false,
                Groups = new[] { group }
            };
        }

        private static CIMSymbolReference FilledPolygonSymbol(CIMColor color)
        {
            // The cast holds for colors made by CreateRGBColor, as in GetAgeCategories.
            var fill = ArcGIS.Desktop.Mapping.ColorFactory.Instance.CreateRGBColor(((CIMRGBColor)color).R, ((CIMRGBColor)color).G, ((CIMRGBColor)color).B, 30);
            var outline = SymbolFactory.Instance.ConstructStroke(color, 2, SimpleLineStyle.Solid);
            return SymbolFactory.Instance.ConstructPolygonSymbol(fill, SimpleFillStyle.Solid, outline).MakeSymbolReference();
        }

        private static async Task RemoveFootprintsLayer(string fcName)
        {
            await QueuedTask.Run(() =>
            {
                var activeMap = MapView.Active?.Map;
                if (activeMap == null) return;

                // Remove any layer instance of this footprints feature class,
                // matched by the fixed layer display name.
                var displayName = GetLayerDisplayName(fcName);
                // Matches feature layers with the display name in any group, so any other feature
                // layer with the same name is removed as well.
                var existingFootprintsLayers = activeMap.GetLayersAsFlattenedList()
                    .OfType<FeatureLayer>()
                    .Where(l => l.Name == displayName)
                    .ToList();
                if (existingFootprintsLayers.Any())
                    activeMap.RemoveLayers(existingFootprintsLayers);

                // If a footprints group is now empty, remove it too.
                foreach (var groupName in new[] { ArchiveFootprintsGroup, OnlineFootprintsGroup })
                {
                    var existingGroup = activeMap.GetLayersAsFlattenedList()
                        .OfType<GroupLayer>()
                        .FirstOrDefault(g => g.Name == groupName);
                    // Both source groups are checked, because the removed layer may have been in
                    // either one.
                    if (existingGroup != null && existingGroup.Layers.Count == 0)
                        activeMap.RemoveLayer(existingGroup);
                }
            });
        }

        private void ResetSelection()
        {
            // The backing field is set directly and _suppressReload is held around the
            // notification, so the reset to None never calls ApplyFootprintSelection.
            _currentFcName = null;
            _suppressReload = true;
            _selectedFootprint = NoneOption;
            NotifyPropertyChanged(nameof(SelectedFootprint));
            _suppressReload = false;
        }

        private static void ShowError(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // -------- ImageryTypeComboBox integration --------

        private static FootprintSource GetFootprintSource()
        {
            // An "Online Imagery" selection means the Online layer.
            return string.Equals(ImageryTypeComboBox.ImageryValue, "Online Imagery", StringComparison.OrdinalIgnoreCase)
                ? FootprintSource.Online
                : FootprintSource.Archive;
        }

        private static string GetFootprintsGroupName(FootprintSource source)
        {
            return source == FootprintSource.Online ? OnlineFootprintsGroup : ArchiveFootprintsGroup;
        }

        private static HashSet<string> GetDateProperties(FootprintSource source)
        {
            return source == FootprintSource.Online ? OnlineDateProperties : DateProperties;
        }

        // Key of the feature property holding each footprint's date (Online's WFS
        // attribute is "acquisitionDate"; archive has collect_time_start/_end).
        private static string GetPrimaryDateKey(FootprintSource source)
        {
            // This is the date that ComputeAgeCategory measures each image's age from.
            return source == FootprintSource.Online ? "acquisitionDate" : "collect_time_start";
        }

        // Key of the feature property the sensor filter matches against: archive
        // uses title, Online uses source.
        private static string GetSensorPropertyKey(FootprintSource source)
        {
            return source == FootprintSource.Online ? "source" : "title";
        }

        private static string GetSourceLabel(FootprintSource source)
        {
            return source == FootprintSource.Online ? "Online" : "Archive";
        }
    }
}
