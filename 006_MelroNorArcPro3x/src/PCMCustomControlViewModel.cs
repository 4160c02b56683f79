/*
 * Backs a custom control with two on/off flags, each tied to a feature service layer in the active
 * map. Setting a flag raises change notification, then creates or removes a group layer with the
 * matching name. When the flag turns on, the setter also adds the service layer. The constructor
 * stores the instance on Module1.Current so other code can reach it.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Threading.Tasks;
using System.Linq;

namespace MelroNor
{
    internal class PCMCustomControlViewModel : CustomControl
    {
        private bool _isSelectedFirstLook;
        private bool _isSelectedFirstLookAOI;

        public PCMCustomControlViewModel()
        {
            Module1.Current.PCM_cc_vm = this;
        }

        public bool IsSelectedFirstLook
        {
            get { return _isSelectedFirstLook; }
            set
            {
                _isSelectedFirstLook = value;
                NotifyPropertyChanged("IsSelectedFirstLook");
                // PCMBaseLayer is async void, so the setter does not wait for the group layer to
                // be created before starting the service add below.
                PCMBaseLayer(IsSelectedFirstLook, "FirstLook Events");

                if (_isSelectedFirstLook)
                {
                    // The returned task is not awaited, so the setter returns before the layer is
                    // added.
                    addFirstLookFeatureService("FirstLook Events", "https://partner.egis.example/server/rest/services/FirstLook/FirstLook_Event_Types/FeatureServer/0");
                }
            }
        }
        public bool IsSelectedFirstLookAOI
        {
            get { return _isSelectedFirstLookAOI; }
            set
            {
                _isSelectedFirstLookAOI = value;
                NotifyPropertyChanged("IsSelectedFirstLookAOI");
                PCMBaseLayer(IsSelectedFirstLookAOI, "FirstLook AOIs");

                if (_isSelectedFirstLookAOI)
                {
                    addFirstLookFeatureService("FirstLook AOIs", "https://partner.egis.example/server/rest/services/FirstLook/FirstLook_Event_AOIs/FeatureServer/0");
                }
            }
        }

        public async void PCMBaseLayer(bool isChecked, string layerName)
        {
            // The trimmed name is used for both lookup and creation, so the two always match.
            string groupLayerName = layerName.Trim();
            GroupLayer groupLayer = GetPCMGroupLayer(groupLayerName);

            if (isChecked)
            {
                if (groupLayer == null)
                {
                    await QueuedTask.Run(() => Module1.CreateGroupLayer(groupLayerName));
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

        public static GroupLayer GetPCMGroupLayer(string groupLayerName)
        {
            GroupLayer found = null;

            // The list is flattened, so nested group layers are found too; when several share the
            // name the last one wins, and null means none.
            foreach (GroupLayer groupLayer in MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList())
            {
                if (groupLayer.Name == groupLayerName)
                    found = groupLayer;
            }

            return found;
        }

        /// <summary>
        /// Writes the fields directly, bypassing the setters, so the flags clear without removing
        /// any layers.
        /// </summary>
        public void Refresh()
        {
            _isSelectedFirstLook = false;
            NotifyPropertyChanged("IsSelectedFirstLook");
            _isSelectedFirstLookAOI = false;
            NotifyPropertyChanged("IsSelectedFirstLookAOI");
        }

        public async Task addFirstLookFeatureService(string groupLayerName, string serviceURL)
        {
            await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() =>
            {
                // Takes the first top-level group layer of any name, not the one named by
                // groupLayerName, which this method never uses; a new "FirstLook" group at index 0
                // is made only when none exists.
                GroupLayer group_layer = MapView.Active.Map.Layers.OfType<GroupLayer>().FirstOrDefault();
                if (group_layer == null)
                {
                    group_layer = LayerFactory.Instance.CreateGroupLayer(MapView.Active.Map, 0, "FirstLook");
                }

                // Inserts the service layer at the top of that group, with an empty name argument.
                LayerFactory.Instance.CreateLayer(
                new System.Uri(serviceURL), group_layer, 0, ""); // Layer Name
            }
           );
        }
    }
}
