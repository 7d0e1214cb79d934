using System.Collections.Generic;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench.ViewModels
{
    /// <summary>
    /// Data context of AttributePopertiesWindow: the Checkbox 2.0 attribute being edited, or a
    /// new one when the add tile was clicked (null).
    /// </summary>
    public class Cbx20AttributeViewModel : ViewModelBase
    {
        public Cbx20Attribute Attribute { get; private set; }

        public Cbx20AttributeViewModel(Cbx20Attribute attribute)
        {
            if (attribute == null)
            {
                // Defaults of a new tile attribute, as the standard attributes are made.
                attribute = new Cbx20Attribute()
                {
                    Type = AttributType.List,
                    IsEnabled = true,
                    IsEditable = true,
                    IsOnetime = false,
                    ViewPosition = AttributViewPosition.None,
                    Scope = AttributeScope.Operation,
                    Presence = AttributePresence.DuringOperation,
                    WizardTriggerTransition = AttributWizardTriggerTransition.FromStandbyToOperation,
                    ListTexts = new List<Cbx20AttributeListText>()
                };
            }
            else if (attribute.ListTexts == null)
            {
                attribute.ListTexts = new List<Cbx20AttributeListText>();
            }
            Attribute = attribute;
        }
    }
}
