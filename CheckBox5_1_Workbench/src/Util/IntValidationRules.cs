/*
 * WPF validation rule that accepts input only when its text parses as an int within an inclusive
 * range set through MinimumInt and MaximumInt. On failure it reports ErrorMessage.
 */
using CheckBox5_1_Workbench.CbLanguage;
using System.Globalization;
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Util
{
    class IntValidationRules : ValidationRule
    {
        #region Fields
        private string _errorMessage;
        private int _minInt;

        #endregion

        #region Properties
        private int _maxInt;
        public int MinimumInt
        {
            get { return _minInt; }
            set { _minInt = value; }
        }

        public int MaximumInt
        {
            get { return _maxInt; }
            set { _maxInt = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }


        #endregion

        /// <summary>
        /// The defaults span the whole int range, so unless bounds are set, only the parse step can
        /// fail.
        /// </summary>
        public IntValidationRules()
        {
            this._minInt = int.MinValue;
            this._maxInt = int.MaxValue;
        }

        #region Implementation of ValidationRule
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int number = 0;
            var validationResult = new ValidationResult(true, null);
            // Parsing uses int.TryParse with the current culture, not the cultureInfo argument;
            // text such as "abc" fails here.
            if (!int.TryParse(value.ToString(), out number))
                return new ValidationResult(false, ErrorMessage);

            // Both bounds are inclusive: with 1 and 10, "10" passes and "11" fails.
            if (number > this.MaximumInt || number < this.MinimumInt)
            {
                return new ValidationResult(false, ErrorMessage);
            }

            return validationResult;
        }
        #endregion
    }
}
