// Stand-in for the WPF preview viewer control of the reporting library, which the converters in
// 007_evrilixReportingWpf bind to. It shows the pages of a preview that were exported as images
// (one image file per page); it does not read the library's own preview format.
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace evrilix.Reporting.Wpf
{
    public class ListLabelViewerControl : Control
    {
        public List<string> PageImageFiles { get; } = new List<string>();

        /// <summary>Thumbnail of the page at pageIndex, or null when there is none.</summary>
        public ImageSource GetThumbnail(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= PageImageFiles.Count)
                return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new System.Uri(PageImageFiles[pageIndex]);
            image.DecodePixelWidth = 120;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }
    }
}
