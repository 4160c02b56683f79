using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace MelroNor;

/// <summary>
/// Image filter window (ImageLoaderViewModel). Closing it only hides it, so its filters stay
/// as set; logout closes it for good.
/// </summary>
public partial class ImageLoader : ArcGIS.Desktop.Framework.Controls.ProWindow
{
    /// <summary>
    /// Set before closing the window at logout. OnClosing clears it again, so only the next close
    /// really closes.
    /// </summary>
    public static bool LoggingOut = false;

    // Sensors picked in the list; used while the sensor filter is checked.
    public static List<string> SateliteSensors = new List<string>();

    public ImageLoader()
    {
        InitializeComponent();
        DataContext = new ImageLoaderViewModel();
    }

    private void SensorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Replaces the static list with a fresh copy of the current selection each time. An empty
        // selection gives an empty list.
        SateliteSensors = SensorList.SelectedItems.Cast<string>().ToList();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!LoggingOut)
        {
            // Cancelling and hiding keeps this window and its view model, so the filter settings
            // survive until logout.
            e.Cancel = true;
            Hide();
        }
        // Cleared on every close so that later closes hide again.
        LoggingOut = false;
        base.OnClosing(e);
    }
}
