using System.Collections.Generic;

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
        public string Value { get { return Attribute.Value; } }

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
