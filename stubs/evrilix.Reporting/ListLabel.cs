// Stand-in for the evrilix.Reporting reporting library (ListLabel). Not the real report engine:
// it has no report designer, renderer or printer. Like the library, it needs LicensingInfo; as a
// stand-in it can check no licence, so Design and Print always refuse with a ListLabelException.
using System;
using System.Collections.Generic;

namespace evrilix.Reporting
{
    public enum LlProject { List = 1 }
    public enum LlPrintMode { Normal = 0, Export = 1 }
    public enum LlBoxType { BoxNone = 0 }
    public enum LlFieldType { Text = 1, Drawing = 2 }
    public enum LlLanguage { English = 1, German = 2 }
    public enum LlPrintOptionString { PreviewTitle = 0 }
    public enum LlVersion { Major = 1, Minor = 2 }

    public class AutoDefineNewPageEventArgs : EventArgs { }
    public class AutoDefineNewLineEventArgs : EventArgs { }
    public class AutoDefineElementEventArgs : EventArgs { }
    public class AutoDefineDataItemEventArgs : EventArgs { }
    public delegate void AutoDefineNewPageHandler(object sender, AutoDefineNewPageEventArgs e);
    public delegate void AutoDefineNewLineHandler(object sender, AutoDefineNewLineEventArgs e);
    public delegate void AutoDefineElementHandler(object sender, AutoDefineElementEventArgs e);
    public delegate void AutoDefineDataItemHandler(object sender, AutoDefineDataItemEventArgs e);
    public delegate void DefinePrintOptionsHandler(object sender, EventArgs e);

    /// <summary>Named values handed to the layout.</summary>
    public class VariableCollection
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

        // The events never fire: the stand-in refuses before any page is made.
#pragma warning disable CS0067
        public event AutoDefineNewPageHandler AutoDefineNewPage;
        public event AutoDefineNewLineHandler AutoDefineNewLine;
        public event AutoDefineElementHandler AutoDefineField;
        public event AutoDefineDataItemHandler AutoDefineTable;
        public event DefinePrintOptionsHandler DefinePrintOptions;
#pragma warning restore CS0067

        public void Design(string title, LlProject project, string file, bool showFileSelectDialog)
        {
            CheckLicense();
        }

        public void Print(LlProject project, string file, bool showFileSelectDialog, LlPrintMode printMode,
            LlBoxType boxType, string dialogTitle, bool showPrintOptions, string tempPath)
        {
            CheckLicense();
        }

        private void CheckLicense()
        {
            throw new ListLabelException("The reporting stand-in cannot check the licensing info '" + LicensingInfo + "'.");
        }

        public void Dispose() { }
    }
}
