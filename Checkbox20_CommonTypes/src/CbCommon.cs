/*
 * Holds the constants, process-wide settings, enums and helpers shared by the device app and the
 * device daemon, which talk over the listener ports below. Many enums give one number under both
 * the daemon's and the app's names, so either side can send or parse its own name and get the same
 * value. File locations are fixed strings, or are joined under RuntimeDirectory on each access.
 * The helpers compute byte checksums, run shell commands through ash and log them through
 * CbLogger, copy directory trees, map language ids to text codes and test bits.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Syvetra.Tools;

namespace Checkbox20_CommonTypes;

public static class CbCommon
{
    /// <summary>
    /// Parsed once when the class is initialised; Localhost returns this same instance, so both
    /// names give the IPv4 loopback address.
    /// </summary>
    public static readonly IPAddress LocalHostIpAddress = IPAddress.Parse("127.0.0.1");
    /// <summary>
    /// Starts as SystemStatus.Default and can be replaced by any caller; every reader of
    /// CbCommon.Status sees the latest assignment.
    /// </summary>
    public static SystemStatus Status { get; set; } = SystemStatus.Default;
    /// <summary>
    /// Both debug addresses get their defaults when the class is initialised and can be overwritten
    /// at run time.
    /// </summary>
    public static IPAddress DebugDevelopmentPcIpAddress { get; set; } = IPAddress.Parse("192.168.1.150");
    public static IPAddress DebugDeviceIpAddress { get; set; } = IPAddress.Parse("192.168.2.12");
    public static bool IsUIMonitoringEnabled { get; set; } = false;

    // Names of the device daemon (004): the app's REQ socket connects to PortDeviceListener.
    public static IPAddress Localhost => LocalHostIpAddress;
    /// <summary>
    /// A compile-time alias that takes PortDeviceListener's value, 5557, so changing that constant
    /// moves both; consts are inlined, so assemblies compiled against this one keep the old number
    /// until rebuilt.
    /// </summary>
    public const int RemoteAppInterfacePort = PortDeviceListener;

    /// <summary>
    /// These paths are literals returned on each access; RuntimeDirectory, DataBaseFilename,
    /// LogDirectory and LocationSetFile repeat the /mnt/userdata prefix rather than building on
    /// UserDataDirectory, so moving the data root means editing each of them.
    /// </summary>
    public static string UserDataDirectory => "/mnt/userdata";

    public static string UserDataTmpArchiv => "/tmp/userdata.tar";

    public static string RuntimeDirectory => "/mnt/userdata/rtdata";

    public static string DataBaseFilename => "/mnt/userdata/db/protocol.db";

    public static string LogDirectory => "/mnt/userdata/logs";

    public static string LanguageInfoFile => "/opt/Checkbox20/lang.id";

    public static string LocationSetFile => "/mnt/userdata/rtdata/location.set";

    public static string MailDirectory => "/opt/Checkbox20/mail";

    public static string TranslationsDirectory => "/opt/Checkbox20/translations";

    /// <summary>
    /// Joined with Path.Combine on every access, giving "/mnt/userdata/rtdata/parameter"; the
    /// attribute and current protocol files follow the same pattern and move with RuntimeDirectory.
    /// </summary>
    public static string GetParameterFilename => Path.Combine(RuntimeDirectory, "parameter");

    public static string GetAttributeFilename => Path.Combine(RuntimeDirectory, "attribute");

    public static string GetCurrentProtocolFilename => Path.Combine(RuntimeDirectory, "currentProtocol");


    /// <summary>
    /// The five listener ports run consecutively from 5557 to 5561.
    /// </summary>
    public const int PortDeviceListener = 5557;
    public const int PortAppKeyboardListener = 5558;
    public const int PortWifiListener = 5559;
    public const int PortMonitoringRemoteListener = 5560;
    public const int PortAppPowerInsListener = 5561;
    public const int AttributAppliedTimeout = 300;     // milliseconds
    public const int AttributAppliedLongTimeout = 1000; // milliseconds

    public const int UserDataMinSpace = 1048576; // 1 Mbyte
    public const int LogFilesCount = 100;

    /// <summary>
    /// Here and in the enums below, several names share one value, and an alias may name a member
    /// declared further down. Parsing any of the names yields the same number, but Enum.ToString or
    /// Enum.GetName on a shared value may return any of its names, so code that compares names must
    /// not assume which one appears.
    /// </summary>
    public enum GpioStatus
    {
        // device daemon (004) names
        READ_ERROR = UNKNOWN,
        /// <summary>
        /// GPIO_LOW, Low, Off and Opened all equal LOW (0); High, On and Closed equal HIGH (1);
        /// READ_ERROR and NotSupported equal UNKNOWN (2).
        /// </summary>
        GPIO_LOW = LOW,
        Low = LOW,
        High = HIGH,

        LOW = 0,
        HIGH = 1,
        UNKNOWN = 2,

        // device app (002) names: On/Off are written, Closed/Opened compared with the name the
        // daemon replies for a read
        On = HIGH,
        Off = LOW,
        Closed = HIGH,
        Opened = LOW,
        NotSupported = UNKNOWN
    }

    /// <summary>
    /// Declaration order is not value order: the quality values run from VeryBad 0 to Best 5, with
    /// 4 unused, while Unknown (10), Disabled (11) and NotAvailable (12) lie above Best, so a
    /// numeric test such as metric &gt;= Ok also accepts those three states.
    /// </summary>
    public enum WifiMetric
    {
        Unknown = 10,
        Disabled = 11,
        Best = 5,
        Super = 3,
        Ok = 2,
        Bad = 1,
        VeryBad = 0,

        // device app (002): no answer from the daemon
        NotAvailable = 12
    }

    /// <summary>
    /// ConnectDeviceName shares 5 with PlayFile and PLAY_AUDIO, so a command sent under that name
    /// carries the same number as a play request.
    /// </summary>
    public enum BluetoothCmd
    {
        // device daemon (004) names
        ON = Enable,
        OFF = Disable,
        SCAN_ON = ScanOn,
        SCAN_OFF = ScanOff,
        PLAY_AUDIO = PlayFile,

        Enable = 1,
        Disable = 2,
        ScanOn = 3,
        ScanOff = 4,
        PlayFile = 5,

        // device app (002) name: plays the prompt file named by the argument
        ConnectDeviceName = PlayFile
    }

    /// <summary>
    /// Values 3 and 4 are not assigned; ON and Start equal Enable (1), OFF and Stop equal Disable
    /// (2), while Connect and Disconnect have only their own names.
    /// </summary>
    public enum WifiCmd
    {
        // device daemon (004) names
        ON = Enable,
        OFF = Disable,

        Enable = 1,
        Disable = 2,
        Connect = 5,
        Disconnect = 6,

        // device app (002) names
        Start = Enable,
        Stop = Disable
    }

    public enum GpioDirection
    {
        IN = 0,
        OUT = 1
    }

    /// <summary>
    /// Channel numbers are not consecutive (0, 1, 8, 9), so a loop from 0 to the member count would
    /// not visit the right channels.
    /// </summary>
    public enum AdcList
    {
        AD0_UB1 = 0,
        AD1_UB2 = 1,
        AD2_TEMP = 8,
        AD3_INTENSITY = 9
    }


    /// <summary>
    /// These are the ASCII codes of the STX and ETX control characters and of the comma and
    /// semicolon separators.
    /// </summary>
    public enum Remote
    {
        STX = 0x02,
        ETX = 0x03,
        SEP_COMMA = 0x2c,
        SEP_SEMICOLON = 0x3b
    }

    /// <summary>
    /// GetRfidWithUid is its own code, 5, not an alias of GetRfid.
    /// </summary>
    public enum UartRequest
    {
        GetRfid = 0x01,
        GetNfc = 0x02,
        SetRfid = 0x03,
        SetNfc = 0x04,
        GetRfidWithUid = 0x05
    }

    /// <summary>
    /// Only four values exist, 0 to 3: Initial and LongReleased are Clicked (2), Down and DOWN are
    /// Pressed (1), and Up, UP and ShortReleased are Released (3).
    /// </summary>
    public enum KeyStatus
    {
        // device daemon (004) name: sent after every release and on each third Up/Down repeat; it
        // arrives at the app as the status that ends a hold (LongReleased).
        Initial = Clicked,

        Undefined = 0,
        Pressed = 1,
        Clicked = 2,
        Released = 3,

        // device app (002) names: the interpreter reads the daemon's Released as a short release
        // and its Clicked (004 Initial, sent after each release) as the end of a hold; the key
        // emulation and the settings menu use Down/Up
        Down = Pressed,
        DOWN = Pressed,
        Up = Released,
        UP = Released,
        ShortReleased = Released,
        LongReleased = Clicked
    }

    /// <summary>
    /// PwmList.HeadlightMainBeam is 1 (LED_PWR), while GpioList.HeadlightMainBeam further down
    /// belongs to a different enum and has the value 50; the shared name does not link them.
    /// </summary>
    public enum PwmList
    {
        // device daemon (004) names
        Display = DISP_BL,
        BuzzerFrequency = PIEPS,

        DISP_BL = 0,
        LED_PWR = 1,
        PIEPS = 2,

        // device app (002) name: LED brightness in the LED test
        HeadlightMainBeam = LED_PWR
    }

    /// <summary>
    /// Values 1 to 50 are explicit, with 10 unassigned, and the members from GetTimezonesNames to
    /// FwUpdateUsbStickAvailable count on from 50. GetKeyboardStatus, SetRfidTransponder,
    /// SetNfcTransponder and the two FwTransponder requests have no alias in either naming set.
    /// </summary>
    public enum REQ_DeviceControl
    {
        // device daemon (004) names
        GET_IO = GetIoValue,
        SET_IO = SetIoValue,
        GET_PWM = GetPwmValue,
        SET_PWM = SetPwmValue,
        GET_ADC = GetAdcValue,
        READ_RFID_TRANSPONDER = GetRfidTransponder,
        READ_NFC_TRANSPONDER = GetNfcTransponder,
        SET_BLUETOOTH_CMD = SetBluetoothCmd,
        GET_BLUETOOTH_DEVICESTATS = GetBluetoothDevices,
        SET_WIFI_CMD = SetWifiCmd,
        GET_WIFI_CONNECTION_INFO = GetWifiDeviceConnInfo,
        START_ALARM_SIGNAL = EnableAlarmSignal,
        STANDBY_MODE = SetStandbyMode,
        START_PIEPS_SIGNAL = EnablePiepsSignal,
        GET_FIRMWARE_VERSION = FwUpdateGetVersion,
        START_FIRMWARE_UPDATE = FwUpdateStart,
        GET_PROGRESS_MESSAGE = FwUpdateProgress,
        RESTART = RebootCheckbox20,
        SIGNAL_LED_BL1 = BlinkBlueLed,
        SIGNAL_LED_IC = BlinkGreenLed,
        GET_BAR_CODE_SCANNER_VALUE = GetBarcode,
        STOP_BAR_CODE_SCANNER = StopBarcodeReader,
        RUN_BAR_CODE_SCANNER = StartBarcodeReader,
        IS_BAR_CODE_SCANNER_READY = IsBarcodeReady,
        STANDBY_ALIVE = RefreshStandbyTimer,
        DISABLE_ALARMPIEPS = DisableAlarmPieps,
        WIFI_ACCESSPOINT_ENABLE = SetWifiAp,
        SPEECH_PLAY_FILE = PlaySpeechSequence,
        SPEECH_STOP_FILE = StopSpeechSequence,
        GET_WIFI_SIGNAL_METRIC = GetWifiMetrics,
        GET_BATTERY_LEVEL = GetBatteryLevel,
        GET_CHARGING_STATE = IsBatteryCharging,
        GET_REMOTE_STATUS = GetUsbConnectionStatus,
        ENABLE_REMOTE = EnableRemote,
        DISABLE_REMOTE = DisableRemote,
        SHUTDOWN = ShutdownCheckbox20,
        SIGNAL_LED_CAU_VAM = BlinkRedLed,
        SIGNAL_LED_ALL = BlinkAllLed,
        RELOAD_PARAMETER = ReloadParameter,
        ENABLE_INACTIVITY_ALARM = EnableInactivityAlarm,
        DISABLE_INACTIVITY_ALARM = DisableInactivityAlarm,
        GET_LANGUAGE_PACK_LANGUAGES = GetLanguagePackLanguageNames,
        INSTALL_LANGUAGE_PACK = InstallLanguagePack,
        GET_LANGUAGE_PACK_UPDATE_AVAILABILITY = IsLanguagePackUSBStickAvailable,
        GET_TIMEZONE_NAMES = GetTimezonesNames,
        GET_CURRENT_TIMEZONE = GetCurrentTimezoneId,
        SET_TIMEZONE = SetTimezone,
        SET_COUNTRY_CODE = SetCountryCode,
        GET_POWER_SUPPLY_STATE = GetPowerSupplyState,
        GET_BATTERY_SAFETY_OFF_FLAG = IsBatteryWarning,
        START_OPERATION_END_SIGNAL = EnableOperationEndPieps,
        START_WARNING_SIGNAL = EnableWarnPieps,
        GET_DISPLAY_BRIGHTNESS = GetDisplayBrightness,
        GET_FIRMWARE_UPDATE_AVAILABILITY = FwUpdateUsbStickAvailable,

        GetIoValue = 1,
        SetIoValue = 2,
        GetPwmValue = 3,
        SetPwmValue = 4,
        GetAdcValue = 5,
        GetRfidTransponder = 6,
        GetNfcTransponder = 7,
        SetRfidTransponder = 8,
        SetNfcTransponder = 9,
        SetBluetoothCmd = 11,
        GetBluetoothDevices = 12,
        GetKeyboardStatus = 13,
        SetWifiCmd = 14,
        GetWifiDeviceConnInfo = 15,
        EnableAlarmSignal = 16,
        SetStandbyMode = 17,
        EnablePiepsSignal = 18, // nur für Entwicklungszwecke ENABLE_WARN_PIEPS, ENABLE_OPERATION_END_PIEPS

        FwUpdateGetVersion = 19,
        FwUpdateStart = 20,
        FwUpdateProgress = 21,
        RebootCheckbox20 = 22,
        FwTransponderUpdateStart = 23,
        FwTransponderUpdating = 24,
        BlinkBlueLed = 25, // Debug only
        BlinkGreenLed = 26, // Debug only
        GetBarcode = 27,
        StopBarcodeReader = 28,
        StartBarcodeReader = 29,
        IsBarcodeReady = 30,
        RefreshStandbyTimer = 31,
        DisableAlarmPieps = 32,
        SetWifiAp = 33,
        PlaySpeechSequence = 34,
        StopSpeechSequence = 35,
        GetWifiMetrics = 36,
        GetBatteryLevel = 37, // Debug only
        IsBatteryCharging = 38, // Debug only
        GetUsbConnectionStatus = 39,
        EnableRemote = 40,
        DisableRemote = 41,
        ShutdownCheckbox20 = 42,
        BlinkRedLed = 43, // Debug only
        BlinkAllLed = 44, // Debug only
        ReloadParameter = 45,

        EnableInactivityAlarm = 46,
        DisableInactivityAlarm = 47,

        GetLanguagePackLanguageNames = 48,
        InstallLanguagePack = 49,
        IsLanguagePackUSBStickAvailable = 50,
        
        /// <summary>
        /// This member has no initialiser, so it is 51, one more than the member before it;
        /// inserting or reordering anything from here to FwUpdateUsbStickAvailable shifts the
        /// request numbers, so a new request goes after the last one or gets an explicit value.
        /// </summary>
        GetTimezonesNames,
        /// <summary>
        /// GetCurrentTimezoneId is 52 and SetTimezone is 53.
        /// </summary>
        GetCurrentTimezoneId,
        SetTimezone,
        
        /// <summary>
        /// SetCountryCode is 54, GetPowerSupplyState 55, IsBatteryWarning 56,
        /// EnableOperationEndPieps 57, EnableWarnPieps 58 and GetDisplayBrightness 59.
        /// </summary>
        SetCountryCode,
        GetPowerSupplyState,
        IsBatteryWarning,
        EnableOperationEndPieps,
        EnableWarnPieps,
        GetDisplayBrightness,
        /// <summary>
        /// FwUpdateUsbStickAvailable ends up as 60, the highest request number.
        /// </summary>
        FwUpdateUsbStickAvailable,

        // device app (002) names
        REQ_DEVICECONTROL_GET_GPIO = GetIoValue,
        REQ_DEVICECONTROL_SET_GPIO = SetIoValue,
        REQ_DEVICECONTROL_GET_PWM = GetPwmValue,
        REQ_DEVICECONTROL_SET_PWM = SetPwmValue,
        REQ_DEVICECONTROL_GET_ADC = GetAdcValue,
        REQ_DEVICECONTROL_GET_RFID_TRANSPONDER = GetRfidTransponder,
        REQ_DEVICECONTROL_GET_NFC_TRANSPONDER = GetNfcTransponder,
        REQ_DEVICECONTROL_SET_BLUETOOTH_CMD = SetBluetoothCmd,
        REQ_DEVICECONTROL_GET_BLUETOOTH_DEVICE_LIST = GetBluetoothDevices,
        REQ_DEVICECONTROL_SET_WIFI_CMD = SetWifiCmd,
        REQ_DEVICECONTROL_GET_WIFI_CONNECTION_INFO = GetWifiDeviceConnInfo,
        REQ_DEVICECONTROL_SET_ALARM = EnableAlarmSignal,
        REQ_DEVICECONTROL_SET_STANDBY_MODE = SetStandbyMode,
        REQ_DEVICECONTROL_ENABLE_PIEPS = EnablePiepsSignal,
        REQ_DEVICECONTROL_GET_FIRMWARE_VERSION = FwUpdateGetVersion,
        REQ_DEVICECONTROL_START_FIRMWARE_UPDATE = FwUpdateStart,
        REQ_DEVICECONTROL_GET_FIRMWARE_PROGRESS = FwUpdateProgress,
        REQ_DEVICECONTROL_REBOOT_DEVICE = RebootCheckbox20,
        REQ_DEVICECONTROL_BLINK_BLUE_LED = BlinkBlueLed,
        REQ_DEVICECONTROL_BLINK_GREEN_LED = BlinkGreenLed,
        REQ_DEVICECONTROL_GET_BARCODE = GetBarcode,
        REQ_DEVICECONTROL_STOP_READ_BARCODE = StopBarcodeReader,
        REQ_DEVICECONTROL_START_READ_BARCODE = StartBarcodeReader,
        REQ_DEVICECONTROL_IS_BARCODE_READY = IsBarcodeReady,
        REQ_DEVICECONTROL_SET_RESET_STANDBY_TIMER = RefreshStandbyTimer,
        REQ_DEVICECONTROL_DISABLE_ALARM_PIEPS = DisableAlarmPieps,
        REQ_DEVICECONTROL_SET_WIFI_AP = SetWifiAp,
        REQ_DEVICECONTROL_PLAY_SPEECH_SEQUENCE = PlaySpeechSequence,
        REQ_DEVICECONTROL_STOP_SPEECH_SEQUENCE = StopSpeechSequence,
        REQ_DEVICECONTROL_GET_WIFI_METRIC = GetWifiMetrics,
        REQ_DEVICECONTROL_GET_BATTERY_LEVEL = GetBatteryLevel,
        REQ_DEVICECONTROL_GET_BATTERY_CHARGING = IsBatteryCharging,
        REQ_DEVICECONTROL_GET_REMOTE_CONNECTION_STATE = GetUsbConnectionStatus,
        REQ_DEVICECONTROL_ENABLE_BARCODE_SERVER = EnableRemote,
        REQ_DEVICECONTROL_DISABLE_BARCODE_SERVER = DisableRemote,
        REQ_DEVICECONTROL_SHUT_DOWN_DEVICE = ShutdownCheckbox20,
        REQ_DEVICECONTROL_BLINK_RED_LED = BlinkRedLed,
        REQ_DEVICECONTROL_BLINK_ALL_LED = BlinkAllLed,
        REQ_DEVICECONTROL_FORCE_RELOAD_PARAMETER = ReloadParameter,
        REQ_DEVICECONTROL_ENABLE_INACTIVITY_ALARM = EnableInactivityAlarm,
        REQ_DEVICECONTROL_DISABLE_INACTIVITY_ALARM = DisableInactivityAlarm,
        REQ_DEVICECONTROL_GET_LANGUAGE_PACK_LANGUAGE_NAMES = GetLanguagePackLanguageNames,
        REQ_DEVICECONTROL_INSTALL_LANGUAGE_PACK = InstallLanguagePack,
        REQ_DEVICECONTROL_IS_LANGUAGE_PACK_USB_STICK_AVAILABLE = IsLanguagePackUSBStickAvailable,
        REQ_DEVICECONTROL_GET_TIME_ZONE_NAMES = GetTimezonesNames,
        REQ_DEVICECONTROL_GET_CURRENT_TIMEZONE_ID = GetCurrentTimezoneId,
        REQ_DEVICECONTROL_SET_TIMEZONE = SetTimezone,
        REQ_DEVICECONTROL_SET_COUNTRY_CODE = SetCountryCode,
        REQ_DEVICECONTROL_GET_POWER_SUPPLY_STATE = GetPowerSupplyState,
        REQ_DEVICECONTROL_GET_BATTERY_WARNING = IsBatteryWarning,
        REQ_DEVICECONTROL_ENABLE_OPERATION_END_PIEPS = EnableOperationEndPieps,
        REQ_DEVICECONTROL_ENABLE_WARN_PIEPS = EnableWarnPieps,
        REQ_DEVICECONTROL_GET_DISPLAY_BRIGHTNESS = GetDisplayBrightness,
        REQ_DEVICECONTROL_IS_FIRMWARE_USB_STICK_AVAILABLE = FwUpdateUsbStickAvailable,
    }

    public enum REQ_Keyboard
    {
        SendKeyEvent = 1
    }


    /// <summary>
    /// Pin values are unordered, and many names share one pin: KEY_NO (49) is also No, KEY_CANCEL,
    /// LeftKey and UsersButton5; KEY_TALLY (28) is also Tally, KEY_TRANSPONDER, RightKey,
    /// SpareInput2 and TRPKEY4; LED_BLUE (50) is also BL1_LED_1, LineGreenLed and
    /// HeadlightMainBeam.
    /// </summary>
    public enum GpioList
    {
        // device daemon (004) names
        NoGpio = NONE,
        Up = KEY_UP,
        Down = KEY_DOWN,
        Yes = KEY_OK,
        No = KEY_NO,
        Tally = KEY_TALLY,
        BuzzerEnable = PIEPS_EN,
        AlarmLed = LED_RED,
        LED_1 = LED_RED,            // request BlinkRedLed
        BL1_LED_1 = LED_BLUE,       // request BlinkBlueLed
        CHARGING_REQUEST = LED_GREEN, // request BlinkGreenLed
        ButtonGreenLed = LED_GREEN, // BlinkAllLed blinks the board's three LEDs
        LineGreenLed = LED_BLUE,
        BATT_CHRG_EN = BAT1_LOAD_NOT, // active low
        // device daemon (004) pins outside the list above; their numbers are not in the code
        // (placeholders, one meaning each).
        SC3_SEL = 140,
        FRAM_CS = 141,
        JackPowerEnable = 142,
        TestButton = 143,
        PowerEnableLedWhite = 144,
        UsbGreenLed = 145,
        UsbRedLed = 146,
        AlarmDisable = 147,
        GPIO_VBUS_OUT_EN = 148,     // USB power output, driven while WPS supplies the device

        NONE = 0,

        BAT1_LOAD_NOT = 15,
        /// <summary>
        /// KEY_WAKEUP (132), BAT2_LOAD_NOT (10) and USB_VBUS_DETECT (130) carry only their own
        /// names.
        /// </summary>
        KEY_WAKEUP = 132,
        KEY_TALLY = 28,

        BAT2_LOAD_NOT = 10,
        KEY_UP = 87,
        KEY_OK = 24,
        KEY_NO = 49,
        KEY_DOWN = 92,

        DISP_ENABLE = 4,
        PIEPS_EN = 48,
        LED_BLUE = 50,
        LED_GREEN = 29,
        LED_RED = 5,
        POWER_OFF = 12,
        DISP_RESET = 13,

        WPS_CHARGE = 34, // Watchdog for WPS (TWI - I2C)

        USB_VBUS_DETECT = 130, // 0: PowerOff, 1: USB power connected

        // device app (002) names: keys as the interpreter, the key emulation and the settings
        // menu call them; TRPKEY1..4 are the keys the tag test view reports
        KEY_CANCEL = KEY_NO,
        KEY_TRANSPONDER = KEY_TALLY,
        UpKey = KEY_UP,
        DownKey = KEY_DOWN,
        OkKey = KEY_OK,
        LeftKey = KEY_NO,
        RightKey = KEY_TALLY,
        UsersButton4 = KEY_UP,
        UsersButton3 = KEY_DOWN,
        SpareInput1 = KEY_OK,
        UsersButton5 = KEY_NO,
        SpareInput2 = KEY_TALLY,
        TRPKEY1 = KEY_UP,
        TRPKEY2 = KEY_DOWN,
        TRPKEY3 = KEY_OK,
        TRPKEY4 = KEY_TALLY,
        // the three outputs of the LED test are the board's three LEDs
        HeadlightMainBeam = LED_BLUE,
        StatusLed = LED_GREEN,
        HeadlightPower = LED_RED,
        // app-running lights set at start; their pins are not in the code (placeholders)
        DiagnosisLed = 150,
        NetworkLed = 151
    }
    
    /// <summary>
    /// USBIn is -1, the only negative value, and None is 0, so a test such as (int)line &gt; 0
    /// accepts Aux and Wps but rejects Usb.
    /// </summary>
    public enum PowerInLines
    {
        // device daemon (004) names
        Unknown = None,
        Aux = AuxIn,
        Wps = WpsIn,
        Usb = USBIn,

        None = 0,
        AuxIn = 30,
        WpsIn = 17,
        USBIn = -1,

        // device app (002) names
        AUX = AuxIn,
        WPS = WpsIn,
        USB = USBIn,
    }

    /// <summary>
    /// Ids run from 0 to 5; GetLanguageTxtId also maps 6 and 7, which have no member here.
    /// </summary>
    public enum LanguageId
    {
        German = 0,
        EnglishGb = 1,
        French = 2,
        Italian = 3,
        Slovak = 4,
        Slovene = 5
    }

    #region Bluetooth device metadata transfer structures to user application

    /// <summary>
    /// Only the four-argument constructor exists; the string.Empty initialisers run first but are
    /// always overwritten, so a null name or mac is stored as given.
    /// </summary>
    public class CbBluetoothDevice
    {
        public CbBluetoothDevice(string name, string mac, bool isPaired, bool isConnected)
        {
            Name = name;
            MAC = mac;
            IsPaired = isPaired;
            IsConnected = isConnected;
        }

        public string Name { get; set; } = string.Empty;

        public string MAC { get; set; } = string.Empty;

        public bool IsPaired { get; set; }

        public bool IsConnected { get; set; }
    }

    #endregion

    #region Keyboard metadata transfer structures to user application

    /// <summary>
    /// A new key reads as not pressed and clicked.
    /// </summary>
    public class KeyboardKey
    {
        public bool Pressed { get; set; } = false;
        public bool Clicked { get; set; } = true;
    }

    /// <summary>
    /// Each key gets its own KeyboardKey instance, so changing one key's flags leaves the others
    /// unchanged.
    /// </summary>
    public class Keyboard
    {
        public KeyboardKey Up { get; set; } = new();
        public KeyboardKey Down { get; set; } = new();
        public KeyboardKey Yes { get; set; } = new();
        public KeyboardKey No { get; set; } = new();
        public KeyboardKey Tally { get; set; } = new();
    }

    #endregion

    #region Userlevel structures to user application

    /// <summary>
    /// Levels are spaced 1, 5, 7 and 10, so ordering comparisons work on the numbers, but 2 to 4,
    /// 6, 8 and 9 have no name.
    /// </summary>
    public enum Userlevel
    {
        Customer = 1,
        Admin = 5,
        TORVEDEX = 7,
        Developer = 10
    }

    #endregion

    #region Helper functions

    /// <summary>
    ///     Calculate the checksum over a ttkvstr.
    /// </summary>
    /// <param name="kvStr">ttkvstr</param>
    /// <returns>checksum as a byte value</returns>
    public static byte GetKeyValueChecksum(TTKeyValueStr kvStr)
    {
        // Sums the characters of kvStr.ToString(): each char is cut to its low byte and the total
        // wraps modulo 256 in the default unchecked context, so "AB" gives 65 + 66 = 131 and an
        // empty string gives 0.
        byte checksum = 0;
        var sb = new StringBuilder();
        // Passing the text through a StringBuilder gives the same string as ToString itself;
        // unlike GetChecksum, nothing is subtracted afterwards.
        sb.Append(kvStr.ToString());
        var tmp = sb.ToString();
        for (var i = 0; i < tmp.Length; i++)
        {
            var c = (byte)tmp[i];
            checksum += c;
        }

        return checksum;
    }

    /// <summary>
    ///     Calculate the checksum over a stringbuilder.
    /// </summary>
    /// <param name="sb">stringbuilder</param>
    /// <returns>checksum as a byte value</returns>
    public static byte GetChecksum(StringBuilder sb)
    {
        // The same wrapping byte sum as GetKeyValueChecksum, taken over the builder's current
        // text.
        byte checksum = 0;
        var tmp = sb.ToString();
        for (var i = 0; i < tmp.Length; i++)
        {
            var c = (byte)tmp[i];
            checksum += c;
        }

        // The subtraction also wraps: "AB" gives 131 - 2 = 129, and an empty builder gives 0 - 2 =
        // 254.
        checksum -= 2; // no brackets are included. So remove.
        return checksum;
    }

    /// <summary>
    /// Runs cmd through ash -c and returns its stdout followed by its stderr; timeout is in
    /// milliseconds, 9000 by default, and applies only when waitForExit is true.
    /// </summary>
    public static string Bash(string cmd, bool waitForExit = true, int timeout = 9000)
    {
        // Only double quotes are escaped, so cmd can sit inside the quoted -c argument: echo "hi"
        // becomes -c "echo \"hi\"". Dollar signs, backticks and backslashes are still interpreted
        // by ash.
        var escapedArgs = cmd.Replace("\"", "\\\"");
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/bin/ash",
                Arguments = "-c \"" + escapedArgs + "\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        // Logged at Debug level, so the full command text appears in the log.
        CbLogger.Debug(typeof(CbCommon), $"Bash StartInfo Args: {process.StartInfo.Arguments}");
        process.Start();

        // The process is started and an empty string returned at once; neither its exit code nor
        // its output is read.
        if (!waitForExit)
            return string.Empty;

        // Both streams are drained while waiting so the child cannot block on a full pipe.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        // On timeout the exception is thrown while the child keeps running, since nothing here
        // stops it.
        if (!process.WaitForExit(timeout))
            throw new TimeoutException("Timeout during bash command: " + cmd + " occurred!");

        // Read the output and error streams separately
        var sb = new StringBuilder();

        // Read standard output
        if (process.StandardOutput != null)
        {
            // After WaitForExit(int) returns, Result still blocks until that stream reaches its
            // end.
            string? line;
            // Reading stops at end of stream; blank lines are kept.
            var outReader = new StringReader(stdoutTask.Result);
            // ReadLine strips both \n and \r\n, and every line is re-terminated with \n, so
            // "a\r\nb" becomes "a\nb\n".
            while ((line = outReader.ReadLine()) != null)
            {
                sb.Append(line);
                sb.Append('\n');
            }
        }

        // Read standard error (if available)
        if (process.StandardError != null)
        {
            string? line;
            // The stderr text is appended after all of stdout, so any interleaving is lost: stdout
            // "a" and stderr "e" give "a\ne\n".
            var errReader = new StringReader(stderrTask.Result);
            while ((line = errReader.ReadLine()) != null)
            {
                sb.Append(line);
                sb.Append('\n');
            }
        }

        var result = sb.ToString();
        CbLogger.Debug(typeof(CbCommon), $"Bash result: {result}");
        return result;
    }

    /// <summary>
    /// Unknown ids, such as -1 or 9, keep the initial "de". The six enum ids map to de, gb, fr, it,
    /// sk and si, and 6 and 7 give zh-cn and zh-tw.
    /// </summary>
    public static string GetLanguageTxtId(short id)
    {
        var sLanguageCode = "de";
        switch (id)
        {
            case (short)LanguageId.German:
                sLanguageCode = "de";
                break;
            case (short)LanguageId.EnglishGb:
                sLanguageCode = "gb";
                break;
            case (short)LanguageId.French:
                sLanguageCode = "fr";
                break;
            case (short)LanguageId.Italian:
                sLanguageCode = "it";
                break;
            case (short)LanguageId.Slovak:
                sLanguageCode = "sk";
                break;
            case (short)LanguageId.Slovene:
                sLanguageCode = "si";
                break;
            case 6:
                sLanguageCode = "zh-cn";
                break;
            case 7:
                sLanguageCode = "zh-tw";
                break;
        }

        return sLanguageCode;
    }

    /// <summary>
    /// pos counts from the least significant bit, so IsBitSet(0x05, 2) is true. Positions 8 to 31
    /// always give false for a byte, and because C# masks an int shift count to its low five bits,
    /// pos 32 acts as 0 and pos -1 as 31.
    /// </summary>
    public static bool IsBitSet(byte b, int pos)
    {
        return (b & (1 << pos)) != 0;
    }

    /// <summary>
    /// Copies the files in sourceDirName into destDirName, overwriting files of the same name and
    /// leaving extra destination files in place. With copySubDirs it recurses into each
    /// subdirectory; otherwise only the top-level files are copied.
    /// </summary>
    public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
    {
        // Get the subdirectories for the specified directory.
        var dir = new DirectoryInfo(sourceDirName);
        // Checked before anything is created, so a missing source leaves the destination
        // untouched.
        if (!dir.Exists)
            throw new DirectoryNotFoundException(
                "Source directory does not exist or could not be found: "
                + sourceDirName);

        // The subdirectory list is taken before the destination is created, so a new destDirName
        // inside the source is not copied into itself.
        var dirs = dir.GetDirectories();
        // If the destination directory doesn't exist, create it.       
        Directory.CreateDirectory(destDirName);

        // Get the files in the directory and copy them to the new location.
        var files = dir.GetFiles();
        foreach (var file in files)
        {
            var tempPath = Path.Combine(destDirName, file.Name);
            file.CopyTo(tempPath, true);
        }

        // If copying subdirectories, copy them and their contents to new location.
        if (copySubDirs)
            foreach (var subdir in dirs)
            {
                var tempPath = Path.Combine(destDirName, subdir.Name);
                // copySubDirs is passed on unchanged, so the whole tree below is copied.
                DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
            }
    }

    #endregion
}
