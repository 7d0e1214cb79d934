using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Syvetra.Tools
{
    /// <summary>
    /// Parameter that holds numeric values.
    /// </summary>
    /// <typeparam name="T">Type of the parameter value.</typeparam>
    [Serializable]
    public class NumericPar<T> : Par where T : struct
    {
        /// <summary>
        /// Next is helper member to avoid unnecessary instance
        /// building for each NumericPar-instances.
        /// </summary>
        [NonSerialized()]
        private static readonly Comparer<T> comparer = Comparer<T>.Default;

        /// <summary>
        /// Backing field is written directly by the constructor, so the default value is stored
        /// even when it lies outside MinValue..MaxValue.
        /// </summary>
        private T value;
        /// <summary>
        /// Current value of the paramater.
        /// </summary>
        public T Value
        {
            get
            {
                return value;
            }
            // Out-of-range input is clamped, not rejected. With MinValue 0 and MaxValue 10,
            // setting 15 stores 10 and setting -3 stores 0.
            set
            {
                // if maxValue != minValue, lets check if given value is within the range
                if (comparer.Compare(MinValue, MaxValue) != 0)
                {
                    if (comparer.Compare(value, MaxValue) > 0)
                    {
                        this.value = MaxValue;
                        return;
                    }
                    else if (comparer.Compare(value, MinValue) < 0)
                    {
                        this.value = MinValue;
                        return;
                    }
                }

                // Reached when the value is in range or when MinValue equals MaxValue, which turns
                // off all limits. With both at 0, setting 15 stores 15.
                this.value = value;
            }
        }

        /// <summary>
        /// The default value of the parameter. This value cannot be changed
        /// outside the class.
        /// </summary>
        [XmlIgnore()]
        public T DefaultValue { get; private set; }

        /// <summary>
        /// Lowest value parameter can hold. If same as <see cref="MaxValue"/>,
        /// value can hold any fitting value.
        /// </summary>
        [XmlIgnore()]
        public T MinValue { get; private set; }

        /// <summary>
        /// Highest value parameter can hold. If same as <see cref="MinValue"/>,
        /// value can hold any fitting value.
        /// </summary>
        [XmlIgnore()]
        public T MaxValue { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="defaultValue">Default value of the parameter.</param>
        /// <param name="minValue">Lowest value parameter can hold.</param>
        /// <param name="maxValue">Highest value parameter can hold.</param>
        /// <param name="userLevel">Minimum desired user level to set this parameter.</param>
        public NumericPar(T defaultValue, T minValue, T maxValue, int userLevel) : base(userLevel)
        {
            // DefaultValue is set through the private setter and value bypasses Value, so no
            // clamping runs here; limits apply only to later assignments.
            value = DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        /// <summary>
        /// Constructor with user level by default.
        /// </summary>
        /// <param name="defaultValue">Default value of the parameter.</param>
        /// <param name="minValue">Lowest value parameter can hold.</param>
        /// <param name="maxValue">Highest value parameter can hold.</param>
        public NumericPar(T defaultValue, T minValue, T maxValue) : this(defaultValue, minValue, maxValue, -1) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        public NumericPar() : base() { }

        /// <summary>
        /// Sets parameter to default value;
        /// </summary>
        public override void SetToDefault()
        {
            // Goes through the clamping setter, so a default outside the limits ends up clamped
            // after a reset.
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
            // Unboxing cast needs a boxed T exactly; a boxed int passed to a NumericPar<double>
            // throws InvalidCastException.
            Value = (T)value;
        }
    }
}
