/*
 * Offers an imagery count of None, 5, 10, 25 or 50 and keeps the choice in the static
 * CurrentValue, where 0 means None. The constructor builds the list once, selects 5 and registers
 * the instance on Module1.Current. Picking None asks for confirmation: OK starts removing the
 * "Online Imagery" group layer, Cancel restores the earlier selection, and numeric picks call
 * ImageStream.InvokeUpdateLayers.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MelroNor
{
    internal class ImageryCountComboBox : ComboBox
    {
        private bool _isInitialized;
        public static int? CurrentValue { get; private set; }
        /// <summary>
        /// Order matters: SetDefaultValue takes the first entry that parses as an integer, so
        /// "None" is skipped and "5" becomes the default.
        /// </summary>
        private readonly List<string> items = new List<string> { noneValue, "5", "10", "25", "50" };
        private const string noneValue = "None";

        public ImageryCountComboBox()
        {
            UpdateCombo();
            Module1.Current.Image_ComboBox = this;
        }

        /// <summary>
        /// The first call adds the items and sets the flag; later calls only reselect the first
        /// item. Both paths end in SetDefaultValue, which moves the selection to the first numeric
        /// entry.
        /// </summary>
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
                _isInitialized = true;
            }

            Enabled = true;
            SetDefaultValue();
        }

        /// <summary>
        /// CheckIfSetToNone returns false only when the user cancels a None choice, which leaves
        /// CurrentValue unchanged. After a confirmed None, CurrentValue becomes 0 and no layer
        /// update is requested.
        /// </summary>
        protected override void OnSelectionChange(ComboBoxItem item)
        {
            if (CheckIfSetToNone(item))
            {
                if (item == null) return;
                if (string.IsNullOrEmpty(item.Text)) return;

                UpdateCurrentValue(item);
                if (item.Text != noneValue)
                {
                    ImageStream.InvokeUpdateLayers();
                }
            }
        }

        /// <summary>
        /// "None" gives 0, "25" gives 25, and any other text gives null.
        /// </summary>
        public static void UpdateCurrentValue(ComboBoxItem item)
        {
            if (item.Text == noneValue)
            {
                CurrentValue = 0;
                return;
            }

            if (int.TryParse(item.Text, out int value))
            {
                CurrentValue = value;
            }
            else
            {
                CurrentValue = null;
            }
        }

        public void SetDefaultValue()
        {
            foreach (object item in ItemCollection)
            {
                if (item is ComboBoxItem comboItem)
                {
                    if (int.TryParse(comboItem.Text, out int value))
                    {
                        SelectedItem = item;
                        CurrentValue = value;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Selects the item whose text equals CurrentValue as a string, so 10 selects "10". A null
        /// CurrentValue becomes an empty string and matches no item.
        /// </summary>
        public void ReSetValue()
        {
            foreach (object item in ItemCollection)
            {
                if (item is ComboBoxItem comboItem)
                {
                    if (comboItem.Text == CurrentValue.ToString())
                    {
                        SelectedItem = item;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Items other than None return true without a prompt. For None, Cancel reselects the
        /// stored value and returns false, and OK starts RemoveImages and returns true.
        /// </summary>
        public bool CheckIfSetToNone(ComboBoxItem item)
        {
            if (item.Text == noneValue)
            {
                string text =
                           "This will stop imagery from being added to the map and " +
                           "will remove images currently in Online Imagery group layer.";
                string caption = $"Set to None?";
                MessageBoxButton button = MessageBoxButton.OKCancel;
                MessageBoxImage icon = MessageBoxImage.Warning;
                MessageBoxResult result = ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(text, caption, button, icon);

                if (result == MessageBoxResult.Cancel)
                {
                    ReSetValue();
                    return false;
                }
                else if (result == MessageBoxResult.OK)
                {
                    RemoveImages();
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Searches all layers of the active map, nested ones included. If several group layers are
        /// named "Online Imagery", the last one found is removed, and if none is found nothing
        /// happens. The removal goes through QueuedTask.Run because ArcGIS Pro map edits run on its
        /// worker thread.
        /// </summary>
        public async Task RemoveImages()
        {
            GroupLayer groupLayer = null;

            foreach (GroupLayer gLayer in MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList())
            {
                if (gLayer.Name == "Online Imagery")
                    groupLayer = gLayer;
            }
            if (groupLayer == null) return;

            await QueuedTask.Run(() => MapView.Active.Map.RemoveLayer(groupLayer));
        }

        /// <summary>
        /// This stores null, whereas a confirmed None choice through UpdateCurrentValue stores 0.
        /// </summary>
        public void SetNoneValue()
        {
            foreach (object item in ItemCollection)
            {
                if (item is ComboBoxItem comboItem)
                {
                    if (comboItem.Text == noneValue)
                    {
                        SelectedItem = item;
                        CurrentValue = null;
                        break;
                    }
                }
            }
        }
    }
}
