using System;
using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// View of the Footprints custom control (FootprintsCustomControlViewModel).
    /// </summary>
    public partial class FootprintsCustomControlView : UserControl
    {
        // A pick of a new footprint window applies through SelectedFootprint; only a pick
        // that left the selection unchanged is handed to OnFootprintReselected.
        private bool _footprintChanged;

        public FootprintsCustomControlView()
        {
            InitializeComponent();
        }

        private void OnFootprintDropDownOpened(object sender, EventArgs e)
        {
            // Opening the list clears the flag, so only a selection change made during this open
            // counts.
            _footprintChanged = false;
        }

        private void OnFootprintSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _footprintChanged = true;
        }

        private void OnFootprintDropDownClosed(object sender, EventArgs e)
        {
            // If nothing changed while the list was open, the view model may still reapply the
            // current pick, for example after a sensor change.
            if (!_footprintChanged)
                (DataContext as FootprintsCustomControlViewModel)?.OnFootprintReselected();
        }

        /// <summary>
        /// The view model itself skips the reload when the sensor set matches the one already
        /// applied.
        /// </summary>
        private void OnSensorDropDownClosed(object sender, EventArgs e)
        {
            (DataContext as FootprintsCustomControlViewModel)?.OnSensorSelectionCommitted();
        }
    }
}
