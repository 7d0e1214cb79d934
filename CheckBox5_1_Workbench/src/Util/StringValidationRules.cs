/*
 * WPF validation rule that checks text length against MinimumLength and MaximumLength. When
 * AllowSpecialCharacters is false, it also rejects characters outside a small ASCII set. Failures
 * return localized messages.
 */
using CheckBox5_1_Workbench.CbLanguage;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Util
{
    class StringValidationRules : ValidationRule
    {
        #region Fields

        private string _errorMessage;
        private int _minimumLength;
        private int _maximumLength;
        private bool _allowSpecialCharacters;
        #endregion

        #region Properties
        public int MinimumLength
        {
            get { return _minimumLength; }
            set { _minimumLength = value; }
        }

        public int MaximumLength
        {
            get { return _maximumLength; }
            set { _maximumLength = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public bool AllowSpecialCharacters
        {
            get { return _allowSpecialCharacters; }
            set { _allowSpecialCharacters = value; }
        }
        #endregion
        /// <summary>
        /// The -1 defaults switch the length checks off: no length is below -1, and the maximum is
        /// only tested when it is positive. Special characters are allowed by default.
        /// </summary>
        public StringValidationRules()
        {
            this._minimumLength = -1;
            this._maximumLength = -1;
            this._allowSpecialCharacters = true;
        }

        #region Implementation of ValidationRule
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var validationResult = new ValidationResult(true, null);
            // A null value is treated as an empty string, so it fails only when a positive minimum
            // is set.
            string myValue = ((value ?? string.Empty).ToString());
            if (myValue == null)
                    myValue = string.Empty;
            // Example with a minimum of 2 and a maximum of 5: "a" and "abcdef" fail, while "abc"
            // passes. A MaximumLength of 0 also means no upper limit.
            if ((myValue.Length < MinimumLength) || ((MaximumLength > 0) && (myValue.Length > MaximumLength)))
            {
                return new ValidationResult(false, String.Format(CbLanguage.CbLanguage.GetText("ErrorInvalidCharactersLength"), MinimumLength, MaximumLength));
            }
            if (!_allowSpecialCharacters)
            {
                // Allowed characters are digits, ASCII letters, dot, underscore, space, hyphen and
                // parentheses; any other character, such as "ä" or "@", makes the input fail.
                if (Regex.IsMatch(myValue, @"[^0-9a-zA-Z._ \-()]") == true)
                {
                    return new ValidationResult(false, CbLanguage.CbLanguage.GetText("ErrorInvalidCharacters"));
                }
            }
            return validationResult;
        }
        #endregion
    }
}
