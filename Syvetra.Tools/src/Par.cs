using System;
using System.Xml.Serialization;

namespace Syvetra.Tools
{
    /// <summary>
    /// Base for every parameter held by a TTPar. TTPar, ViewPar and ViewParList cast each public
    /// property except ViewParList to Par, so any other property type there throws at run time.
    /// </summary>
    [Serializable]
    public abstract class Par
    {
        /// <summary>
        /// Sets parameter to default value;
        /// </summary>
        public abstract void SetToDefault();

        /// <summary>
        /// Retruns value of this parameter.
        /// </summary>
        /// <returns>Value of this parameter.</returns>
        public abstract object GetValue();

        /// <summary>
        /// Sets value of this parameter.
        /// </summary>
        /// <param name="value">Value to set.</param>
        public abstract void SetValue(object value);

        /// <summary>
        /// Minimum desired user level to set this parameter.
        /// </summary>
        [XmlIgnore()]
        public int UserLevel { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="userLevel">Minimum desired user level to set this parameter.</param>
        public Par(int userLevel)
        {
            // UserLevel has a private setter and is ignored by XML, so it keeps the constructor
            // value; the parameterless constructor gives -1.
            UserLevel = userLevel;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public Par() : this(-1) { }
    }
}
