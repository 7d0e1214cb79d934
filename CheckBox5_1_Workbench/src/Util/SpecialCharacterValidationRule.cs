/*
 * WPF validation rule that rejects strings containing characters other than ASCII letters, digits,
 * German umlauts, whitespace and # + - . * :. Null or non-string values always pass.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Util
{
    internal class SpecialCharacterValidationRule : ValidationRule
    {
        private static readonly Regex _regex = new Regex("[^a-zA-Z0-9#\\+\\-.*:äöüÄÖÜ\\s]", RegexOptions.Compiled);
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string? inputString = value as string;
            if (inputString != null && _regex.IsMatch(inputString))
            {
                return new ValidationResult(false, "Input contains special characters.");
            }

            return ValidationResult.ValidResult;
        }
    }
}
