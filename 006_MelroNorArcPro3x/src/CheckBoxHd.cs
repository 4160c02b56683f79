/*
 * Twin of the acomp check box: it registers on the module, starts disabled, and a click removes
 * the enhanced group layer before refreshing the imagery layers.
 */
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    internal class CheckBoxHd : CheckBox
    {
        public CheckBoxHd()
        {
            Module1.Current.Check_Box_Hd = this;
            IsChecked = false;
            Enabled = false;
        }

        protected override void OnClick()
        {
            CheckBoxAcomp.DeleteGroupLayer();
            ImageStream.InvokeUpdateLayers();
        }
    }
}
