using System;
using System.Xml.Serialization;

namespace IExport
{
    /// <summary>
    /// One timestamped event of a team, written to XML as an Action element.
    /// </summary>
    [Serializable]
    [XmlType(TypeName = "Action")]
    public class CbExportAction
    {
        public int ViewOrder;
        
        public DateTime DateTime;
        
        /// <summary>
        /// The enum itself stays out of the XML; only its number is written, via ActionNumber.
        /// </summary>
        [XmlIgnore]
        public Actions Action;

        [XmlElement(ElementName = "Action")]
        public int ActionNumber
        {
            // Writes the numeric enum value, e.g. Alarm becomes 3. The empty setter lets
            // XmlSerializer accept the property, but reading XML back never restores Action.
            get => (int) Action;
            set { }
        }

        /// <summary>
        /// Füllen, wenn Action verwendet werden soll
        /// </summary>
        public string Value;

        /// <summary>
        /// Füllen, wenn Action MemberPressureChanged verwendet werden soll
        /// </summary>
        public int MemberId;
    }
}
