using System;
using System.Xml.Serialization;

namespace Syvetra.Tools
{
    /// <summary>
    /// Parameter that holds string values.
    /// </summary>
    [Serializable]
    public class StringPar : Par
    {
        /// <summary>
        /// Starts as empty so Value is never null on an instance built by the parameterless
        /// constructor.
        /// </summary>
        private string value = string.Empty;
        /// <summary>
        /// Current value of the parameter.
        /// </summary>
        public string Value
        {
            get
            {
                return value;
            }
            // A null value with MaxLength above 0 throws NullReferenceException on value.Length;
            // with MaxLength 0 or -1 null is stored as is.
            set
            {
                // check if max length is greater than 0 (otherwise anything can be set)
                // and check if string is longer than allowed max length
                if (MaxLength > 0 && value.Length > MaxLength)
                {
                    // set string value that has max allowed length
                    this.value = value.Substring(0, MaxLength);
                }
                else
                {
                    // MaxLength of 0 or less means no limit, not a zero-length limit.
                    this.value = value;
                }
            }
        }

        /// <summary>
        /// The default value of the parameter. This value cannot be changed
        /// outside the class.
        /// </summary>
        [XmlIgnore()]
        public string DefaultValue { get; private set; }

        /// <summary>
        /// The maximum length of the parameter value. A value of -1 indicates
        /// that the value can have any length.
        /// </summary>
        [XmlIgnore()]
        public int MaxLength { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="defaultValue">The default value of the parameter.</param>
        /// <param name="maxLength">Max length of the value. A value of -1 indicates
        /// that the value can have any length.</param>
        /// <param name="userLevel">Minimum desired user level to set this parameter.</param>
        public StringPar(string defaultValue, int maxLength, int userLevel) : base(userLevel)
        {
            // Value is assigned while MaxLength is still 0, so the default is never truncated
            // here; a default of 20 characters with max length 5 keeps all 20 until set again. A
            // null default stores null because the length check is skipped.
            Value = DefaultValue = defaultValue;
            MaxLength = maxLength;
        }

        /// <summary>
        /// Constructor. Sets user level to default -1 upon creation.
        /// </summary>
        /// <param name="defaultValue">The default value of the parameter.</param>
        /// <param name="maxLength">Max length of the value. A value of -1 indicates
        /// that the value can have any length.</param>
        public StringPar(string defaultValue, int maxLength) : this(defaultValue, maxLength, -1) { }

        /// <summary>
        /// Constructor. Sets max length and user level to default -1 upon creation.
        /// </summary>
        /// <param name="defaultValue">The default value of the parameter.</param>
        public StringPar(string defaultValue) : this(defaultValue, -1) { }

        /// <summary>
        /// Constructor. Suitable for serialization.
        /// </summary>
        public StringPar() : base() { }

        /// <summary>
        /// Sets parameter to default value.
        /// </summary>
        public override void SetToDefault()
        {
            // Runs after MaxLength is set, so a default longer than MaxLength gets truncated on
            // reset.
            Value = DefaultValue;
        }

        /// <summary>
        /// Retruns value of this parameter.
        /// </summary>
        /// <returns>Value of this parameter.</returns>
        public override object GetValue()
        {
            return Value;
        }

        /// <summary>
        /// Sets value of this parameter.
        /// </summary>
        /// <param name="value">Value to set.</param>
        public override void SetValue(object value)
        {
            // A non-string argument throws InvalidCastException.
            Value = (string)value;
        }
    }
}
