namespace CheckBox5_1_Workbench.CbLanguage
{
    /// <summary>
    /// Texts that XAML binds to: the static labels as Path=(ttlang:CbLanguage.Name), windowTitle
    /// through {x:Static CbLanguage:CbLanguage.Instance}. Each reads the language-file key of its
    /// own name; the language is chosen once at start, so the texts do not change afterwards.
    /// </summary>
    public partial class CbLanguage
    {
        /// <summary>
        /// The one object that XAML reaches through x:Static. windowTitle is an instance member, so
        /// it can only be read through this object, not by a static path like the labels.
        /// </summary>
        public static CbLanguage Instance { get; } = new CbLanguage();

        /// <summary>
        /// This is an instance property because the title binds through Instance. It raises no
        /// change notice; each binding read calls GetText again.
        /// </summary>
        public string windowTitle => GetText(nameof(windowTitle));

        /// <summary>
        /// nameof ties each key to its property name. Renaming a property renames the key the
        /// language files must hold, and the XAML path that names it must change too.
        /// </summary>
        public static string Cancel => GetText(nameof(Cancel));
        public static string DispLevelLabel => GetText(nameof(DispLevelLabel));
        public static string EditMaskName => GetText(nameof(EditMaskName));
        public static string EditMaskNr => GetText(nameof(EditMaskNr));
        public static string EditRespiratoryCarrier => GetText(nameof(EditRespiratoryCarrier));
        public static string EditUserBelong => GetText(nameof(EditUserBelong));
        public static string EditUserDiverse => GetText(nameof(EditUserDiverse));
        public static string EditUserFemale => GetText(nameof(EditUserFemale));
        public static string EditUserFirstName => GetText(nameof(EditUserFirstName));
        public static string EditUserLastName => GetText(nameof(EditUserLastName));
        public static string EditUserMale => GetText(nameof(EditUserMale));
        public static string EditUserMisc => GetText(nameof(EditUserMisc));
        public static string EditUserNextCheckupIn => GetText(nameof(EditUserNextCheckupIn));
        public static string EditUserSex => GetText(nameof(EditUserSex));
        public static string EditUserTabAuthorization => GetText(nameof(EditUserTabAuthorization));
        public static string EditUserTabExams => GetText(nameof(EditUserTabExams));
        public static string EditUserTabGenaral => GetText(nameof(EditUserTabGenaral));
        public static string EditUserTabPractice => GetText(nameof(EditUserTabPractice));
        public static string EditUserTabRemark => GetText(nameof(EditUserTabRemark));
        public static string EditUserTabSafetyGear => GetText(nameof(EditUserTabSafetyGear));
        public static string EditUserTabStatistics => GetText(nameof(EditUserTabStatistics));
        public static string EditUserTally => GetText(nameof(EditUserTally));
        public static string EditUserTitle => GetText(nameof(EditUserTitle));
        public static string LogEditAutomat => GetText(nameof(LogEditAutomat));
        public static string OK => GetText(nameof(OK));
        public static string ResetPassword => GetText(nameof(ResetPassword));
        public static string UserLevelLabel => GetText(nameof(UserLevelLabel));
        public static string UserLoginCheckbox => GetText(nameof(UserLoginCheckbox));
    }
}
