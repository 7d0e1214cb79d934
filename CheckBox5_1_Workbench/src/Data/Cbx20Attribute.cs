/*
 * Entity classes for stored attributes, mapped by [Table] to two tables: one holds the attribute's
 * settings and value range, the other holds single list texts with an id. Five enum-valued
 * properties on Cbx20Attribute have no columns of their own; each reads and writes an int backing
 * property that is the real column. ListTexts links an attribute to its texts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Table("Cbx20AttributeListText")]
    public class Cbx20AttributeListText
    {
        /// <summary>
        /// Named Id, so Entity Framework's naming convention takes it as the key without a [Key]
        /// attribute.
        /// </summary>
        public int Id { get; set; }
        public string Text { get; set; }

        public Cbx20AttributeListText()
        {
        }
    }
    [Table("Cbx20Attribute")]
    public class Cbx20Attribute
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Backing ints are the mapped columns; each [NotMapped] enum only casts them, so the enum
        /// numbering is part of the stored format.
        /// </summary>
        public int TypeBackfield { get; set; }
        /// <summary>
        /// The cast does no range check, so a stored int with no matching AttributType member comes
        /// back as an undefined enum value, not an error; the same holds for the four other enum
        /// properties below.
        /// </summary>
        [NotMapped]
        public AttributType Type { get => (AttributType)TypeBackfield; set => TypeBackfield = (int)value; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public bool IsEditable { get; set; }
        public bool IsOnetime { get; set; }
        /// <summary>
        /// The class puts no relation between MinValue, InitialValue, MaxValue and ValueSteps; any
        /// range rule has to be kept by the code that fills them.
        /// </summary>
        public int MinValue { get; set; }
        public int InitialValue { get; set; }
        public int MaxValue { get; set; }
        public int ValueSteps { get; set; }
        public int ScopeBackfield { get; set; }
        [NotMapped]
        public AttributeScope Scope { get => (AttributeScope)ScopeBackfield; set => ScopeBackfield = (int)value; }
        public int PresenceBackfield { get; set; }
        [NotMapped]
        public AttributePresence Presence { get => (AttributePresence)PresenceBackfield; set => PresenceBackfield = (int)value; }
        public int ViewPositionBackfield { get; set; }
        [NotMapped]
        public AttributViewPosition ViewPosition { get => (AttributViewPosition)ViewPositionBackfield; set => ViewPositionBackfield = (int)value; }
        public int WizardTriggerTransitionBackfield { get; set; }
        [NotMapped]
        public AttributWizardTriggerTransition WizardTriggerTransition { get => (AttributWizardTriggerTransition)WizardTriggerTransitionBackfield; set => WizardTriggerTransitionBackfield = (int)value; }
        /// <summary>
        /// This list is not initialised, so it stays null until it is assigned or loaded.
        /// </summary>
        public List<Cbx20AttributeListText> ListTexts { get; set; }

        /// <summary>
        /// A new instance has every int at 0, so each enum property reads as the value 0 until set.
        /// </summary>
        public Cbx20Attribute()
        {
        }
    }
}
