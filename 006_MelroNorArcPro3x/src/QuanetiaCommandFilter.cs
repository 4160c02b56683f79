/*
 * A customization filter that the framework consults before commands run, once Register has been
 * called from the module's Initialize. It disables Zoom To Selected Layers when the single
 * selected layer is one ImageStream flags as a tool WMS layer, and allows every other command.
 */
using ArcGIS.Desktop.Framework.Contracts;


namespace MelroNor
{
    internal class QuanetiaCommandFilter : CustomizationFilter
    {
        public void Register()
        {
            ArcGIS.Desktop.Framework.FrameworkApplication.RegisterCustomizationFilter(this);
        }

        public void UnRegister()
        {
            ArcGIS.Desktop.Framework.FrameworkApplication.UnregisterCustomizationFilter(this);
        }

        /// <summary>
        /// Called by the framework when it wants to check whether a particular command can be executed.
        /// </summary>
        protected override bool OnCanExecuteCommand(string cmdID, string moduleID)
        {
            // With no active map view the null-conditional yields null and the command stays
            // enabled; two or more selected layers also pass, even if one is a tool layer.
            if (cmdID == "esri_mapping_zoomToSelectedLayersButton")
            {
                var selectedLayers = ArcGIS.Desktop.Mapping.MapView.Active?.GetSelectedLayers();
                if (selectedLayers != null && selectedLayers.Count == 1)
                {
                    if (ImageStream.IsToolWmsLayer(selectedLayers[0]))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returning true lets commands proceed; blocking happens only through OnCanExecuteCommand.
        /// </summary>
        protected override bool OnExecuteCommand(string ID)
        {
            return true;
        }


    }
}
