/*
 * Lists the imagery sources and keeps the choice in the static ImageryValue. The two Enhanced
 * entries appear only for enhanced logins. Each selection runs the same sequence: the footprints
 * framework state is set, the footprints view model is notified for the two plan sources, the two
 * checkboxes on Module1 are synced, and the layers are updated last. The constructor selects the
 * first source and registers the instance on Module1.Current.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using System.Collections.Generic;
using System.Linq;


namespace MelroNor
{
    internal class ImageryTypeComboBox : ComboBox
    {
        public static string ImageryValue { get; private set; }
        private bool _isInitialized;
        private readonly List<string> items = new List<string> { "Online Imagery", "Archive Imagery" };


        public ImageryTypeComboBox()
        {
            UpdateCombo();
            Module1.Current.Image_Type_ComboBox = this;
        }

        private void UpdateCombo()
        {
            if (_isInitialized)
                SelectedItem = ItemCollection.FirstOrDefault();

            if (!_isInitialized)
            {
                Clear();
                foreach (string item in items)
                {
                    Add(new ComboBoxItem(item));
                }
                // The flag is read only while the list is first built, so a later change to
                // LogInWindowViewModel.Enhanced does not change the entries.
                if (LogInWindowViewModel.Enhanced)
                {
                    Add(new ComboBoxItem("Enhanced HD"));
                    Add(new ComboBoxItem("Enhanced Accuracy"));
                }
                _isInitialized = true;
            }

            Enabled = true;
            SelectedItem = ItemCollection.FirstOrDefault();

            // ImageryValue holds the item's string form. The comparisons below match it against
            // the item texts.
            ImageryValue = SelectedItem.ToString();
            UpdateFootprintsEnabledState(ImageryValue);
        }

        /// <summary>
        /// The ordering means that, by the time InvokeUpdateLayers runs, the static value, the
        /// framework state and the checkbox states already reflect the new choice.
        /// </summary>
        protected override void OnSelectionChange(ComboBoxItem item)
        {
            if (item == null) return;
            if (string.IsNullOrEmpty(item.Text)) return;

            ImageryValue = item.ToString();
            UpdateFootprintsEnabledState(ImageryValue);

            if (ImageryValue == "Online Imagery" || ImageryValue == "Archive Imagery")
                Module1.Current.Footprints_cc_vm?.OnImagerySourceChanged();

            SetCheckBoxes(item);
            ImageStream.InvokeUpdateLayers();
        }

        public void SetDefaultValue()
        {
            foreach (object item in ItemCollection)
            {
                if (item is ComboBoxItem comboItem)
                {
                    if (comboItem.Text == "Online Imagery")
                    {
                        SelectedItem = item;
                        ImageryValue = SelectedItem.ToString();
                        UpdateFootprintsEnabledState(ImageryValue);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only "Online Imagery" and "Archive Imagery" activate the state. The Enhanced entries and
        /// any other text deactivate it. FrameworkApplication.State holds named states that add-in
        /// conditions can test.
        /// </summary>
        public static void UpdateFootprintsEnabledState(string imageryValue)
        {
            var isImageryPlan = (imageryValue == "Online Imagery" || imageryValue == "Archive Imagery");
            
            if (isImageryPlan)
                FrameworkApplication.State.Activate("footprints_enabled_state");
            else
                FrameworkApplication.State.Deactivate("footprints_enabled_state");
        }

        /// <summary>
        /// Does nothing until both checkboxes are registered on Module1. Plan sources disable and
        /// clear both boxes. "Enhanced HD" enables and checks Acomp and checks Hd while keeping it
        /// disabled. "Enhanced Accuracy" enables both, checking Acomp and clearing Hd. Any other
        /// text leaves both boxes as they are.
        /// </summary>
        public void SetCheckBoxes(ComboBoxItem selected_item)
        {
            if (Module1.Current.Check_Box_Acomp != null & Module1.Current.Check_Box_Hd != null)
            {
                if (selected_item.Text == "Online Imagery" | selected_item.Text == "Archive Imagery")
                {
                    Module1.Current.Check_Box_Acomp.Enabled = false;
                    Module1.Current.Check_Box_Acomp.IsChecked = false;
                    Module1.Current.Check_Box_Hd.Enabled = false;
                    Module1.Current.Check_Box_Hd.IsChecked = false;
                }
                if (selected_item.Text == "Enhanced HD")
                {
                    Module1.Current.Check_Box_Acomp.Enabled = true;
                    Module1.Current.Check_Box_Acomp.IsChecked = true;
                    Module1.Current.Check_Box_Hd.Enabled = false;
                    Module1.Current.Check_Box_Hd.IsChecked = true;
                }
                if (selected_item.Text == "Enhanced Accuracy")
                {
                    Module1.Current.Check_Box_Acomp.Enabled = true;
                    Module1.Current.Check_Box_Acomp.IsChecked = true;
                    Module1.Current.Check_Box_Hd.Enabled = true;
                    Module1.Current.Check_Box_Hd.IsChecked = false;
                }
            }
        }
    }
}
