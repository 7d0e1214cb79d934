/*
 * CONN_TYPE records which protocol CommInterface connected with, and DC_REQ names the requests
 * sent through it, grouped by protocol.
 */
namespace CheckBox5_1_Workbench.Comm
{
    /// <summary>
    /// Undefined is the first member, with value 0, so it is also the default of an uninitialized
    /// field.
    /// </summary>
    enum CONN_TYPE
    {
        Undefined,

        Checkbox,
        Checkbox20,
    }

    /// <summary>
    /// All values are implicit and count up from READ_PROTOCOL at 0. Inserting a member anywhere
    /// renumbers every member after it, which changes any stored or transmitted integer.
    /// </summary>
    public enum DC_REQ
    {
        // ------------- CHECKBOX - P-Protokoll ------------------//

        READ_PROTOCOL = 0,
        READ_DEBUG,
        READ_PARAMETERS,
        READ_LOCK_STATUS,
        READ_CBSETTINGS,
        READ_DATETIME,
        READ_IEPSERVICE_SETTINGS,
        WRITE_READ_TALLY_EXPIRY,

        WRITE_FNAME,            
        WRITE_SERIAL_NR,        
        WRITE_DATE,             
        WRITE_PARAMETER,        
        EXPORT_PARAMETER,
        IMPORT_PARAMETER,
        RESET_PROTOCOL,
        DISABLE_REQ_LOCK,
        ENABLE_REQ_LOCK,

        // ------------- CHECKBOX 2.0 - C-Protokoll ------------------//

        EXPORT_PROTOCOL,
        READ_ATTRIBUTE,
        WRITE_ATTRIBUTE,
        REMOVE_ATTRIBUTE,
        REMOVE_ALL_ATTRIBUTE,
        READ_FW_VERSION,
        READ_WIFI_DEVICES,
        ENABLE_WIFI,
        DISABLE_WIFI,
        CONNECT_WIFI,
        DISCONNECT_WIFI,
        FORGET_WIFI,
        READ_DISP_SETTING,
        WRITE_DISP_SETTING,
        READ_BT_DEVICES,
        PAIR_BT,
        CONNECT_BT,
        DISCONNECT_BT,
        REMOVE_BT,
        WRITE_LANG_FILES,
        SET_HOTSPOT_PW,
        RESTORE_FACTORY_DEFAULTS,
        SET_EMAIL_ADDRESS,
        GET_EMAIL_ADDRESS,
    }
}
