/*
 * Holds pressure, reserve pressure and volume values and converts them to and from a key-value
 * string, which CbxEngine embeds in recorded member actions under "selectedAirTank" and parses
 * back on replay. Both directions walk the public properties by reflection, so each property name
 * is its key and each value goes through its type converter with the invariant culture.
 */
using System.Runtime.Serialization;
using System.ComponentModel;
using Syvetra.Tools;

namespace Checkbox20.Engine
{
    /// <summary>
    /// used for save pressure values (normal pressure, pressure reserve, volume)
    /// </summary>
    [DataContract(Name = "AirTank", Namespace = "TORVEDEX.Checkbox")]
    public class AirTank
    {
        /// <summary>
        /// '#' and '+' split this string; they differ from the '|' and '~' used by the action
        /// argument string it is stored inside.
        /// </summary>
        private const char KeyValStrSepChar = '#';
        private const char KeyValStrRelationChar = '+';

        #region ---> Properties ---
        [DataMember]
        public decimal Pressure { get; set; }
        [DataMember]
        public decimal Reserve { get; set; }
        [DataMember]
        public decimal Volume { get; set; }
        #endregion

        /// <summary>
        /// default constructor for creating a instance
        /// (needed for serialization)
        /// </summary>
        public AirTank()
        { }

        #region ---> Konstructor ---
        public AirTank(string rawKvstr)
        {
            // Properties whose name is not a key in the string keep their default of zero; an
            // existing key whose text is not a valid decimal makes the converter throw.
            var air_tank = new TTKeyValueStr(KeyValStrSepChar, KeyValStrRelationChar, rawKvstr);

            // make conversion of values using reflection
            foreach (var property in GetType().GetProperties())
            {
                if (air_tank.ContainsKey(property.Name))
                {
                    var converter = TypeDescriptor.GetConverter(property.PropertyType);
                    property.SetValue(this, converter.ConvertFromInvariantString((string)air_tank[property.Name]));
                }
            }
        }
        public AirTank(decimal pressure, decimal reserve, decimal volume)
        {
            Pressure = pressure;
            Reserve = reserve;
            Volume = volume;
        }
        #endregion

        #region ---> ...KeyValueStr ---
        public string ToKeyValueStr()
        {
            var air_tank = new TTKeyValueStr(KeyValStrSepChar, KeyValStrRelationChar);
            foreach (var property in GetType().GetProperties())
            {
                // Every public property is written, so a property added to this class also adds a
                // key here and is read back by the string constructor.
                air_tank.Add(property.Name, TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(this)) ?? string.Empty);
            }
            return air_tank.ToString();
        }
        public static AirTank FromKeyValueStr(string rawKvstr)
        {
            return new AirTank(rawKvstr);
        }
        #endregion
    }
}
