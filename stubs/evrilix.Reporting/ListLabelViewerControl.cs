// Stand-in for the WPF preview viewer control of the reporting library, which the converters in
// evrilix.Reporting.Wpf bind to. The reporting stand-in makes no preview, so the viewer holds no
// pages and has no thumbnails.
using System.Windows.Controls;
using System.Windows.Media;

namespace evrilix.Reporting.Wpf
{
    public class ListLabelViewerControl : Control
    {
        /// <summary>Thumbnail of the page at pageIndex; null, as there are no pages.</summary>
        public ImageSource GetThumbnail(int pageIndex)
        {
            return null;
        }
    }
}
