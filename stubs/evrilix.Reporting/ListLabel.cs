// Stand-in for the evrilix.Reporting reporting library (ListLabel). Not the real report engine:
// it has no report designer and reads no .lst layout. Design shows the variables and data fields a
// layout can use; Print in LlPrintMode.Export shows a plain text preview of the variables and data;
// LlPrintMode.Normal sends that text to the printer. Like the library, it needs LicensingInfo; as a
// stand-in it can check no licence, so it always refuses with a ListLabelException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace evrilix.Reporting
{
    public enum LlProject { List = 1, Label = 2, Card = 3 }
    public enum LlPrintMode { Normal = 0, Export = 1 }
    public enum LlBoxType { BoxNone = 0, Standard = 1 }
    public enum LlFieldType { Text = 1, Drawing = 2, Numeric = 3, Date = 4 }
    public enum LlLanguage { English = 1, German = 2 }
    public enum LlPrintOptionString { PreviewTitle = 0 }
    public enum LlVersion { Major = 1, Minor = 2 }

    public class AutoDefineNewPageEventArgs : EventArgs { }
    public class AutoDefineNewLineEventArgs : EventArgs { }
    public class AutoDefineElementEventArgs : EventArgs
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
    public class AutoDefineDataItemEventArgs : EventArgs
    {
        public string Name { get; set; }
    }
    public delegate void AutoDefineNewPageHandler(object sender, AutoDefineNewPageEventArgs e);
    public delegate void AutoDefineNewLineHandler(object sender, AutoDefineNewLineEventArgs e);
    public delegate void AutoDefineElementHandler(object sender, AutoDefineElementEventArgs e);
    public delegate void AutoDefineDataItemHandler(object sender, AutoDefineDataItemEventArgs e);
    public delegate void DefinePrintOptionsHandler(object sender, EventArgs e);

    /// <summary>Named values handed to the layout.</summary>
    public class VariableCollection : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public void Add(string name, object value)
        {
            _items.RemoveAll(i => i.Key == name);
            _items.Add(new KeyValuePair<string, object>(name, value));
        }

        public void Add(string name, object value, LlFieldType fieldType)
        {
            Add(name, value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    /// <summary>Low-level options of one print job and the library version.</summary>
    public class LlCore
    {
        internal readonly Dictionary<LlPrintOptionString, string> Options = new Dictionary<LlPrintOptionString, string>();

        public static int LlGetVersion(LlVersion version)
        {
            Version v = typeof(LlCore).Assembly.GetName().Version;
            return version == LlVersion.Major ? v.Major : v.Minor;
        }

        public void LlPrintSetOptionString(LlPrintOptionString option, string value)
        {
            Options[option] = value;
        }
    }

    public class ListLabel : IDisposable
    {
        public string LicensingInfo { get; set; }
        public LlLanguage Language { get; set; }
        public object DataSource { get; set; }
        public VariableCollection Variables { get; } = new VariableCollection();
        public LlCore Core { get; } = new LlCore();

        public event AutoDefineNewPageHandler AutoDefineNewPage;
        public event AutoDefineNewLineHandler AutoDefineNewLine;
        public event AutoDefineElementHandler AutoDefineField;
        public event AutoDefineDataItemHandler AutoDefineTable;
        public event DefinePrintOptionsHandler DefinePrintOptions;

        /// <summary>Shows what a layout of this project can use: variables and data fields.</summary>
        public void Design(string title, LlProject project, string file, bool showFileSelectDialog)
        {
            CheckLicense();
            AutoDefineNewPage?.Invoke(this, new AutoDefineNewPageEventArgs());
            var text = new StringBuilder();
            text.AppendLine(file);
            text.AppendLine();
            foreach (var v in Variables)
                text.AppendLine(v.Key);
            foreach (string field in DataProviders.ObjectDataProvider.FieldNames(DataSource))
                text.AppendLine(field);
            ShowWindow(string.IsNullOrEmpty(title) ? System.IO.Path.GetFileName(file) : title, text.ToString());
        }

        /// <summary>Export: text preview in a window. Normal: the same text on the default printer.</summary>
        public void Print(LlProject project, string file, bool showFileSelectDialog, LlPrintMode printMode,
            LlBoxType boxType, string dialogTitle, bool showPrintOptions, string tempPath)
        {
            CheckLicense();
            DefinePrintOptions?.Invoke(this, EventArgs.Empty);
            AutoDefineNewPage?.Invoke(this, new AutoDefineNewPageEventArgs());

            FlowDocument doc = Render();
            string title;
            if (!Core.Options.TryGetValue(LlPrintOptionString.PreviewTitle, out title) || string.IsNullOrEmpty(title))
                title = string.IsNullOrEmpty(dialogTitle) ? System.IO.Path.GetFileName(file) : dialogTitle;

            if (printMode == LlPrintMode.Normal)
            {
                var dialog = new PrintDialog();
                if (dialog.ShowDialog() != true)
                    throw new LL_User_Aborted_Exception();
                dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
            }
            else
            {
                var window = new Window { Title = title, Width = 800, Height = 900, Content = new FlowDocumentScrollViewer { Document = doc } };
                window.ShowDialog();
            }
        }

        private void CheckLicense()
        {
            throw new ListLabelException("The reporting stand-in cannot check the licensing info '" + LicensingInfo + "'.");
        }

        private FlowDocument Render()
        {
            var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 12 };
            foreach (var v in Variables)
            {
                doc.Blocks.Add(new Paragraph(new Run(v.Key + ": " + v.Value)) { Margin = new Thickness(0) });
            }
            foreach (object row in DataProviders.ObjectDataProvider.Rows(DataSource))
            {
                AutoDefineTable?.Invoke(this, new AutoDefineDataItemEventArgs { Name = row.GetType().Name });
                AutoDefineNewLine?.Invoke(this, new AutoDefineNewLineEventArgs());
                var line = new StringBuilder();
                foreach (var field in DataProviders.ObjectDataProvider.Fields(row))
                {
                    AutoDefineField?.Invoke(this, new AutoDefineElementEventArgs { Name = field.Key, Value = field.Value });
                    line.Append(field.Key).Append('=').Append(field.Value).Append("  ");
                }
                doc.Blocks.Add(new Paragraph(new Run(line.ToString())));
            }
            return doc;
        }

        private static void ShowWindow(string title, string text)
        {
            var window = new Window
            {
                Title = title, Width = 600, Height = 700,
                Content = new TextBox { Text = text, IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            window.ShowDialog();
        }

        public void Dispose() { }
    }
}
