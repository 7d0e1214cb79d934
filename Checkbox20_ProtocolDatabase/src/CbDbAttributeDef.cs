/*
 * Defines one kind of attribute: its type, whether its integer value may be edited or set only
 * once, its min, initial, max and step values, its scope, presence, view position and wizard
 * transition, and its list texts. EF Core stores the enum properties as integers. It maps
 * ListTexts as a one-to-many link by adding a key column to the text rows.
 */
using System.Collections.Generic;

namespace Checkbox20_ProtocolDatabase
{
    public class CbDbAttributeDef
    {
        public int Id { get; set; }   
        public AttributeType Type { get; set; }
        public string Name { get; set; }
        public bool IsEditable { get; set; }
        public bool IsOnetime { get; set; }
        public int MinValue { get; set; }
        public int InitialValue { get; set; }
        public int MaxValue { get; set; }
        public int ValueSteps { get; set; }
        public AttributeScope Scope { get; set; }
        public AttributePresence Presence { get; set; }
        public AttributeViewPosition ViewPosition { get; set; }
        public AttributeWizardTriggerTransition WizardTriggerTransition { get; set; }

        public List<CbDbAttributeDefListText> ListTexts { get; set; }
    }
}
