using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// View of the FirstLook custom control (PCMCustomControlViewModel).
    /// </summary>
    public partial class PCMCustomControlView : UserControl
    {
        /// <summary>
        /// Only loads the XAML. The toggle state and layer handling live in
        /// PCMCustomControlViewModel.
        /// </summary>
        public PCMCustomControlView()
        {
            InitializeComponent();
        }
    }
}
