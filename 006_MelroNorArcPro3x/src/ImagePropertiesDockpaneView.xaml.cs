using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// View of the MelroNor_ImagePropertiesDockpane dock pane (ImagePropertiesDockpaneViewModel).
    /// </summary>
    public partial class ImagePropertiesDockpaneView : UserControl
    {
        public ImagePropertiesDockpaneView()
        {
            // Only loads the XAML. Nothing here sets the DataContext.
            InitializeComponent();
        }
    }
}
