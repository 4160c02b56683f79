using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// View of the Vivid custom control (VividCustomControlViewModel).
    /// </summary>
    public partial class VividCustomControlView : UserControl
    {
        /// <summary>
        /// Only loads the XAML markup.
        /// </summary>
        public VividCustomControlView()
        {
            InitializeComponent();
        }
    }
}
