// Stand-in for the Infragistics theme manager. It keeps the chosen theme name only: the stand-in
// controls use WPF's own look for every theme.
namespace Infragistics.Windows.Themes
{
    public static class ThemeManager
    {
        private static readonly string[] Themes = { "Aero", "Generic", "Office2k7Black", "Office2k7Blue", "Office2k7Silver", "Onyx", "Royale", "RoyaleStrong" };

        public static string CurrentTheme { get; set; } = "Office2k7Black";

        public static string[] GetThemes()
        {
            return (string[])Themes.Clone();
        }
    }
}
