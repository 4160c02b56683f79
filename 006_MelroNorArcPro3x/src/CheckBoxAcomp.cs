/*
 * A ribbon check box that starts unchecked and disabled and registers itself on the module
 * singleton so other code can enable or read it. A click removes the group layer for the selected
 * imagery type and then asks ImageStream to rebuild the imagery layers.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Linq;

namespace MelroNor
{
    internal class CheckBoxAcomp : CheckBox
    {
        public CheckBoxAcomp()
        {
            Module1.Current.Check_Box_Acomp = this;
            IsChecked = false;
            Enabled = false;
        }

        protected override void OnClick()
        {
            CheckBoxAcomp.DeleteGroupLayer();
            ImageStream.InvokeUpdateLayers();
        }

        /// <summary>
        /// Only the two enhanced imagery values map to a group name; any other selection leaves the
        /// name null and nothing is removed. The lookup runs on QueuedTask and takes the first
        /// group layer with that name anywhere in the flattened list, nested or not. Being async
        /// void, it cannot be awaited, so callers carry on while the removal is still queued.
        /// </summary>
        public static async void DeleteGroupLayer()
        {
            string groupLayerName = null;
            if (ImageryTypeComboBox.ImageryValue == "Enhanced HD")
            {
                groupLayerName = "Enhanced HD";

            }
            if (ImageryTypeComboBox.ImageryValue == "Enhanced Accuracy")
            {
                groupLayerName = "Enhanced Accuracy";
            }
            if (groupLayerName != null)
            {
                await QueuedTask.Run(() =>
                {
                    var groupLayer = MapView.Active.Map
                        .GetLayersAsFlattenedList()
                        .OfType<GroupLayer>()
                        .FirstOrDefault(lyr => lyr.Name == groupLayerName);

                    if (groupLayer != null)
                    {
                        MapView.Active.Map.RemoveLayer(groupLayer);
                    }
                });
            }
        }
    }
}
