namespace CheckBox5_1_Workbench.Comm
{
    // Codes of the CheckBox 5.1 protocol rows and parameters as CheckboxComm reads them. The
    // values that PrintReport prints by number (action and info codes) are the ones it
    // hard-codes; the others are this program's choice.

    /// <summary>
    /// Action code of a protocol row (DbActionModel.Action).
    /// </summary>
    public enum DbActions
    {
        BeltInSet = 1,
        BeltInReset = 2,
        BeltOutSet = 3,
        Alarm = 4,
        MotionAlarm = 5,
        RemoteAlarm = 6,
        OpenRespSet = 7,
        EmergencyAlarm = 8,
        AfterProcess = 9,
        BeltOutReset = 10,
    }

    /// <summary>
    /// Info type of a protocol row (DbActionModel.Info).
    /// </summary>
    public enum DbInfoType
    {
        /// <summary>New on-duty duration, value + 128.</summary>
        COD_DATA = 1,
        PRESSURE = 2,
        BATTERIE_CHANGE = 3,
        BATTERIE_LEVEL = 4,
        /// <summary>Pressure value calculated from the duty time.</summary>
        CBX_PRES = 5,
        LED_TIME = 8,
        /// <summary>Attribute (parameter) change: low byte label number, next byte value.</summary>
        PARAM_CH = 9,
        /// <summary>Which duty-time set applies (eRMT_Wer).</summary>
        WER = 10,
        BATTERIE_LEVEL_RELOAD = 12,
        /// <summary>Final pressure: low 14 bits value, top 2 bits unit.</summary>
        PRES_FINAL = 13,
        /// <summary>Pressure drop: low 14 bits value.</summary>
        PRES_DROP = 33,
        /// <summary>Pressure drop of one member: low byte member, bits 8-21 value.</summary>
        PRES_DROP_TALLY = 34,
    }

    /// <summary>
    /// Numbers of the 5.1 device parameters that the protocol evaluation reads.
    /// </summary>
    public enum DbParameters
    {
        PRESUNIT = 1,
        PRESBELTOUTEXP = 2,
        PRESBELTOUTOB = 3,
        PRESOBEXP = 4,
        PRESOBOB = 5,
        PRESBELOW = 6,
        EXPANSION_DRAWBACK = 7,
        DELTA_BELTOUT_EXP_MODE = 8,
        DELTA_BELTOUT_OB_MODE = 9,
        DELTA_BELTIN_EXP_MODE = 10,
        DELTA_BELTIN_OB_MODE = 11,
        PRESOUTREGMA = 12,
        KALIBRDIR_VOLTSPERSTAT = 13,
        FINALPRESBAR = 80,
        PRESLIMITPSI = 81,
    }

    /// <summary>
    /// Attribute of a 5.1 parameter (DbParameterModel.Attribut).
    /// </summary>
    public enum DbAttribut
    {
        RANGE = 0,
        TIMEDIALOG = 1,
        READONLY = 2,
    }

    /// <summary>
    /// Type of a 5.1 attribute (label); the first three are the device's AttributeType values.
    /// </summary>
    public enum DbAttributType
    {
        NUMBER = 0,
        LIST = 1,
        EMAIL = 2,
        /// <summary>Selection text below a list or e-mail attribute.</summary>
        NOT_DEFINED = 3,
    }

    /// <summary>
    /// Bit numbers in the first byte of a protocol row's extended info.
    /// </summary>
    public enum ByteMasks
    {
        FINAL_X_BAR = 1,
        FINAL_X_PSI = 2,
        RIT_MODE_MASK = 3,
        UNIFIED_LOGOUT_MASK = 4,
    }

    /// <summary>
    /// Team types of the 5.1 protocol; the values are the report's team types (1 protection
    /// team, 4 ANM team).
    /// </summary>
    public enum eRMT_Team_Type
    {
        MULTI = 1,
        TAG_GENERATION = 4,
    }

    /// <summary>
    /// Value of the WER info: 1 belt out exp, 2 belt out ob, 3 belt in exp, 4 belt in ob.
    /// </summary>
    public enum eRMT_Wer
    {
        ATS_OB = 2,
    }
}
