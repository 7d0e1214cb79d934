// Stand-in for the Infragistics editors (XamNumericEditor, XamDateTimeEditor, XamComboEditor) on
// WPF's TextBox and ComboBox.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Windows.Editors
{
    public enum EditModeType { Default, AlwaysInEditMode }

    public enum DropDownButtonDisplayMode { MouseOver, Focused, OnlyInEditMode, Always }

    /// <summary>Numeric text box; ValueChanged is raised when the text changes.</summary>
    public class XamNumericEditor : TextBox
    {
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(XamNumericEditor));

        private string _oldText = string.Empty;

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>
        /// Old and new values are the raw text, raised on every change even when it is no number;
        /// the Infragistics editor reports values of its numeric type.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            string old = _oldText;
            _oldText = Text;
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(old, Text, ValueChangedEvent));
        }
    }

    /// <summary>
    /// Date/time text box. Mask "{date}" shows the date, "{time}" the time, anything else both.
    /// Value and the bindable DateTime hold the parsed value.
    /// </summary>
    public class XamDateTimeEditor : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(XamDateTimeEditor), new FrameworkPropertyMetadata(null, OnValueChanged));

        public static readonly DependencyProperty DateTimeProperty = DependencyProperty.Register(
            "DateTime", typeof(System.DateTime?), typeof(XamDateTimeEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDateTimeChanged));

        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register(
            "Mask", typeof(string), typeof(XamDateTimeEditor), new FrameworkPropertyMetadata(null, OnValueChanged));

        private bool _updating;

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public System.DateTime? DateTime
        {
            get { return (System.DateTime?)GetValue(DateTimeProperty); }
            set { SetValue(DateTimeProperty, value); }
        }

        public string Mask
        {
            get { return (string)GetValue(MaskProperty); }
            set { SetValue(MaskProperty, value); }
        }

        public EditModeType EditMode { get; set; }

        public Style EditorStyle
        {
            get { return Style; }
            set { Style = value; }
        }

        private string Format
        {
            get
            {
                if (Mask == "{date}") return "d";
                if (Mask == "{time}") return "T";
                return "g";
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (XamDateTimeEditor)d;
            if (editor._updating) return;
            editor._updating = true;
            System.DateTime? value = editor.Value is System.DateTime dt ? dt : (System.DateTime?)null;
            editor.DateTime = value;
            editor.Text = value.HasValue ? value.Value.ToString(editor.Format, CultureInfo.CurrentCulture) : string.Empty;
            editor._updating = false;
        }

        private static void OnDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (XamDateTimeEditor)d;
            if (editor._updating) return;
            editor.Value = e.NewValue;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_updating) return;
            System.DateTime parsed;
            if (System.DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
            {
                _updating = true;
                Value = parsed;
                DateTime = parsed;
                _updating = false;
            }
        }
    }

    /// <summary>Combo box; SelectedItemChanged is raised with the old and new item.</summary>
    public class XamComboEditor : ComboBox
    {
        public static readonly RoutedEvent SelectedItemChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedItemChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(XamComboEditor));

        public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged
        {
            add { AddHandler(SelectedItemChangedEvent, value); }
            remove { RemoveHandler(SelectedItemChangedEvent, value); }
        }

        /// <summary>
        /// Only stored: the WPF drop-down button shows whatever this holds, while the Infragistics
        /// editor shows it by this mode.
        /// </summary>
        public DropDownButtonDisplayMode DropDownButtonDisplayMode { get; set; }

        public Style EditorStyle
        {
            get { return Style; }
            set { Style = value; }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            object oldItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldItem, SelectedItem, SelectedItemChangedEvent));
        }
    }
}
