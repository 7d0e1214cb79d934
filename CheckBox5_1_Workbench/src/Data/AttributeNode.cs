using System.Collections.Generic;
using System.Linq;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// One level of a protocol's attribute tree (operation, troop, member): its own attributes
    /// and the levels below it.
    /// </summary>
    public class AttributeNode
    {
        public string Name { get; set; }
        public List<AttributeNode> Children { get; set; } = new List<AttributeNode>();
        public List<AttributeItem> DataItems { get; set; } = new List<AttributeItem>();
        /// <summary>
        /// What the tree shows below this level: its own attributes, then the levels below it.
        /// </summary>
        public IEnumerable<object> Items { get { return DataItems.Cast<object>().Concat(Children); } }

        public AttributeNode(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// One stored attribute value shown in the attribute tree.
    /// </summary>
    public class AttributeItem
    {
        public DbProtocolAttributesModel Attribute { get; private set; }
        public string Name { get { return Attribute.Name; } }
        /// <summary>
        /// Edited in the protocol's attribute tree; the change is saved with the protocol.
        /// </summary>
        public string Value
        {
            get { return Attribute.Value; }
            set
            {
                Attribute.Value = value;
                Attribute.IsModified = true;
            }
        }

        public AttributeItem(DbProtocolAttributesModel attribute)
        {
            Attribute = attribute;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", Name, Value);
        }
    }
}
