namespace Checkbox20_ProtocolDatabase
{
    /// <summary>
    /// Stored as numbers and sent as numbers by the Workbench, so the values follow its
    /// enumerations; the second names are those the app uses for the same member.
    /// </summary>
    public enum AttributeType
    {
        Numeric,
        List,
        Device,
        Transponder,

        Boolean = List,
        Equipment = Device,
        Text = Device
    }

    public enum AttributeScope
    {
        Operation,
        Troop,
        Member,

        TroopMember = Member,
        USER = Member
    }

    public enum AttributePresence
    {
        DuringOperation,
        AfterOperation,

        ManualAdd = DuringOperation,
        Required = DuringOperation,
        Wizard = AfterOperation,
        AllRelevant = AfterOperation
    }

    public enum AttributeViewPosition
    {
        None,
        Header,
        Footer,
        TroopList,

        OperationScreenHeaderLeft = Header,
        OperationScreenFooterMiddle = Footer
    }

    public enum AttributeWizardTriggerTransition
    {
        None,
        FromStandbyToOperation,
        OnTroopMemberRegistration,
        OnTroopMemberUnRegistration,
        OnTroopRegistration,
        OnTroopUnRegistration
    }
}
