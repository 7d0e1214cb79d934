/*
 * Multi-binding converter that asks the ListLabelViewerControl in the first bound value for the
 * thumbnail of the page whose index is the second bound value. It returns null when the first
 * value is not such a control.
 */
using System;
using System.Windows.Data;
using System.Drawing.Imaging;

namespace evrilix.Reporting.Wpf
{
    internal class IntToThumbnailConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var ctrl = value[0] as ListLabelViewerControl;
            if (ctrl == null)
                return null;
            // The second value must be a boxed int, or the cast throws.
            var pageIndex = (int)(value[1]);
            return ctrl.GetThumbnail(pageIndex);
        }
        public object[] ConvertBack(object value, Type[] targetType, object parameter,System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
