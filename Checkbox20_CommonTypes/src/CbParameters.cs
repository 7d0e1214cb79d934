/*
 * Holds the device's configuration as one shared instance of numeric and string parameter objects,
 * kept in the file named by CbCommon.GetParameterFilename. GetInstance creates it lazily through
 * Init. Init makes the runtime directory, writes a default file if none exists and then loads the
 * file, so a first start and a later start both end with values read from disk. The static and
 * instance helpers turn the raw Int16 values into what callers use: per-duty (ESZ 1–4) drawback
 * and safety-squad flags, duty times in seconds or minutes, the pressure-unit text and an
 * OperationParameter snapshot.
 */
using Syvetra.Tools;

namespace Checkbox20_CommonTypes;

/// <summary>
/// Every on/off check in this class compares a numeric Value against 1, so any other stored value
/// counts as off.
/// </summary>
[Serializable]
public class CbParameters : TTPar
{
    /// <summary>
    /// Assigned only by GetInstance and never cleared, so once set every caller shares this object.
    /// ReloadParameter refreshes it in place rather than replacing it.
    /// </summary>
    private static CbParameters? _instance;

    #region Properties
    /// <summary>
    /// These initializer values are what a new CbParameters holds before SetToDefault or
    /// LoadFromFile run on it. The fallback instance that GetInstance builds after a failed Init
    /// keeps exactly these values.
    /// </summary>
    public CbNumericPar<Int16> EINSATZ_T_1 { get; set; } = new CbNumericPar<Int16>(1, 30, 0, 240, 1);
    public CbNumericPar<Int16> EINSATZ_T_2 { get; set; } = new CbNumericPar<Int16>(2, 60, 0, 240, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_1_ESZ_1 { get; set; } = new CbNumericPar<Int16>(3, 33, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_2_ESZ_1 { get; set; } = new CbNumericPar<Int16>(4, 66, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_IV_BEREIT { get; set; } = new CbNumericPar<Int16>(5, 5, 0, 60, 1);
    public CbNumericPar<Int16> ALARM_IV_UEBERZEIT { get; set; } = new CbNumericPar<Int16>(6, 5, 0, 60, 1);
    public CbNumericPar<Int16> MIN_ANZ_TRP_MEMBER { get; set; } = new CbNumericPar<Int16>(7, 2, 2, 6, 1);
    public CbNumericPar<Int16> MAX_ANZ_TRP_MEMBER { get; set; } = new CbNumericPar<Int16>(8, 3, 2, 99, 1);
    /// <summary>
    /// EINSATZ_T_1 to _4 are treated as minutes: GetSelectedDutyTime multiplies them by 60, and
    /// GetAvailableDutyTimes returns them unconverted and leaves out any that are 0.
    /// </summary>
    public CbNumericPar<Int16> EINSATZ_T_3 { get; set; } = new CbNumericPar<Int16>(10, 20, 0, 240, 1);
    public CbNumericPar<Int16> CHANGE_ESZ_ENABLE { get; set; } = new CbNumericPar<Int16>(11, 1, 0, 1, 1);
    public CbNumericPar<Int16> TRP_ENTRY_TIME { get; set; } = new CbNumericPar<Int16>(12, 2, 1, 650, 1);
    public CbNumericPar<Int16> TRP_INFO_TIMEOUT { get; set; } = new CbNumericPar<Int16>(13, 6, 1, 650, 1);
    public CbNumericPar<Int16> PRESS_AIR_BOTTLE_TYP_1 { get; set; } = new CbNumericPar<Int16>(14, 0, 0, 2, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_3_ESZ_1 { get; set; } = new CbNumericPar<Int16>(15, 0, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_4_ESZ_1 { get; set; } = new CbNumericPar<Int16>(16, 0, 0, 100, 1);
    public CbNumericPar<Int16> EINSATZ_T_4 { get; set; } = new CbNumericPar<Int16>(17, 240, 0, 240, 1);
    public CbNumericPar<Int16> FUNCTION_TIMEOUT { get; set; } = new CbNumericPar<Int16>(26, 10, 5, 60, 1);
    public CbNumericPar<Int16> TRP_CURSOR_POS { get; set; } = new CbNumericPar<Int16>(37, 0, 0, 2, 1);
    /// <summary>
    /// The four DRAWBACK_MODE_ESZ_n flags are read both by IsDrawbackEnabled and by
    /// GetOperationParameter. Only the value 1 enables them.
    /// </summary>
    public CbNumericPar<Int16> DRAWBACK_MODE_ESZ_1 { get; set; } = new CbNumericPar<Int16>(41, 0, 0, 1, 1);
    public CbNumericPar<Int16> SAFE_RESERVE_PRESSURE { get; set; } = new CbNumericPar<Int16>(42, 10, 0, 2500, 1);
    public CbNumericPar<Int16> PERCENT_MODE { get; set; } = new CbNumericPar<Int16>(45, 0, 0, 1, 1);
    public CbNumericPar<Int16> RES_PERCENT { get; set; } = new CbNumericPar<Int16>(46, 0, 0, 99, 1);
    public CbNumericPar<Int16> FIRST_ALARM_4_ESZ { get; set; } = new CbNumericPar<Int16>(47, 0, 0, 240, 1);
    public CbNumericPar<Int16> ALARM_4_ESZ_INT { get; set; } = new CbNumericPar<Int16>(48, 0, 0, 240, 1);
    public CbNumericPar<Int16> PRESS_AIR_BOTTLE_TYP_2 { get; set; } = new CbNumericPar<Int16>(49, 0, 0, 2, 1);
    public CbNumericPar<Int16> PRESS_AIR_BOTTLE_TYP_3 { get; set; } = new CbNumericPar<Int16>(53, 0, 0, 2, 1);
    public CbNumericPar<Int16> PRESS_AIR_BOTTLE_TYP_4 { get; set; } = new CbNumericPar<Int16>(54, 0, 0, 2, 1);
    public CbNumericPar<Int16> EXPIRY_ENABLE { get; set; } = new CbNumericPar<Int16>(55, 1, 0, 1, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_1_ESZ_2 { get; set; } = new CbNumericPar<Int16>(57, 33, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_2_ESZ_2 { get; set; } = new CbNumericPar<Int16>(58, 66, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_3_ESZ_2 { get; set; } = new CbNumericPar<Int16>(59, 0, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_4_ESZ_2 { get; set; } = new CbNumericPar<Int16>(60, 0, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_1_ESZ_3 { get; set; } = new CbNumericPar<Int16>(61, 33, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_2_ESZ_3 { get; set; } = new CbNumericPar<Int16>(62, 66, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_3_ESZ_3 { get; set; } = new CbNumericPar<Int16>(63, 0, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_4_ESZ_3 { get; set; } = new CbNumericPar<Int16>(64, 0, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_1_ESZ_4 { get; set; } = new CbNumericPar<Int16>(65, 33, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_2_ESZ_4 { get; set; } = new CbNumericPar<Int16>(66, 66, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_3_ESZ_4 { get; set; } = new CbNumericPar<Int16>(67, 0, 0, 100, 1);
    public CbNumericPar<Int16> ALARM_GRENZE_4_ESZ_4 { get; set; } = new CbNumericPar<Int16>(68, 0, 0, 100, 1);
    public CbNumericPar<Int16> DRAWBACK_MODE_ESZ_2 { get; set; } = new CbNumericPar<Int16>(69, 0, 0, 1, 1);
    public CbNumericPar<Int16> DRAWBACK_MODE_ESZ_3 { get; set; } = new CbNumericPar<Int16>(70, 0, 0, 1, 1);
    public CbNumericPar<Int16> DRAWBACK_MODE_ESZ_4 { get; set; } = new CbNumericPar<Int16>(71, 0, 0, 1, 1);
    public CbNumericPar<Int16> MAX_TRP_COUNT { get; set; } = new CbNumericPar<Int16>(72, 6, 1, 64, 1);
    public CbNumericPar<Int16> PRESS_SCALABLE { get; set; } = new CbNumericPar<Int16>(73, 10, 0, 100, 1);
    public CbNumericPar<Int16> PRESS_START_DETECTION { get; set; } = new CbNumericPar<Int16>(74, 0, 0, 2, 1);
    public CbNumericPar<Int16> PRESS_END_DETECTION { get; set; } = new CbNumericPar<Int16>(75, 0, 0, 2, 1);
    public CbNumericPar<Int16> PRESS_CHANGE_STEP { get; set; } = new CbNumericPar<Int16>(76, 10, 1, 100, 1);
    public CbNumericPar<Int16> PRESS_HI_TUNING { get; set; } = new CbNumericPar<Int16>(77, 10, 0, 30, 1);
    public CbNumericPar<Int16> PRESS_LO_TUNING { get; set; } = new CbNumericPar<Int16>(78, 10, 0, 30, 1);
    /// <summary>
    /// A value of 0 gives "bar" in GetPressureUnitString, and 1, the only other value in range,
    /// gives "psi".
    /// </summary>
    public CbNumericPar<Int16> PRESSURE_UNIT { get; set; } = new CbNumericPar<Int16>(79, 0, 0, 1, 1);
    public CbNumericPar<Int16> PRESS_AIR_BOTTLE_1 { get; set; } = new CbNumericPar<Int16>(80, 200, 50, 9999, 1);
    public CbNumericPar<Int16> PRESS_AIR_BOTTLE_2 { get; set; } = new CbNumericPar<Int16>(81, 300, 50, 9999, 1);
    public CbNumericPar<Int16> RESERVE_PRESSURE { get; set; } = new CbNumericPar<Int16>(82, 50, 10, 9999, 1);
    public CbNumericPar<Int16> BOS_TALLY_SUPPORT { get; set; } = new CbNumericPar<Int16>(87, 0, 0, 1, 1);
    public CbNumericPar<Int16> LOCK_CHECKBOX { get; set; } = new CbNumericPar<Int16>(88, 0, 0, 255, 10);
    public CbNumericPar<Int16> STRUPP_REVERT_ENABLE { get; set; } = new CbNumericPar<Int16>(89, 1, 0, 1, 1);
    public CbNumericPar<Int16> EnableEquipmentSelection { get; set; } = new CbNumericPar<Int16>(93, 1, 0, 1, 1);
    public CbStringPar FireDepartmentName { get; set; } = new CbStringPar(94, "Feuerwehrname", 0, 1);
    public CbNumericPar<UInt16> SerialNumber { get; set; } = new CbNumericPar<UInt16>(95, 65535, 0, 65535, 7);
    public CbNumericPar<Int16> Standby { get; set; } = new CbNumericPar<Int16>(99, 300, 60, 3000, 7);
    public CbNumericPar<Int16> DisplayBrightness { get; set; } = new CbNumericPar<Int16>(100, 5, 0, 10, 1);
    public CbNumericPar<Int16> EnableWifi { get; set; } = new CbNumericPar<Int16>(101, 1, 0, 1, 1);
    public CbNumericPar<Int16> EnableBluetooth { get; set; } = new CbNumericPar<Int16>(102, 1, 0, 1, 1);
    public CbNumericPar<Int16> DisplayAutoBrightness { get; set; } = new CbNumericPar<Int16>(103, 0, 0, 1, 1);
    public CbNumericPar<Int16> LanguageId { get; set; } = new CbNumericPar<Int16>(106, 0, 0, 7, 7);
    public CbNumericPar<Int16> BatterieAlarmLevel { get; set; } = new CbNumericPar<Int16>(107, 30, 10, 100, 7);
    public CbNumericPar<Int16> SafetySquadRequired { get; set; } = new CbNumericPar<Int16>(109, 1, 0, 1, 1);
    public CbNumericPar<Int16> MinimalSwitchToStandbyPressureAirtank1 { get; set; } = new CbNumericPar<Int16>(110, 100, 0, 300, 1);
    public CbNumericPar<Int16> MinimalSwitchToStandbyPressureAirtank2 { get; set; } = new CbNumericPar<Int16>(111, 100, 0, 300, 1);
    /// <summary>
    /// These four flags are read by IsAdditionalSafetySquadRequired, selected by duty number 1–4.
    /// </summary>
    public CbNumericPar<Int16> AdditionalSafetySquadRequiredForESZ1 { get; set; } = new CbNumericPar<Int16>(114, 0, 0, 1, 1);
    public CbNumericPar<Int16> AdditionalSafetySquadRequiredForESZ2 { get; set; } = new CbNumericPar<Int16>(115, 0, 0, 1, 1);
    public CbNumericPar<Int16> AdditionalSafetySquadRequiredForESZ3 { get; set; } = new CbNumericPar<Int16>(116, 0, 0, 1, 1);
    public CbNumericPar<Int16> AdditionalSafetySquadRequiredForESZ4 { get; set; } = new CbNumericPar<Int16>(117, 0, 0, 1, 1);
    public CbNumericPar<Int16> SuccessBlinkEnable { get; set; } = new CbNumericPar<Int16>(119, 0, 0, 1, 1);
    public CbNumericPar<Int16> OperationEndPiepsEnable { get; set; } = new CbNumericPar<Int16>(120, 0, 0, 1, 1);
    public CbNumericPar<Int16> LogoutTimeoutTime { get; set; } = new CbNumericPar<Int16>(121, 300, 0, 28800, 1);
    public CbNumericPar<Int16> RemainAlarmLevelsInDrawbackMode { get; set; } = new CbNumericPar<Int16>(122, 1, 0, 1, 1);
    public CbNumericPar<Int16> TuneOnDrawback { get; set; } = new CbNumericPar<Int16>(123, 0, 0, 1, 1);
    #endregion

    /// <summary>
    /// Returns null instead of throwing when any step fails (directory creation, writing the file
    /// or loading it), after logging the exception. GetInstance then substitutes an instance that
    /// was never loaded.
    /// </summary>
    static CbParameters? Init()
    {
        try
        {
            CbLogger.Debug(typeof(CbParameters), "Start parameter init");

            var parameterInstance = new CbParameters();

            // The directory must exist before UpdateParameters saves the default file into it.
            if (!Directory.Exists(CbCommon.RuntimeDirectory))
                Directory.CreateDirectory(CbCommon.RuntimeDirectory);

            // On a first start the default values are written out first, so the load below always
            // has a file to read. An existing file is loaded as it is, without resetting to
            // defaults.
            if (!File.Exists(CbCommon.GetParameterFilename))
            {
                CbLogger.Debug(typeof(CbParameters), "Create parameter file...");
                parameterInstance.SetToDefault();
                parameterInstance.UpdateParameters();
            }

            CbLogger.Debug(typeof(CbParameters), "Load parameter file...");
            parameterInstance.LoadFromFile(CbCommon.GetParameterFilename);

            return parameterInstance;
        }
        catch (Exception ex)
        {
            CbLogger.Error(typeof(CbParameters), "Exception during parmater init occurred!", ex);
        }
        return null;
    }

    /// <summary>
    /// Init runs at most once. If it returns null, the next line stores a new instance that holds
    /// only the initializer values, and every later call returns that instance without trying the
    /// file again.
    /// </summary>
    public static CbParameters GetInstance()
    {
        _instance ??= Init();
        _instance ??= new CbParameters();
        return _instance;
    }
    /// <summary>
    /// Writes the current in-memory values to the parameter file. Unlike ReloadParameter it catches
    /// nothing, so a failed write reaches the caller, and during Init it makes Init return null.
    /// </summary>
    public void UpdateParameters()
    {
        CbLogger.Debug(typeof(CbParameters), "Update parameter file...");
        SaveToFile(CbCommon.GetParameterFilename);
        CbLogger.Debug(typeof(CbParameters), "Update parameter completed");
    }

    /// <summary>
    /// Reads the file into this same object, so references that callers already hold see the new
    /// values. A failure is only logged, and the caller gets no sign that the reload failed.
    /// </summary>
    public void ReloadParameter()
    {
        try
        {
            CbLogger.Debug(typeof(CbParameters), "Parameter reloading...");
            LoadFromFile(CbCommon.GetParameterFilename);
            CbLogger.Debug(typeof(CbParameters), "Parameter reloading completed");
        }
        catch(Exception ex)
        {
            CbLogger.Error(typeof(CbParameters), "Exception during parmater reloading occurred!", ex);
        }
    }

    /// <summary>
    /// Always reads the singleton, and duty numbers outside 1–4 give false. Example: dutyNr 2 with
    /// DRAWBACK_MODE_ESZ_2 at its initializer value 0 gives false.
    /// </summary>
    public static bool IsDrawbackEnabled(int dutyNr)
    {
        var parameters = GetInstance();
        return dutyNr switch
        {
            1 => parameters.DRAWBACK_MODE_ESZ_1.Value == 1,
            2 => parameters.DRAWBACK_MODE_ESZ_2.Value == 1,
            3 => parameters.DRAWBACK_MODE_ESZ_3.Value == 1,
            4 => parameters.DRAWBACK_MODE_ESZ_4.Value == 1,
            _ => false
        };
    }

    /// <summary>
    /// Converts the stored minutes into seconds. A duty number outside 1–4 leaves time at 0 and
    /// returns 0. Example: duty 2 with its initializer value 60 returns 3600, and duty 5 returns 0.
    /// </summary>
    public static int GetSelectedDutyTime(int selectedDutyNr)
    {
        int time = 0;
        var parameters = GetInstance();
        switch (selectedDutyNr)
        {
            case 1:
                time = parameters.EINSATZ_T_1.Value;
                break;
            case 2:
                time = parameters.EINSATZ_T_2.Value;
                break;
            case 3:
                time = parameters.EINSATZ_T_3.Value;
                break;
            case 4:
                time = parameters.EINSATZ_T_4.Value;
                break;
        }
        return time*60;// in seconds
    }

    /// <summary>
    /// Keys are the duty numbers 1–4 and values are the stored minutes, not converted to seconds.
    /// Duties whose time is 0 are left out, so with all four at 0 the result is empty. Although
    /// this is an instance method, it reads the singleton through GetInstance rather than this.
    /// With the initializer values it yields {1:30, 2:60, 3:20, 4:240}.
    /// </summary>
    public Dictionary<int, int> GetAvailableDutyTimes()
    {
        Dictionary<int, int> dict = new();
        if (GetInstance().EINSATZ_T_1.Value > 0)
        {
            dict.Add(1, GetInstance().EINSATZ_T_1.Value);
        }
        if (GetInstance().EINSATZ_T_2.Value > 0)
        {
            dict.Add(2, GetInstance().EINSATZ_T_2.Value);
        }
        if (GetInstance().EINSATZ_T_3.Value > 0)
        {
            dict.Add(3, GetInstance().EINSATZ_T_3.Value);
        }
        if (GetInstance().EINSATZ_T_4.Value > 0)
        {
            dict.Add(4, GetInstance().EINSATZ_T_4.Value);
        }
        return dict;
    }

    public string GetPressureUnitString()
    {
        // Reads this instance, not the singleton. Any value other than 0 yields "psi", and this
        // text is also copied into OperationParameter.PressureUnit.
        return this.PRESSURE_UNIT.Value == 0 ? "bar" : "psi";
    }

    /// <summary>
    /// Like GetAvailableDutyTimes, it reads the singleton rather than this. Duty numbers outside
    /// 1–4 give false.
    /// </summary>
    public bool IsAdditionalSafetySquadRequired(int dutyNr)
    {
        var parameters = GetInstance();
        return dutyNr switch
        {
            1 => parameters.AdditionalSafetySquadRequiredForESZ1.Value == 1,
            2 => parameters.AdditionalSafetySquadRequiredForESZ2.Value == 1,
            3 => parameters.AdditionalSafetySquadRequiredForESZ3.Value == 1,
            4 => parameters.AdditionalSafetySquadRequiredForESZ4.Value == 1,
            _ => false
        };
    }

    /// <summary>
    /// Builds a snapshot from this instance. The arguments are positional and must follow the exact
    /// order of OperationParameter's long constructor, where ALARM_GRENZE_k_ESZ_n becomes
    /// AlarmLevelkOfDutTimen. Int16 values widen to int without loss, and flags become true only
    /// for the value 1. Later changes to these parameters do not reach an OperationParameter that
    /// was already built.
    /// </summary>
    public OperationParameter GetOperationParameter()
    {
        return new OperationParameter(
            (int) MIN_ANZ_TRP_MEMBER.Value,
            (int) ALARM_IV_BEREIT.Value,
            (int) ALARM_IV_UEBERZEIT.Value,
            GetPressureUnitString(),
            this.PERCENT_MODE.Value == 1,
            this.DRAWBACK_MODE_ESZ_1.Value == 1,
            this.DRAWBACK_MODE_ESZ_2.Value == 1,
            this.DRAWBACK_MODE_ESZ_3.Value == 1,
            this.DRAWBACK_MODE_ESZ_4.Value == 1,
            (int) ALARM_GRENZE_1_ESZ_1.Value,
            (int) ALARM_GRENZE_2_ESZ_1.Value,
            (int) ALARM_GRENZE_3_ESZ_1.Value,
            (int) ALARM_GRENZE_4_ESZ_1.Value,
            (int) ALARM_GRENZE_1_ESZ_2.Value,
            (int) ALARM_GRENZE_2_ESZ_2.Value,
            (int) ALARM_GRENZE_3_ESZ_2.Value,
            (int) ALARM_GRENZE_4_ESZ_2.Value,
            (int) ALARM_GRENZE_1_ESZ_3.Value,
            (int) ALARM_GRENZE_2_ESZ_3.Value,
            (int) ALARM_GRENZE_3_ESZ_3.Value,
            (int) ALARM_GRENZE_4_ESZ_3.Value,
            (int) ALARM_GRENZE_1_ESZ_4.Value,
            (int) ALARM_GRENZE_2_ESZ_4.Value,
            (int) ALARM_GRENZE_3_ESZ_4.Value,
            (int) ALARM_GRENZE_4_ESZ_4.Value,
            (int)this.LogoutTimeoutTime.Value,
            this.RemainAlarmLevelsInDrawbackMode.Value == 1
            );
    }
}
