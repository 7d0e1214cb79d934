using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;

namespace CheckBox.Classes
{
    /// <summary>
    /// Attached property that gives an element its text from the language file, e.g.
    /// CbLibrary:WpfLanguageKey.Language="CbWindows:EditProtocolWindow:okButton".
    /// The key's parts are nested elements of the language file and the text is their Header
    /// attribute (/*/CbWindows/EditProtocolWindow/okButton/@Header); the file is the one the
    /// application resource "Lang" (an XmlDataProvider) points at. A missing entry shows
    /// "## key ##". The text goes to Window.Title, HeaderedContentControl.Header (tab, expander),
    /// HeaderedItemsControl.Header (menu item), ContentControl.Content (button, label) or
    /// TextBlock.Text; a value set later in the XAML, such as a button's own content, replaces it.
    /// </summary>
    public static class WpfLanguageKey
    {
        private const string LanguageProviderKey = "Lang";

        public static readonly DependencyProperty LanguageProperty = DependencyProperty.RegisterAttached(
            "Language", typeof(string), typeof(WpfLanguageKey), new PropertyMetadata(null, OnLanguageChanged));

        public static string GetLanguage(DependencyObject element)
        {
            return (string)element.GetValue(LanguageProperty);
        }

        public static void SetLanguage(DependencyObject element, string value)
        {
            element.SetValue(LanguageProperty, value);
        }

        /// <summary>
        /// XPath of the key's text below the language file's root element.
        /// </summary>
        private static string GetXPath(string key)
        {
            return "/*/" + key.Replace(':', '/') + "/@Header";
        }

        private static void OnLanguageChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            string key = e.NewValue as string;
            DependencyProperty target = GetTargetProperty(element);
            if (target == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(key))
            {
                BindingOperations.ClearBinding(element, target);
                return;
            }

            string marker = string.Format("## {0} ##", key);
            object provider = Application.Current == null ? null : Application.Current.TryFindResource(LanguageProviderKey);
            if (provider == null)
            {
                element.SetValue(target, marker);
                return;
            }

            Binding binding = new Binding();
            binding.Source = provider;
            binding.XPath = GetXPath(key);
            binding.Converter = HeaderTextConverter.Default;
            binding.ConverterParameter = marker;
            binding.FallbackValue = marker;
            binding.TargetNullValue = marker;
            binding.Mode = BindingMode.OneWay;
            BindingOperations.SetBinding(element, target, binding);
        }

        /// <summary>
        /// The Header attribute's text with \r and \n expanded, as CbLanguage.GetText gives it.
        /// </summary>
        private class HeaderTextConverter : IValueConverter
        {
            public static readonly HeaderTextConverter Default = new HeaderTextConverter();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                XmlNode node = value as XmlNode;
                if (node == null && value is IEnumerable && !(value is string))
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        node = item as XmlNode;
                        break;
                    }
                }
                if (node == null)
                {
                    return value is string ? value : parameter;
                }
                return (node.Value ?? node.InnerText).Replace("\\r", "\r").Replace("\\n", "\n");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }

        private static DependencyProperty GetTargetProperty(DependencyObject element)
        {
            if (element is Window)
            {
                return Window.TitleProperty;
            }
            if (element is HeaderedContentControl)
            {
                return HeaderedContentControl.HeaderProperty;
            }
            if (element is HeaderedItemsControl)
            {
                return HeaderedItemsControl.HeaderProperty;
            }
            if (element is ContentControl)
            {
                return ContentControl.ContentProperty;
            }
            if (element is TextBlock)
            {
                return TextBlock.TextProperty;
            }
            return null;
        }
    }
}
