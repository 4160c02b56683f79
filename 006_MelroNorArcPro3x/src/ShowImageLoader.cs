using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    /// <summary>
    /// Opens the image filter window (ImageLoaderViewModel). The window hides when closed,
    /// keeping its filters, so a later click shows it again; logout closes it.
    /// </summary>
    internal class ShowImageLoader : Button
    {
        /// <summary>
        /// One instance is kept per button. It is null until the first click and again after the
        /// window's Closed event.
        /// </summary>
        private ImageLoader _imageloader = null;

        protected override void OnClick()
        {
            //already open (or hidden)?
            if (_imageloader != null)
            {
                // An existing instance is shown again instead of creating a second one.
                _imageloader.Show();
                return;
            }
            _imageloader = new ImageLoader();
            _imageloader.Owner = FrameworkApplication.Current.MainWindow;
            // Clearing the field on close lets the next click create a new window.
            _imageloader.Closed += (o, e) => { _imageloader = null; };
            _imageloader.Show();
        }
    }
}
