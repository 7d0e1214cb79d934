/*
 * Event data for AttributeRemoved, holding the removed tile's attribute, which can be set only
 * through the constructor.
 */
using System;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.Controls
{
    public class AttributeRemoveEventArgs : EventArgs
    {
        public Cbx20Attribute Attribute { get; private set; }

        public AttributeRemoveEventArgs(Cbx20Attribute attribute)
        {
            Attribute = attribute;
        }
    }
}
