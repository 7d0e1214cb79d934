/*
 * Pairs one protocol record with a list of attribute nodes; the list starts out empty rather than
 * null.
 */
using CheckBox5_1_Workbench.Data;
using System.Collections.Generic;

namespace CheckBox5_1_Workbench.Windows
{
    class EditProtocolModel
    {
        public DbProtocolModel Protocol { get; set; }
        public List<AttributeNode> AttributeNodes { get; set; } = new List<AttributeNode>();
    }
}
