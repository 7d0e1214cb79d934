/*
 * Attribute value kept as text; operations, troops and members each own rows of these.
 */
using System;

namespace Checkbox20_ProtocolDatabase
{
    public class CbDbAttribute
    {
        public int Id { get; set; }

        /// <summary>
        /// Plain integer column with no navigation, so EF Core does not link it to a definition
        /// row.
        /// </summary>
        public int AttributeId { get; set; }
        public String Value { get; set; }
    }
}
