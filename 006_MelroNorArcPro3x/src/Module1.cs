using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.Events;

using BitMiracle.LibTiff.Classic;
using System.Windows;

namespace MelroNor;

/// <summary>
/// Represents the main module class for the MelroNor project.
/// </summary>
internal partial class Module1 : Module
{
    /// <summary>
    /// Filled on the first read of Current. Later reads reuse it without looking the module up
    /// again.
    /// </summary>
    private static Module1 _this;

    /// <summary>
    /// Retrieve the singleton instance to this module here
    /// </summary>
    public static Module1 Current => _this ??= (Module1)FrameworkApplication.FindModule("MelroNor_Module");

    /// <summary>
    /// These references are set by the controls themselves when they are constructed.
    /// PCMCustomControlViewModel, for example, sets PCM_cc_vm. Until a control has been created,
    /// its property is null, which is why callers use ?. on them.
    /// </summary>
    public ImageryCountComboBox Image_ComboBox { get; set; }
    public ImageryTypeComboBox Image_Type_ComboBox { get; set; }
    public VividCustomControlViewModel Vivid_cc_vm { get; set; }
    public CheckBoxAcomp Check_Box_Acomp { get; set; }
    public CheckBoxHd Check_Box_Hd { get; set; }
    public PCMCustomControlViewModel PCM_cc_vm { get; set; }
    public FootprintsCustomControlViewModel Footprints_cc_vm { get; set; }

    /// <summary>
    /// Static, so the login state is shared across the whole add-in and not tied to a module
    /// instance.
    /// </summary>
    public static bool LoggedIn
    {
        get
        {
            return _loggedIn;
        }
        set
        {
            _loggedIn = value;
        }
    }

    public static SubscriptionToken mapViewCameraChangedToken;
    public static SubscriptionToken mapDrawCompleteToken;
    public static SubscriptionToken TOCSelectionChangedToken;
    private QuanetiaCommandFilter _commandFilter = null;
    private static bool _loggedIn = false;
    #region Overrides

    /// <summary>
    /// Called by the framework when the module is loaded.
    /// </summary>
    /// <remarks>
    /// The initialize method is the first method called when the module loads. 
    /// Its the place to handle any tasks that must happen before the rest of the 
    /// module or framework is running, like loading saved settings for the module.
    /// The Initialize method runs synchronously and blocks module loading until the method 
    /// returns or the IModuleCancellable cancel token is canceled 
    /// </remarks>
    protected override bool Initialize()
    {
        // Registered when the module loads and unregistered in Uninitialize. The filter lives
        // exactly as long as the module.
        _commandFilter = new QuanetiaCommandFilter();
        _commandFilter.Register();

        return base.Initialize();
    }

    /// <summary>
    /// Called by the framework when the module is unloaded.
    /// </summary>
    protected override void Uninitialize()
    {
        // The field is cleared after unregistering, so a second Uninitialize call does nothing.
        if (_commandFilter != null)
        {
            _commandFilter.UnRegister();
            _commandFilter = null;
        }

        base.Uninitialize();
    }

    #endregion Overrides

    #region Methods
    /// <summary>
    /// Builds only the server connection. Callers wrap it in a CIMWMSServiceConnection that carries
    /// the layer name and the WMS version.
    /// </summary>
    public static CIMInternetServerConnection CreateMGPWmtsServerConnection(string url)
    {
        var cimInternetServerConnection = new CIMInternetServerConnection();
        cimInternetServerConnection.URL = url;
        cimInternetServerConnection.HideUserProperty = false;
        return cimInternetServerConnection;
    }

    /// <summary>
    /// Uses LayerFactory, so it has to run on the QueuedTask thread. The group goes in at index 0,
    /// the top of the active map. A null name creates nothing and returns null.
    /// </summary>
    public static GroupLayer CreateGroupLayer(string grpLayerName)
    {
        if (grpLayerName != null)
        {
            var mapView = MapView.Active;
            var grpLayer = LayerFactory.Instance.CreateGroupLayer(mapView.Map, 0, grpLayerName);

            grpLayer.SetVisibility(true);
            grpLayer.SetExpanded(true);

            return grpLayer;
        }
        return null;
    }

    /// <summary>
    /// Inserts the new group at index 0 inside the given group, above that group's existing
    /// children.
    /// </summary>
    public static GroupLayer CreateInnerGroupLayer(GroupLayer layer, string name)
    {
        var grpLayer = LayerFactory.Instance.CreateGroupLayer(layer, 0, name);

        grpLayer.SetVisibility(true);
        grpLayer.SetExpanded(true);

        return grpLayer;
    }
    #endregion
}
