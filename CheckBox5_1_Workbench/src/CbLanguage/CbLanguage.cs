/*
 * Loads the user's language choice from a settings XML file and applies it to the WPF application.
 * It also turns text keys into strings from the matching language XML file. LoadSelectedLang is
 * the entry point: it reads the stored choice through GetSelectedLanguage, then has UpdateLanguage
 * load the language file into the shared _languageXml and into the "Lang" data provider, and sets
 * thread and element cultures. GetText and GetDutyTypeText read from that shared document, which
 * falls back to English if nothing has been loaded yet. SetLanguage only writes the ISO code to
 * the settings file, so LoadSelectedLang must run again for the change to appear.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using System.IO;
using System.Windows.Data;

namespace CheckBox5_1_Workbench.CbLanguage
{
    public partial class CbLanguage
    {
        /// <summary>
        /// Holds the loaded strings document shared by every GetText call; UpdateLanguage replaces
        /// it.
        /// </summary>
        private static XmlDocument _languageXml;

        /// <summary>
        /// Absolute URI string of the language file last loaded by UpdateLanguage.
        /// </summary>
        public static string LangfileUri { get; private set; } = string.Empty;

        public static CB_LANGUAGE GetSelectedLanguage
        {
            get
            {
                // A missing settings file is first written with "en", so a first run resolves to
                // English.
                if (!File.Exists(Context.RuntimeContext.LanguageFilePath))
                {
                    CreateNewLanguageFile();
                }

                XmlDocument document = new XmlDocument();
                document.Load(Context.RuntimeContext.LanguageFilePath);
                XmlNode node = document.DocumentElement.SelectSingleNode("./" + CheckBox5_1_Workbench.Data.CONFIG.Language.ToString());

                if (node == null)
                {
                    return CB_LANGUAGE.ENGLISH;
                }

                // The match ignores case, so "German" becomes "german" and gives GERMAN; any code
                // not listed gives ENGLISH.
                switch (node.InnerText.ToLower())
                {
                    case "en":
                    case "english":
                        return CB_LANGUAGE.ENGLISH;
                    case "de":
                    case "german":
                        return CB_LANGUAGE.GERMAN;
                    case "zh":
                        return CB_LANGUAGE.CHINESE_ZH;
                    case "ar":
                        return CB_LANGUAGE.ARABIC;
                    default:
                        return CB_LANGUAGE.ENGLISH;
                }
            }
        }

        internal static XmlDocument LanguageXml
        {
            get
            {
                if (_languageXml == null)
                {
                    // Loading English on first access keeps GetText working even when
                    // LoadSelectedLang was never called.
                    UpdateLanguage(CB_LANGUAGE.ENGLISH);
                }
                return _languageXml;
            }
        }

        public static void LoadSelectedLang()
        {
            CultureInfo culture = new CultureInfo("en-US");
            CB_LANGUAGE selLang = GetSelectedLanguage;
            // The getter reads the settings file again here, so the file is parsed twice per call.
            UpdateLanguage(GetSelectedLanguage);

            switch (selLang)
            {
                case CB_LANGUAGE.ENGLISH:
                    culture = new CultureInfo("en-US");
                    break;
                case CB_LANGUAGE.GERMAN:
                    culture = new CultureInfo("de-AT");
                    break;
                case CB_LANGUAGE.CHINESE_ZH:
                    culture = new CultureInfo("zh-Hant");
                    break;
                case CB_LANGUAGE.ARABIC:
                    culture = new CultureInfo("ar-AE");
                    break;
            }

            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            // WPF allows this metadata override only once per type, so a second call of this
            // method throws instead of changing the element language.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                            typeof(FrameworkElement),
                            new FrameworkPropertyMetadata(
                                    XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        }

        public static string GetText(String key)
        {
            XmlElement root = LanguageXml.DocumentElement;
            XmlNode node = null;
            // Placeholder text, for example "## SaveButton ##", is returned in place of a missing
            // translation so the gap shows in the UI.
            string dafaultValue = string.Format("## {0} ##", key);

            try
            {
                // A key that is not a valid XPath step, such as one with a space, makes
                // SelectSingleNode throw; the catch turns that into the placeholder.
                node = root.SelectSingleNode("./" + key);
            }
            catch (Exception)
            {
                return dafaultValue;
            }

            if (node == null)
            {
                return dafaultValue;
            }

            XmlNode attrib = node.Attributes.GetNamedItem("Header");
            if (attrib == null)
            {
                // An element that exists but has no Header attribute is treated as a broken file
                // and throws instead of returning the placeholder.
                throw new Exception(String.Format("Cannot read element from '{0}, Element:{1}'.", LanguageXml.BaseURI, key));
            }

            // Turns the two-character escapes "\r" and "\n" stored in the file into real line
            // breaks, so "A\nB" shows on two lines. The converted value is written back into the
            // shared document.
            attrib.Value = attrib.Value.Replace("\\r", "\r");
            attrib.Value = attrib.Value.Replace("\\n", "\n");
            return attrib.Value;
        }

        public static void SetLanguage(CB_LANGUAGE lang)
        {
            XmlDocument document = new XmlDocument();
            // Unlike GetSelectedLanguage, this does not create the file, so Load throws if it is
            // missing.
            document.Load(Context.RuntimeContext.LanguageFilePath);
            XmlElement root = document.DocumentElement;
            XmlNode node = root.SelectSingleNode("./" + CheckBox5_1_Workbench.Data.CONFIG.Language.ToString());

            if (node == null)
            {
                XmlNode newNode = document.CreateElement(CheckBox5_1_Workbench.Data.CONFIG.Language.ToString());
                newNode.InnerText = GetIsoCode(lang);
                root.AppendChild(newNode);
                node = newNode;
            }

            // Runs in both branches, so a new element gets the same code that an existing one
            // would.
            node.InnerText = GetIsoCode(lang);
            document.Save(Context.RuntimeContext.LanguageFilePath);
        }

        public static string GetDutyTypeText(CheckBox5_1_Workbench.Data.PROTOCOL_TYPE dutyType)
        {
            switch (dutyType)
            {
                case CheckBox5_1_Workbench.Data.PROTOCOL_TYPE.DRILL:
                    return CbLanguage.GetText("ProtocolIsDrill");
                case CheckBox5_1_Workbench.Data.PROTOCOL_TYPE.DUTY:
                    return CbLanguage.GetText("ProtocolDuty");
                case CheckBox5_1_Workbench.Data.PROTOCOL_TYPE.TEST:
                    return CbLanguage.GetText("ProtocolTest");
                case CheckBox5_1_Workbench.Data.PROTOCOL_TYPE.INSTRUCTION:
                    return CbLanguage.GetText("ProtocolIsInstruction");
                case CheckBox5_1_Workbench.Data.PROTOCOL_TYPE.STRESS_DUTY:
                    return CbLanguage.GetText("ProtocolIsStressDuty");
            }

            // Protocol types without a case get an empty label.
            return string.Empty;
        }

        private static string GetIsoCode(CB_LANGUAGE selLang)
        {
            string isoCode;
            switch (selLang)
            {
                case CB_LANGUAGE.GERMAN:
                    isoCode = "de";
                    break;
                case CB_LANGUAGE.ENGLISH:
                    isoCode = "en";
                    break;
                case CB_LANGUAGE.CHINESE_ZH:
                    isoCode = "zh";
                    break;
                case CB_LANGUAGE.ARABIC:
                    isoCode = "ar";
                    break;
                // Unknown values fall back to "en", the same as the reading side.
                default:
                    isoCode = "en";
                    break;
            }

            return isoCode;
        }

        private static void UpdateLanguage(CB_LANGUAGE selLang)
        {
            string isoCode = GetIsoCode(selLang);
            // GERMAN gives BaseDirectory + "Language\checkbox-workbench_de.xml" next to the
            // executable.
            string resourceDictUri = AppDomain.CurrentDomain.BaseDirectory + @"Language\checkbox-workbench_" + isoCode + ".xml";
            LangfileUri = new Uri(resourceDictUri, UriKind.Absolute).ToString();

            // If the "Lang" XmlDataProvider resource exists, changing its Source lets XAML
            // bindings pick up the new file. The lookup needs a running Application.
            XmlDataProvider dataProvider = (XmlDataProvider)Application.Current.TryFindResource("Lang");
            if (dataProvider != null)
            {
                dataProvider.Source = new Uri(resourceDictUri, UriKind.Absolute);
            }
            _languageXml = new XmlDocument();
            // Load throws if the language file for that code is missing, and _languageXml is then
            // left as an empty document.
            _languageXml.Load(resourceDictUri);
        }

        private static void CreateNewLanguageFile()
        {
            XmlDocument document = new XmlDocument();

            // Writes the smallest valid settings file: a CheckBox root with a Language element
            // holding "en".
            XmlElement root = document.CreateElement("CheckBox");
            document.AppendChild(root);

            XmlNode node = document.CreateElement("Language");
            node.InnerText = "en";
            root.AppendChild(node);
            document.Save(Context.RuntimeContext.LanguageFilePath);
        }
    }
}
