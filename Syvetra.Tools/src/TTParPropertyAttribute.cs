using System;

namespace Syvetra.Tools
{
    /// <summary>
    /// TTPar-property implementation to provide humanly appropriate naming and documentation
    /// for the TTPar-inherited classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class TTParPropertyAttribute : Attribute
    {
        /// <summary>
        /// Humanly appropriate name of the parameter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description of the parameter.
        /// </summary>
        public string Description { get; set; }
    }
}
