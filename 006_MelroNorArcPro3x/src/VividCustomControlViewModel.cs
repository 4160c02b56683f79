/*
 * View model for two Vivid base-map check boxes. Setting either property adds or removes a group
 * layer that holds a WMS layer of that Vivid product. The constructor stores the instance in
 * Module1.Current.Vivid_cc_vm. Refresh unchecks both boxes without changing the map.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Collections.Generic;

namespace MelroNor
{
    internal class VividCustomControlViewModel : CustomControl
    {
        private bool _isSelectedVividStandard;
        private bool _isSelectedVividAdvanced;

        public VividCustomControlViewModel()
        {
            Module1.Current.Vivid_cc_vm = this;
        }

        public bool IsSelectedVividStandard
        {
            get { return _isSelectedVividStandard; }
            set
            {
                _isSelectedVividStandard = value;
                NotifyPropertyChanged("IsSelectedVividStandard");
                // The layer toggle runs on every set, even when the value is unchanged. The toggle
                // itself skips the add or remove when the map already matches.
                VividBaseLayer(IsSelectedVividStandard, "Vivid Standard", "VIVID_STANDARD_30");
            }
        }

        public bool IsSelectedVividAdvanced
        {
            get { return _isSelectedVividAdvanced; }
            set
            {
                _isSelectedVividAdvanced = value;
                NotifyPropertyChanged("IsSelectedVividAdvanced");
                VividBaseLayer(IsSelectedVividAdvanced, "Vivid Advanced (15 cm HD)", "VIVID_ADVANCED_15");
            }
        }

        /// <summary>
        /// The group layer is looked up by name first. Checking adds only when no such layer
        /// exists, and unchecking removes only when one does, so repeated sets don't duplicate
        /// layers. Because the method is async void, callers don't wait for the map change.
        /// </summary>
        public async void VividBaseLayer(bool isChecked, string groupLayerName, string productName)
        {
            GroupLayer groupLayer = PCMCustomControlViewModel.GetPCMGroupLayer(groupLayerName);

            if (isChecked)
            {
                if (groupLayer == null)
                {
                    // Creating the group layer and the WMS layer both run inside one QueuedTask,
                    // on the Pro worker thread.
                    await QueuedTask.Run(() => AddVividLayer(Module1.CreateGroupLayer(groupLayerName), groupLayerName, productName));
                }
            }
            else
            {
                if (groupLayer != null)
                {
                    await QueuedTask.Run(() => MapView.Active.Map.RemoveLayer(groupLayer));
                }
            }
        }

        // Adds the Vivid mosaic of the given product from the streaming WMS to its group layer.
        private static void AddVividLayer(GroupLayer groupLayer, string layerName, string productName)
        {
            CIMInternetServerConnection serverConnection = Module1.CreateMGPWmtsServerConnection(string.Format("{0}/streaming/v1/ogc/ows?request=getcapabilities", LogInWindowViewModel.BaseURL));
            var wmsConnection = new CIMWMSServiceConnection
            {
                LayerName = "Dorlavan:Imagery",
                ServerConnection = serverConnection,
                Version = "1.3.0"
            };
            // The product name goes into a CQL filter, for example
            // productName='VIVID_STANDARD_30'. The stream token is sent as a custom request
            // parameter.
            var wmsParams = new LayerCreationParams(wmsConnection)
            {
                Name = layerName,
                ServiceCustomParameters = new Dictionary<string, string>
                {
                    { "cql_filter", string.Format("productName='{0}'", productName) },
                    { "dorlavan_api_key", LogInWindowViewModel.ApiStreamToken },
                    { "origin", "ArcPro" }
                },
                IsVisible = true
            };
            var wmsLayer = LayerFactory.Instance.CreateLayer<WMSLayer>(wmsParams, groupLayer);
            // With no local tile cache, each draw requests the service again.
            wmsLayer.SetCacheOptions(LayerCacheType.None);
        }

        /// <summary>
        /// Both flags are cleared through the fields rather than the properties, so the UI unchecks
        /// without adding or removing any layer.
        /// </summary>
        public void Refresh()
        {
            _isSelectedVividStandard = false;
            NotifyPropertyChanged("IsSelectedVividStandard");
            _isSelectedVividAdvanced = false;
            NotifyPropertyChanged("IsSelectedVividAdvanced");
        }
    }
}
