/*
 * Converts between a list of list-text items and multi-line text for display and editing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.Windows
{
    public class ListTextValueConverter : IValueConverter
    {
        /// <summary>
        /// Maximum number of characters shown per item; longer texts are cut, not wrapped.
        /// </summary>
        private const int MaxLineLength = 20;

        /// <summary>
        /// Writes one line per item, each ending in a line break. A null value gives null, and any
        /// value that is not such a list gives an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = new StringBuilder();
            if (value == null)
                return null;

            var list = value as List<Cbx20AttributeListText>;
            if (list != null)
            {
                foreach (var item in list)
                {
                    // Only the displayed string is shortened; item.Text on the bound object
                    // keeps its full text.
                    if (item.Text.Length > MaxLineLength)
                        result.AppendLine(item.Text.Substring(0, MaxLineLength));
                    else
                        result.AppendLine(item.Text);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Builds new items from the text, one per CRLF-separated line. A shortened line from
        /// Convert comes back as shortened text. A non-string value gives an empty list.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = new List<Cbx20AttributeListText>();

            if (value == null)
                return null;

            var message = value as string;

            if (message != null)
            {
                const StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries;
                // RemoveEmptyEntries drops the empty piece after the final line break that Convert
                // writes, and also drops blank lines. For example "A\r\n\r\nB\r\n" yields two
                // items.
                foreach (var line in message.Split(new[] { "\r\n" }, options))
                {
                    result.Add(new Cbx20AttributeListText() { Text = line });
                }
            }

            return result;
        }
    }
}
