// Stand-in for the Infragistics data grid (XamDataGrid and its records, fields and cells) on WPF's
// DataGrid. Fields are generated from the public properties of the first item's type; a property
// holding a list (for example ChildProtocols) becomes the child records, shown in the row details.
// Load/SaveCustomizations keep the column order, widths and visibility as XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Xml.Linq;
using Infragistics.Windows.DataPresenter.Events;

namespace Infragistics.Windows.DataPresenter
{
    public enum ScrollingMode { Deferred, DeferredWithScrollTips, Immediate }

    public enum FieldLengthUnitType { Auto, Pixel, Star }

    public struct FieldLength
    {
        public FieldLength(double value) : this(value, FieldLengthUnitType.Pixel) { }

        public FieldLength(double value, FieldLengthUnitType unitType)
        {
            Value = value;
            UnitType = unitType;
        }

        public double Value { get; }
        public FieldLengthUnitType UnitType { get; }

        internal DataGridLength ToDataGridLength()
        {
            switch (UnitType)
            {
                case FieldLengthUnitType.Star: return new DataGridLength(Value, DataGridLengthUnitType.Star);
                case FieldLengthUnitType.Auto: return DataGridLength.Auto;
                default: return new DataGridLength(Value);
            }
        }
    }

    /// <summary>One column of the grid, bound to one property of the items.</summary>
    public class Field
    {
        private readonly DataGridColumn _column;

        internal Field(string name, DataGridColumn column)
        {
            Name = name;
            _column = column;
        }

        internal DataGridColumn Column { get { return _column; } }

        public string Name { get; }

        public object Label
        {
            get { return _column.Header; }
            set { _column.Header = value; }
        }

        public FieldLength Width
        {
            get
            {
                DataGridLength w = _column.Width;
                return w.IsStar ? new FieldLength(w.Value, FieldLengthUnitType.Star)
                    : w.IsAbsolute ? new FieldLength(w.Value) : new FieldLength(0, FieldLengthUnitType.Auto);
            }
            set { _column.Width = value.ToDataGridLength(); }
        }

        public Visibility Visibility
        {
            get { return _column.Visibility; }
            set { _column.Visibility = value; }
        }
    }

    public class FieldLayout
    {
        public FieldLayout(IList<Field> fields)
        {
            Fields = new List<Field>(fields).AsReadOnly();
        }

        public IList<Field> Fields { get; }
    }

    public class Record
    {
        internal Record(XamDataGrid owner)
        {
            DataPresenter = owner;
        }

        public XamDataGrid DataPresenter { get; }

        public virtual bool IsSelected { get; set; }

        public virtual bool HasChildren { get { return ViewableChildRecords.Any(); } }

        public virtual IEnumerable<Record> ViewableChildRecords { get { return Enumerable.Empty<Record>(); } }
    }

    /// <summary>A row of the grid: one item of the data source.</summary>
    public class DataRecord : Record
    {
        private readonly bool _isChild;
        private List<Record> _children;

        internal DataRecord(XamDataGrid owner, object dataItem, bool isChild) : base(owner)
        {
            DataItem = dataItem;
            _isChild = isChild;
        }

        public object DataItem { get; }

        private bool _childSelected;

        public override bool IsSelected
        {
            get { return _isChild ? _childSelected : DataPresenter.SelectedItems.Contains(DataItem); }
            set
            {
                if (_isChild)
                    _childSelected = value;
                else if (value && !DataPresenter.SelectedItems.Contains(DataItem))
                    DataPresenter.SelectedItems.Add(DataItem);
                else if (!value)
                    DataPresenter.SelectedItems.Remove(DataItem);
            }
        }

        /// <summary>For each list property of the item: one group record holding the child rows.</summary>
        public override IEnumerable<Record> ViewableChildRecords
        {
            get
            {
                if (_children == null)
                {
                    _children = new List<Record>();
                    if (!_isChild && DataItem != null)
                        foreach (PropertyInfo p in XamDataGrid.ChildListProperties(DataItem.GetType()))
                        {
                            var list = p.GetValue(DataItem, null) as IEnumerable;
                            if (list != null && list.Cast<object>().Any())
                                _children.Add(new ExpandableFieldRecord(DataPresenter, p.Name, list));
                        }
                }
                return _children;
            }
        }

        internal DataRecord FindChild(object item)
        {
            return ViewableChildRecords.OfType<ExpandableFieldRecord>()
                .SelectMany(g => g.ViewableChildRecords).OfType<DataRecord>()
                .FirstOrDefault(r => ReferenceEquals(r.DataItem, item));
        }
    }

    /// <summary>The group of child rows under a list property of a row.</summary>
    public class ExpandableFieldRecord : Record
    {
        private readonly List<Record> _records;

        internal ExpandableFieldRecord(XamDataGrid owner, string fieldName, IEnumerable items) : base(owner)
        {
            FieldName = fieldName;
            _records = items.Cast<object>().Select(i => (Record)new DataRecord(owner, i, true)).ToList();
        }

        public string FieldName { get; }

        public override IEnumerable<Record> ViewableChildRecords { get { return _records; } }
    }

    /// <summary>The visual row of a record.</summary>
    public class DataRecordPresenter : DataGridRow { }

    public class Cell
    {
        private readonly XamDataGrid _grid;

        internal Cell(XamDataGrid grid, Field field, DataRecord record)
        {
            _grid = grid;
            Field = field;
            Record = record;
        }

        public Field Field { get; }
        public DataRecord Record { get; }

        public bool EndEditMode()
        {
            return _grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    /// <summary>Label with a caption look.</summary>
    public class CaptionLabel : Label { }

    public class XamDataGrid : DataGrid
    {
        private IEnumerable _dataSource;
        private readonly List<FieldLayout> _fieldLayouts = new List<FieldLayout>();
        private readonly Dictionary<object, DataRecord> _records = new Dictionary<object, DataRecord>();
        private XElement _customizations;
        private bool _autoFit;

        public XamDataGrid()
        {
            AutoGenerateColumns = false;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            SelectionMode = DataGridSelectionMode.Extended;
            SelectionUnit = DataGridSelectionUnit.FullRow;
            // Child rows show only while their parent row is selected. XamDataGrid instead opens
            // them with each row's expansion indicator, apart from selection.
            RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
            ColumnReordered += (s, e) => RaiseFieldPositionChanged(e.Column);
            CellEditEnding += OnCellEditEnding;
            RowEditEnding += OnRowEditEnding;
        }

        public event EventHandler<CellUpdatedEventArgs> CellUpdated;
        public event EventHandler<RecordUpdatingEventArgs> RecordUpdating;
        public event EventHandler<FieldPositionChangedEventArgs> FieldPositionChanged;

        public IEnumerable DataSource
        {
            get { return _dataSource; }
            set
            {
                var oldCollection = _dataSource as INotifyCollectionChanged;
                if (oldCollection != null) oldCollection.CollectionChanged -= OnDataSourceChanged;
                _dataSource = value;
                var newCollection = value as INotifyCollectionChanged;
                if (newCollection != null) newCollection.CollectionChanged += OnDataSourceChanged;
                _records.Clear();
                BuildFields();
                ItemsSource = value;
            }
        }

        public IList<FieldLayout> FieldLayouts { get { return _fieldLayouts; } }

        /// <summary>The top-level rows in the order of the data source.</summary>
        public IEnumerable<Record> Records
        {
            get
            {
                if (_dataSource == null) return Enumerable.Empty<Record>();
                return _dataSource.Cast<object>().Select(GetRecord).ToList();
            }
        }

        public object ActiveDataItem
        {
            get { return CurrentItem ?? SelectedItem; }
            set { CurrentItem = value; SelectedItem = value; }
        }

        public Cell ActiveCell
        {
            get
            {
                DataGridCellInfo info = CurrentCell;
                if (info.Column == null || info.Item == null) return null;
                Field activeField = AllFields().FirstOrDefault(f => f.Column == info.Column);
                return activeField == null ? null : new Cell(this, activeField, GetRecord(info.Item));
            }
        }

        public bool AutoFit
        {
            get { return _autoFit; }
            set
            {
                _autoFit = value;
                ColumnWidth = value ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto;
            }
        }

        public ScrollingMode ScrollingMode
        {
            // DeferredWithScrollTips reads back as Deferred here, because only "deferred on or
            // off" is kept. XamDataGrid's property returns the value that was set.
            get { return ScrollViewer.GetIsDeferredScrollingEnabled(this) ? ScrollingMode.Deferred : ScrollingMode.Immediate; }
            set { ScrollViewer.SetIsDeferredScrollingEnabled(this, value != ScrollingMode.Immediate); }
        }

        /// <summary>Reads column order, width and visibility written by SaveCustomizations.</summary>
        public void LoadCustomizations(Stream stream)
        {
            try
            {
                _customizations = XElement.Load(stream);
            }
            catch (System.Xml.XmlException)
            {
                _customizations = null;
            }
            ApplyCustomizations();
        }

        public void SaveCustomizations(Stream stream)
        {
            var root = new XElement("Customizations",
                AllFields().Select(f => new XElement("Field",
                    new XAttribute("Name", f.Name),
                    new XAttribute("Position", f.Column.DisplayIndex),
                    new XAttribute("Width", f.Column.ActualWidth),
                    new XAttribute("Visibility", f.Visibility))));
            root.Save(stream);
        }

        internal DataRecord GetRecord(object item)
        {
            DataRecord record;
            if (!_records.TryGetValue(item, out record))
            {
                record = new DataRecord(this, item, false);
                _records[item] = record;
            }
            return record;
        }

        internal static IEnumerable<PropertyInfo> ChildListProperties(Type type)
        {
            return ItemProperties(type).Where(p => p.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(p.PropertyType));
        }

        private static IEnumerable<PropertyInfo> ItemProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataRecordPresenter();
        }

        private IEnumerable<Field> AllFields()
        {
            return _fieldLayouts.SelectMany(l => l.Fields);
        }

        private void OnDataSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_fieldLayouts.Count == 0) BuildFields();
        }

        private void BuildFields()
        {
            Columns.Clear();
            // Layouts the program put into FieldLayouts are dropped on every new data source and
            // replaced by generated ones. XamDataGrid keeps layouts the program defines.
            _fieldLayouts.Clear();
            RowDetailsTemplate = null;
            object first = _dataSource == null ? null : _dataSource.Cast<object>().FirstOrDefault();
            Type itemType = first != null ? first.GetType() : ElementType(_dataSource);
            if (itemType == null) return;

            var fields = new List<Field>();
            foreach (PropertyInfo p in ItemProperties(itemType))
            {
                if (p.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(p.PropertyType))
                    continue;
                DataGridColumn column;
                if (p.PropertyType == typeof(bool))
                    column = new DataGridCheckBoxColumn { Binding = new Binding(p.Name) { Mode = p.CanWrite ? BindingMode.TwoWay : BindingMode.OneWay } };
                else
                    column = new DataGridTextColumn { Binding = new Binding(p.Name) { Mode = p.CanWrite ? BindingMode.TwoWay : BindingMode.OneWay } };
                column.Header = p.Name;
                column.IsReadOnly = !p.CanWrite || p.GetSetMethod() == null;
                Columns.Add(column);
                fields.Add(new Field(p.Name, column));
            }
            _fieldLayouts.Add(new FieldLayout(fields));

            // Only the first list property gets a nested grid in the row details, although
            // ViewableChildRecords covers every list property. XamDataGrid shows each list
            // property as its own child band.
            PropertyInfo childList = ChildListProperties(itemType).FirstOrDefault();
            if (childList != null)
            {
                var factory = new FrameworkElementFactory(typeof(DataGrid));
                factory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(childList.Name));
                factory.SetValue(DataGrid.IsReadOnlyProperty, true);
                factory.SetValue(DataGrid.MarginProperty, new Thickness(20, 0, 0, 0));
                factory.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnChildSelectionChanged));
                RowDetailsTemplate = new DataTemplate { VisualTree = factory };
            }
            ApplyCustomizations();
        }

        /// <summary>The T of an IEnumerable&lt;T&gt; source, so that an empty list still has its fields.</summary>
        private static Type ElementType(IEnumerable source)
        {
            if (source == null) return null;
            Type enumerable = source.GetType().GetInterfaces().Concat(new[] { source.GetType() })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }

        private void OnChildSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            var childGrid = (DataGrid)sender;
            DataRecord parent = childGrid.DataContext == null ? null : GetRecord(childGrid.DataContext);
            if (parent == null) return;
            foreach (object item in e.RemovedItems)
            {
                DataRecord child = parent.FindChild(item);
                if (child != null) child.IsSelected = false;
            }
            foreach (object item in e.AddedItems)
            {
                DataRecord child = parent.FindChild(item);
                if (child != null) child.IsSelected = true;
            }
        }

        private void ApplyCustomizations()
        {
            if (_customizations == null) return;
            List<Field> fields = AllFields().ToList();
            foreach (XElement element in _customizations.Elements("Field"))
            {
                Field field = fields.FirstOrDefault(f => f.Name == (string)element.Attribute("Name"));
                if (field == null) continue;
                int position;
                if (int.TryParse((string)element.Attribute("Position"), out position) && position >= 0 && position < Columns.Count)
                    field.Column.DisplayIndex = position;
                double width;
                if (double.TryParse((string)element.Attribute("Width"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out width) && width > 0)
                    field.Column.Width = new DataGridLength(width);
                Visibility visibility;
                if (Enum.TryParse((string)element.Attribute("Visibility"), out visibility))
                    field.Visibility = visibility;
            }
        }

        private void RaiseFieldPositionChanged(DataGridColumn column)
        {
            Field field = AllFields().FirstOrDefault(f => f.Column == column);
            FieldPositionChanged?.Invoke(this, new FieldPositionChangedEventArgs(field));
        }

        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            Field field = AllFields().FirstOrDefault(f => f.Column == e.Column);
            DataRecord record = GetRecord(e.Row.Item);
            // The value reaches the item only after this event; report the change afterwards.
            Dispatcher.BeginInvoke(new Action(() => CellUpdated?.Invoke(this, new CellUpdatedEventArgs(new Cell(this, field, record)))));
        }

        private void OnRowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            RecordUpdating?.Invoke(this, new RecordUpdatingEventArgs(GetRecord(e.Row.Item)));
        }
    }
}

namespace Infragistics.Windows.DataPresenter.Events
{
    public class FieldPositionChangedEventArgs : EventArgs
    {
        public FieldPositionChangedEventArgs(Field field) { Field = field; }
        public Field Field { get; }
    }

    public class CellUpdatedEventArgs : EventArgs
    {
        public CellUpdatedEventArgs(Cell cell) { Cell = cell; }
        public Cell Cell { get; }
    }

    public class RecordUpdatingEventArgs : EventArgs
    {
        public RecordUpdatingEventArgs(DataRecord record) { Record = record; }
        public DataRecord Record { get; }
        public bool Cancel { get; set; }
    }
}
