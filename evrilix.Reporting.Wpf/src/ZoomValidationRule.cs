/*
 * Validates zoom text typed into a WPF binding. The text must end in a percent sign, and the rest
 * must parse as a non-negative number in the current culture.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace evrilix.Reporting.Wpf
{
    internal class ZoomValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A null value throws here, not inside a failed result.
            var percentage = value.ToString();
            if (percentage.EndsWith("%"))
            {
                percentage = percentage.Substring(0, percentage.Length - 1);
            }
            else
            {
                // Text without a trailing percent sign fails, so "150" is rejected while "150%"
                // passes.
                return new ValidationResult(false, "Value is not a valid zoom value!");
            }

            var result = 0.0;
            try
            {
                result = Convert.ToDouble(percentage);
            }
            catch (FormatException)
            {
                return new ValidationResult(false, "Value is not a valid zoom value!");
            }

            // Only negatives fail, so "0%" is accepted.
            if (result < 0)
                return new ValidationResult(false, "Value is not a valid zoom value!");

            return new ValidationResult(true, null);
        }
    }
}
