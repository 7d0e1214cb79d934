/*
 * Shared constants: separator characters for Checkbox 2.0 event key/value strings, and a no-entry
 * marker string.
 */
namespace CheckBox5_1_Workbench
{
    static class Consts
    {
        public const char   Checkbox20EventArgsKeyValueStrSepChar = '|';
        public const char   Checkbox20EventArgsKeyValueStrRelationChar = '~';
        public const string NoEntryStr = @"no$$$entry";
    }
}
