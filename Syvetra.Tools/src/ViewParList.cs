using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Syvetra.Tools
{
    /// <summary>
    /// Simple list class containing array of <see cref="ViewPar"/>-class to hold
    /// parameters of a <see cref="TTPar"/>-class implementation.
    /// </summary>
    public class ViewParList : IEnumerable<ViewPar>, IEnumerable
    {
        /// <summary>
        /// Array of <see cref="ViewPar"/>-instances to hold parameters.
        /// </summary>
        private readonly ViewPar[] viewPars;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parameters">Parameters to encapsulate.</param>
        public ViewParList(TTPar parameters)
        {
            // Order follows GetProperties, which reflection does not guarantee, so indexes should
            // not be assumed stable.
            PropertyInfo[] properties = parameters.GetType().GetProperties();

            List<ViewPar> viewParList = new List<ViewPar>();

            for (int i = 0; i < properties.Length; i++)
            {
                // there is a property "ViewParList" inside this class.
                // it must be skipped, otherwise there is risk
                // of throwing an exception
                if (properties[i].Name != "ViewParList")
                {
                    viewParList.Add(new ViewPar(parameters, properties[i]));
                }
            }

            // Copied to a fixed array once, so properties are not scanned again for each
            // enumeration.
            this.viewPars = viewParList.ToArray();
        }

        /// <summary>
        /// Implicitly defined member that returns enumerator to enumarate
        /// parameters in this <see cref="ViewParList"/>.
        /// </summary>
        /// <returns>Parameter enumerator.</returns>
        public ViewParEnumerator GetEnumerator()
        {
            // A fresh enumerator on each call, so separate loops do not share a position.
            return new ViewParEnumerator(viewPars);
        }

        /// <summary>
        /// Implicitly defined member that returns enumerator to enumarate
        /// parameters in this <see cref="ViewParList"/>.
        /// </summary>
        /// <returns>Parameter enumerator.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Implicitly defined member that returns enumerator to enumarate
        /// parameters in this <see cref="ViewParList"/>.
        /// </summary>
        /// <returns>Parameter enumerator.</returns>
        IEnumerator<ViewPar> IEnumerable<ViewPar>.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns <see cref="ViewPar">ViewPar</see> parameter that is placed at the given
        /// position.
        /// </summary>
        /// <param name="index">Index of the parameter to be returned.</param>
        /// <returns>Parameter at the given position.</returns>
        public ViewPar this[int index]
        {
            get
            {
                // An index outside 0..Count-1 throws IndexOutOfRangeException as a plain array
                // would.
                return viewPars[index];
            }
        }
    }
}
