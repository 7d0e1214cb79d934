using System.Reflection;

namespace Syvetra.Tools
{
    /// <summary>
    /// View parameter class holds basic properties of the <see cref="TTPar"/>-class.
    /// This class has been designed to use example with list views, grids etc.
    /// </summary>
    public class ViewPar
    {
        /// <summary>
        /// Enabling easy access to parameter that contains the value. To avoid
        /// unnecessary object building avery time getting the value.
        /// </summary>
        private readonly TTPar parHolder;

        /// <summary>
        /// Used to GetValue of the parameter instance and SetValue to the parameter
        /// instance without any danger of this object holding the information of this object
        /// wouldn't go out of date.
        /// Also needed to retrieve attribute information.
        /// </summary>
        private readonly PropertyInfo parProperty;

        /// <summary>
        /// Gets parameter name. If <see cref="TTParPropertyAttribute"/> is in use, name
        /// is obtained from there, else property name is used.
        /// </summary>
        public string Name
        {
            get
            {
                // Looked up on each read; with the attribute present but Name unset, null is
                // returned rather than the property name.
                TTParPropertyAttribute attr = parProperty.GetCustomAttribute<TTParPropertyAttribute>(false);
                if (attr != null)
                {
                    return attr.Name;
                }
                else
                {
                    return parProperty.Name;
                }
            }
        }

        /// <summary>
        /// Gets parameter description. If <see cref="TTParPropertyAttribute"/> is in use, description is obtained from
        /// there, else emty string is returned.
        /// </summary>
        public string Description
        {
            get
            {
                // With the attribute present but Description unset, this returns null, not an
                // empty string.
                TTParPropertyAttribute attr = parProperty.GetCustomAttribute<TTParPropertyAttribute>(false);
                if (attr != null)
                {
                    return attr.Description;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets or sets value of the parameter.
        /// </summary>
        public object Value
        {
            get
            {
                // Fetches the Par through the property on each access, so a Par replaced on the
                // holder is still seen.
                return ((Par)parProperty.GetValue(parHolder)).GetValue();
            }
            // Rules of the target parameter apply, so the stored value may be clamped or
            // truncated, and a wrong type throws InvalidCastException.
            set
            {
                ((Par)parProperty.GetValue(parHolder)).SetValue(value);
            }
        }

        /// <summary>
        /// Gets parameter itself.
        /// </summary>
        public object Parameter
        {
            // Returned as object though the type is Par, so callers must cast to reach the
            // parameter's members.
            get
            {
                return (Par)parProperty.GetValue(parHolder);
            }
        }

        /// <summary>
        /// Constructor of a ViewPar-object.
        /// </summary>
        /// <param name="parHolder">TTPar holding the data.</param>
        /// <param name="parProperty">Property of the parameter holding the data.</param>
        public ViewPar(TTPar parHolder, PropertyInfo parProperty)
        {
            // Instances from the parameterless constructor have null fields, and every member
            // except the constructors then throws.
            this.parHolder = parHolder;
            this.parProperty = parProperty;
        }

        /// <summary>
        /// Constructor for ViewPar-object.
        /// </summary>
        public ViewPar() : base() { }
    }
}
