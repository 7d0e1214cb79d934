/*
 * Measures the battery on a background thread and turns the readings into warnings, a shutdown,
 * charge-state flags and e-mails. StartMonitoring launches a loop that, while monitoring is
 * enabled, runs one pass every 5 seconds, or sooner when TriggerMonitoring or EnableMonitoring
 * signals the wait handle. Each pass averages two ADC channels into millivolts and maps their mean
 * onto a 0–100 percent scale whose top shrinks in the cold. The level then feeds the low, warn and
 * ok checks, the full-charge timer and the power-loss timer. PowerSupplyState is assigned from
 * outside and read by IsPowerSupplied and the log line.
 */
using Checkbox20_CommonTypes;
using Checkbox20Device;
using static Checkbox20_CommonTypes.CbCommon;


namespace Checkbox20_Device;

internal class CbBattery
{
    private const int AveragingBufferSize = 8;
    private const int BatteryMeasureInterval = 5000;
    private const int BatteryMeasureAverageWait = 10;
    private const int BatteryLogInterval = 300000;
    /// <summary>
    /// Counted in measurement passes, not milliseconds.
    /// </summary>
    private const int BatteryLogIntervalCount = 60;
    private const string BattLogFilename = "/mnt/userdata/bat.log";
    private const int BatteryLowLevel = 5;
    private const int BatteryWarnLevel = 15;
    private const int BatteryOkLevel = 25;
    /// <summary>
    /// These five values are handed unchanged to StartPiepsSignal, together with PiepsDuration.
    /// </summary>
    private const int LowestestPiepsFrequency = 480000;
    private const int LowestPiepsFrequency = 460000;
    private const int LowPiepsFrequency = 440000;
    private const int MedPiepsFrequency = 420000;
    private const int HighPiepsFrequency = 400000;
    private const int PiepsDuration = 300;
    /// <summary>
    /// Two hours after the level first reaches 100 percent, isChargingFinished is set.
    /// </summary>
    private static readonly TimeSpan Charging100PercentTimeSpan = new(2, 0, 0);
    private const int WPSChargingDisableTemperature = 35;
    private const int WPSChargingEnableTemperature = 33;
    /// <summary>
    /// Expressed in minutes (24 hours), which is how IsPowerSupplyLostWarning compares it.
    /// </summary>
    private const int BatteryDischargingTimeWarningLevel = 24 * 60;

    /// <summary>
    /// Creates the instance on the first call and returns that same instance afterwards.
    /// </summary>
    public static CbBattery GetInstance()
    {
        if (_instance == null)
        {
            _instance = new CbBattery();
        }

        return _instance;
    }

    public PowerSupplyState PowerSupplyState { get; set; }
    private static CbBattery? _instance = null;

    private AutoResetEvent measureThreadWaitHandle = new(false);

    private bool isMonitoringEnabled;
    private int actualBatteryLevel;
    private int oldBatteryLevel;
    private bool isFullLevelReached;
    private bool isChargingFinished;
    private DateTimeOffset chargingStartTimeStamp;
    private readonly CbStandbyControl _standbyControl = CbStandbyManager.AcquireStandbyControl("Battery");
    private object syncRoot = new();
    private double voltage1;
    private double voltage2;
    private double temperature;
    private bool oldChargingState;
    DateTimeOffset powerSupplyLostStartTimestamp = DateTimeOffset.Now;
    private bool wasPowerSupplied;
    private int batteryLogCounter;

    /// <summary>
    /// Pushes eight readings 10 ms apart, about 80 ms per channel, and scales the value from Get.
    /// Example: 1600 gives 1600 * 3300 / 4096 = 1289.06, times 147 / 47 = 4031.75, rounded up to
    /// 4032.
    /// </summary>
    private int GetActualBatteryVoltage(int adcNr)
    {
        AverageBuffer averageBuffer = new(AveragingBufferSize);

        for (int i = 0; i < AveragingBufferSize; i++)
        {
            averageBuffer.Push(DeviceControl.GetInstance().GetAdcValue(adcNr));
            Thread.Sleep(BatteryMeasureAverageWait);
        }

        return (int)Math.Ceiling(
            (decimal)(averageBuffer.Get() * 3300) / 4096.0M * (147.0M / 47.0M)
        );
    }

    /// <summary>
    /// The scale runs from 3000 up to a maximum of 4000 that drops below 25 °C. At 10 °C it is 4000
    /// - 15 * 12 = 3820, and at -10 °C it is 4000 - 35 * 20 = 3300. Example at 25 °C: readings 3400
    /// and 3420 average to 3410, so (410 * 100) / 1000 = 41 percent. The cast truncates the result.
    /// </summary>
    private int GetActualBatteryLevel()
    {
        int maxBatteryVoltage = 4000;
        int minBatteryVoltage = 3000;

        double temperature = DeviceControl.GetInstance().GetTemperatur();

        if (temperature < 25D && temperature >= 0D)
        {
            maxBatteryVoltage -= (int)Math.Ceiling((25D - temperature) * 12D);
        }
        else if (temperature < 0D)
        {
            maxBatteryVoltage -= (int)Math.Ceiling((25D - temperature) * 20D);
        }

        int batteryVoltageRange = maxBatteryVoltage - minBatteryVoltage;

        double actualBatteryVoltage1 = GetActualBatteryVoltage(0);
        double actualBatteryVoltage2 = GetActualBatteryVoltage(1);

        // Kept only so that LogBatteryLevel can report the raw inputs of the last measurement.
        this.temperature = temperature;
        voltage1 = actualBatteryVoltage1;
        voltage2 = actualBatteryVoltage2;

        double actualBatteryVoltage = (actualBatteryVoltage1 + actualBatteryVoltage2) / 2.0D;

        if (actualBatteryVoltage < minBatteryVoltage)
        {
            return 0;
        }
        else if (actualBatteryVoltage > maxBatteryVoltage)
        {
            return 100;
        }
        else
        {
            actualBatteryVoltage -= minBatteryVoltage;
            actualBatteryVoltage *= 100.0D;
            actualBatteryVoltage /= batteryVoltageRange;

            return (int)actualBatteryVoltage;
        }
    }

    private void LogBatteryLevel()
    {
        // Semicolon-separated fields: time, both voltages, level, temperature rounded down,
        // charging flag, USB, raw WPS and debounced WPS, each flag written as 1 or 0.
        CbLogger.Info(typeof(CbBattery), $"BatLog: {DateTime.Now:dd.MM.yyyy HH:mm:ss};{voltage1};{voltage2};{actualBatteryLevel};{(int)Math.Floor(temperature)};{(IsChargingActive() ? "1" : "0")};{(PowerSupplyState.UsbInState ? "1" : "0")};{(PowerSupplyState.WpsInState ? "1" : "0")};{(PowerSupplyState.WpsInStateDebounced ? "1" : "0")}");
    }


    private void BatteryLevelMeasureThreadMethod()
    {
        // Starting at true means no e-mail goes out for a low battery found right after start. The
        // level must first climb to 25 percent or more before a later drop sends one.
        bool lowBatterySpoken = true;

        // Until the first pass finishes, GetBatteryLevel reports 100, so no low or warn action
        // fires early.
        actualBatteryLevel = 100;
        // If power is already absent here, the 24-hour power-loss timer counts from thread start.
        powerSupplyLostStartTimestamp = DateTimeOffset.Now;
        wasPowerSupplied = IsPowerSupplied();

        while (true)
        {
            try
            {
                if (isMonitoringEnabled)
                {
                    CbLogger.Debug(typeof(CbBattery), "BatteryMeasureThread: MeasureBatteryLevel ...");

                    actualBatteryLevel = GetActualBatteryLevel();
  
                    // The counter is checked before it is incremented, so a log line is written on
                    // every 61st pass, roughly every five minutes.
                    if (batteryLogCounter++ >= BatteryLogIntervalCount)
                    {
                        batteryLogCounter = 0;
                        LogBatteryLevel();
                    }


                    // Shutdown at 5 percent or less happens only without external power;
                    // IsLowBattery itself ignores power.
                    if (IsLowBattery() && !IsPowerSupplied())
                    {
                        CbLogger.Warning(typeof(CbBattery), $"Shutting down because of too low battery level: {actualBatteryLevel} %");
                        DeviceControl.GetInstance().ShutDown();
                    }
                  
                    // Repeats on every pass while the level stays at 15 percent or less without
                    // power. The keep-alive, beep and speech therefore recur every few seconds,
                    // while the e-mail is sent once per drop.
                    if (IsWarnBattery())
                    {
                        CbLogger.Warning(typeof(CbBattery), $"Battery warning: {actualBatteryLevel}");
                        _standbyControl.KeepAlive();
                        DeviceControl.GetInstance().StartPiepsSignal(HighPiepsFrequency, PiepsDuration, MedPiepsFrequency, LowPiepsFrequency, LowestPiepsFrequency, LowestestPiepsFrequency);
                        CbSpeechPlayer.Instance.Play(SpeechCommand.LowBattery);

                        if (lowBatterySpoken == false)
                        {
                            lowBatterySpoken = true;
                            EmailSender.Instance.SendBatteryEmptyEmailAsync();
                        }
                    }
                    else if (IsBatteryOk())
                    {
                        lowBatterySpoken = false;
                    }

                    // Comparing against oldBatteryLevel catches only the transition to 100, so the
                    // two-hour timer starts once rather than restarting on every pass.
                    if (actualBatteryLevel >= 100 && oldBatteryLevel < 100)
                    {
                        CbLogger.Info(typeof(CbBattery), "Charging full level reached");
                        chargingStartTimeStamp = DateTime.Now;
                        isFullLevelReached = true;
                    }

                    if (isFullLevelReached && DateTime.Now > chargingStartTimeStamp + Charging100PercentTimeSpan)
                    {
                        isFullLevelReached = false;
                        CbLogger.Info(typeof(CbBattery), "ChargingFinished flag was set");
                        isChargingFinished = true;
                    }

                    // Any drop below 100 clears both flags, so IsChargingActive again follows the
                    // charger pin and a later return to 100 starts a new timer.
                    if (actualBatteryLevel < 100)
                    {
                        isFullLevelReached = false;
                        isChargingFinished = false;
                    }

                    oldBatteryLevel = actualBatteryLevel;

                    // Called on every pass, because the method also tracks the power edge through
                    // wasPowerSupplied.
                    if (IsPowerSupplyLostWarning())
                    {
                        EmailSender.Instance.SendBatteryWarningEmailAsync();
                    }
                }

                // Set to wait for 5 seconds to set new AD values
                measureThreadWaitHandle.WaitOne(BatteryMeasureInterval);
            }
            catch (Exception excep)
            {
                // The error is logged and the loop continues after the same wait as a pass.
                CbLogger.Error(typeof(CbBattery), excep);
                measureThreadWaitHandle.WaitOne(BatteryMeasureInterval);
            }
        }
    }

    /// <summary>
    /// Measures outside the loop and logs at once, under the same lock that GetBatteryLevel takes.
    /// </summary>
    public void MeasureBatteryLevel()
    {
        lock (syncRoot)
        {
            actualBatteryLevel = GetActualBatteryLevel();
            LogBatteryLevel();
        }
    }

    public int GetBatteryLevel()
    {
        lock (syncRoot)
        {
            return actualBatteryLevel;
        }
    }


    /// <summary>
    /// USB, AUX or the debounced WPS input count as external power. The raw WPS input does not.
    /// </summary>
    public bool IsPowerSupplied()
    {
        // USB, AUX or the debounced WPS input count as external power. The raw WPS input does not.
        return PowerSupplyState.UsbInState || PowerSupplyState.HomeState || PowerSupplyState.WpsInStateDebounced;
    }

    public bool IsBatteryOk() { return GetBatteryLevel() >= BatteryOkLevel; }

    /// <summary>
    /// Returns false whenever external power is present, whatever the level.
    /// </summary>
    public bool IsWarnBattery()
    {
        return GetBatteryLevel() <= BatteryWarnLevel && !IsPowerSupplied();
    }

    public bool IsLowBattery()
    {
        return GetBatteryLevel() <= BatteryLowLevel;
    }

    /// <summary>
    /// A falling edge of power restarts the timer. After more than 1440 continuous minutes without
    /// power it returns true and restarts the timer, so the warning repeats every further 24 hours.
    /// While power is present it returns false.
    /// </summary>
    public bool IsPowerSupplyLostWarning()
    {
        bool isPowerSupplied = IsPowerSupplied();

        if (wasPowerSupplied && !isPowerSupplied)
        {
            powerSupplyLostStartTimestamp = DateTimeOffset.Now;
        }
        wasPowerSupplied = isPowerSupplied;

        if ((DateTimeOffset.Now - powerSupplyLostStartTimestamp).TotalMinutes > BatteryDischargingTimeWarningLevel && !isPowerSupplied)
        {
            powerSupplyLostStartTimestamp = DateTimeOffset.Now;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A low charger-enable pin counts as charging. A change is logged once per transition, but the
    /// result reads false after the full-charge timer has expired even if the pin is still low.
    /// </summary>
    public bool IsChargingActive()
    {
        GpioStatus chargerEnableState = DeviceControl.GetInstance().GetIoValue(GpioList.BATT_CHRG_EN);
        bool isChargingActive = chargerEnableState == GpioStatus.GPIO_LOW;

        if(oldChargingState != isChargingActive)
        {
            oldChargingState = isChargingActive;
            CbLogger.Info(typeof(CbBattery), $"Physical charging state has changed to {isChargingActive}");
        }

        return chargerEnableState == GpioStatus.GPIO_LOW && !isChargingFinished; 
    }

    /// <summary>
    /// Wakes the loop for an immediate pass, but only while monitoring is enabled.
    /// </summary>
    public void TriggerMonitoring()
    {
        if (isMonitoringEnabled == true)
        {
            this.measureThreadWaitHandle.Set();
        }
    }

    /// <summary>
    /// Setting the handle makes the waiting loop run a pass right away rather than after the rest
    /// of its 5-second wait.
    /// </summary>
    public void EnableMonitoring()
    {
        if (isMonitoringEnabled == false)
        {
            this.isMonitoringEnabled = true;
            this.measureThreadWaitHandle.Set();
        }
    }

    /// <summary>
    /// The thread keeps running and only skips measuring, waking every 5 seconds.
    /// </summary>
    public void DisableMonitoring()
    {
        this.isMonitoringEnabled = false;
    }

    /// <summary>
    /// The flag is set before the thread starts, so its first pass measures immediately. As a
    /// background thread, it does not keep the process alive.
    /// </summary>
    public void StartMonitoring()
    {
        CbLogger.Debug(typeof(CbBattery), $"Actual battery Level on monitor start: {this.actualBatteryLevel}");
        this.isMonitoringEnabled = true;

        new Thread(new ThreadStart(BatteryLevelMeasureThreadMethod))
        {
            Name = "BatteryMeasureThread",
            IsBackground = true
        }.Start();
    }
}
