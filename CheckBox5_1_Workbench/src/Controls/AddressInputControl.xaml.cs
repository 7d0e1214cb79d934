/*
 * Lets the user enter an address as country, post code and site, with the choice lists taken from
 * the database. The three texts are dependency properties so the XAML can bind them, while the two
 * observable collections supply the combo box choices. When the control loads, the country list is
 * refilled with every stored country code. When the post code box loses keyboard focus, the site
 * list is rebuilt from the stored addresses that match the current country and post code. The site
 * lookup therefore uses whatever country is set at that moment.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaktionslogik für AddressInputControl.xaml
    /// </summary>
    public partial class AddressInputControl : UserControl
    {
        /// <summary>
        /// All three properties are registered with empty metadata, so each starts as null and has
        /// no change callback or coercion.
        /// </summary>
        public static readonly DependencyProperty CountryTextProperty =
            DependencyProperty.Register("CountryText", typeof(string), typeof(AddressInputControl), new PropertyMetadata());
        public static readonly DependencyProperty PostCodeTextProperty =
            DependencyProperty.Register("PostCodeText", typeof(string), typeof(AddressInputControl), new PropertyMetadata());
        public static readonly DependencyProperty SiteTextProperty =
            DependencyProperty.Register("SiteText", typeof(string), typeof(AddressInputControl), new PropertyMetadata());

        public string CountryText
        {
            get { return (string)GetValue(CountryTextProperty); }
            set { SetValue(CountryTextProperty, value); }
        }
        public string PostCodeText
        {
            get { return (string)GetValue(PostCodeTextProperty); }
            set { SetValue(PostCodeTextProperty, value); }
        }
        public string SiteText
        {
            get { return (string)GetValue(SiteTextProperty); }
            set { SetValue(SiteTextProperty, value); }
        }

        /// <summary>
        /// These are plain properties, and bindings follow them through the collection's own change
        /// events. For that reason the handlers below clear and refill the same instance.
        /// </summary>
        public ObservableCollection<string> CountryTexts { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> SiteTexts { get; set; } = new ObservableCollection<string>();

        public AddressInputControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The list is cleared before it is filled because Loaded can fire again when the control
        /// re-enters the visual tree, and without the clear the codes would repeat.
        /// </summary>
        private void addressInput_Loaded(object sender, RoutedEventArgs e)
        {
            var countries = Data.DbInterface.GetCountryCodes();

            CountryTexts.Clear();
            foreach (var country in countries)
                CountryTexts.Add(country.CountryCode);
        }

        /// <summary>
        /// The site list is emptied first, so a country and post code pair with no stored address
        /// leaves the list empty rather than keeping the sites from the last lookup.
        /// </summary>
        private void postCodeComboBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Console.WriteLine($"LostFocus with { PostCodeText}");
            SiteTexts.Clear();
            foreach (var dbAdr in Data.DbInterface.GetAddresses(CountryText, PostCodeText))
            {
                SiteTexts.Add(dbAdr.Site);
            }
        }
    }
}
