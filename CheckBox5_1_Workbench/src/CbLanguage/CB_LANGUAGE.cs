/*
 * Lists the languages that can be chosen. DE is an alias with the same value as GERMAN.
 */
namespace CheckBox5_1_Workbench.CbLanguage
{
    public enum CB_LANGUAGE
    {
        GERMAN,
        DE = GERMAN,
        ENGLISH,
        CHINESE_ZH,
        ARABIC,
        FRENCH,
        ITALIAN,
        CARINTHIAN,
        SLOVAKIAN,
        SLOVENIAN,
        LUXEMBOURGISH,
    }
}
