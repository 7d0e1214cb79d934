using System.Diagnostics;
using Checkbox20_CommonTypes;
using Checkbox20_Device;

namespace Checkbox20Device
{
    /// <summary>
    /// One client's handle on the standby: KeepAlive restarts the inactivity time, ChangeMode sets
    /// how far this client lets the device go once that time has passed.
    /// </summary>
    internal class CbStandbyControl
    {
        public string Name { get; }

        /// <summary>
        /// None keeps the device awake, Display lets only the display blank, All lets the device
        /// blank the display and suspend.
        /// </summary>
        public StandbyMode Mode { get; private set; } = StandbyMode.All;

        public CbStandbyControl(string name)
        {
            Name = name;
        }

        public void KeepAlive()
        {
            CbStandbyManager.KeepAlive();
        }

        public void ChangeMode(StandbyMode mode)
        {
            CbLogger.Info(typeof(CbStandbyManager), $"{Name}: standby mode {mode}");
            Mode = mode;
        }
    }

    /// <summary>
    /// Inactivity standby: when no control has called KeepAlive for the Standby parameter's time
    /// (seconds), the display is blanked and, if every control allows it, key, power-input and
    /// battery handling stop and the device suspends. After the wake-up they are enabled again and
    /// the display is revealed. The most restrictive mode of all controls applies.
    /// </summary>
    internal static class CbStandbyManager
    {
        private const int StandbyThreadInterval = 100;
        private const int KeyboardEnableDelay = 500;
        private const int PowerInsEnableRetryInterval = 250;
        private const int PowerInsEnableRetries = 20;
        private const string PowerStateFile = "/sys/power/state";
        private const string WakeupIrqFile = "/sys/power/pm_wakeup_irq";
        private const string InterruptsFile = "/proc/interrupts";

        private static readonly List<CbStandbyControl> controls = new();
        private static readonly Stopwatch inactivityStopwatch = Stopwatch.StartNew();
        private static Thread standbyThread;

        /// <summary>
        /// False keeps the device awake (arguments debug, nosleep, uimon).
        /// </summary>
        public static bool Enabled { get; set; } = true;

        public static CbStandbyControl AcquireStandbyControl(string name)
        {
            var control = new CbStandbyControl(name);
            lock (controls)
            {
                controls.Add(control);
                if (standbyThread == null)
                {
                    standbyThread = new Thread(StandbyThreadMethod) { Name = "StandbyThread", IsBackground = true };
                    standbyThread.Start();
                }
            }
            return control;
        }

        internal static void KeepAlive()
        {
            lock (inactivityStopwatch)
            {
                inactivityStopwatch.Restart();
            }
        }

        private static StandbyMode GetMode()
        {
            lock (controls)
            {
                return controls.Min(c => c.Mode);
            }
        }

        private static bool IsStandbyTimeOver()
        {
            lock (inactivityStopwatch)
            {
                return inactivityStopwatch.Elapsed.TotalSeconds >= CbParameters.GetInstance().Standby.Value;
            }
        }

        private static void StandbyThreadMethod()
        {
            var displayManager = DisplayManager.GetInstance();

            while (true)
            {
                try
                {
                    Thread.Sleep(StandbyThreadInterval);

                    var mode = GetMode();
                    if (!Enabled || mode == StandbyMode.None || !IsStandbyTimeOver())
                    {
                        displayManager.RevealDisplay();
                        continue;
                    }

                    if (!displayManager.BlankDisplay())
                    {
                        continue;
                    }

                    // The mode or a keep-alive may have changed while the display was blanking.
                    if (Enabled && GetMode() == StandbyMode.All && IsStandbyTimeOver())
                    {
                        Suspend();
                    }
                }
                catch (Exception ex)
                {
                    CbLogger.Error(typeof(CbStandbyManager), ex);
                }
            }
        }

        private static void Suspend()
        {
            CbLogger.Info(typeof(CbStandbyManager), "Standby: suspend");
            KeyboardControl.GetInstance().Disable();
            PowerIns.Instance.Disable();
            CbBattery.GetInstance().DisableMonitoring();
            var interruptsBefore = GetWakeupInterrupts();

            try
            {
                // Returns when the device has woken up again.
                CbCommon.Bash($"echo mem > {PowerStateFile}", true, Timeout.Infinite);
            }
            finally
            {
                var wakeupIrqName = GetWakeupIrqName(interruptsBefore);
                CbLogger.Info(typeof(CbStandbyManager), $"Standby: woken up by {wakeupIrqName ?? "unknown"}");
                KeepAlive();

                for (int i = 0; i < PowerInsEnableRetries && !PowerIns.Instance.Enable(wakeupIrqName); i++)
                {
                    Thread.Sleep(PowerInsEnableRetryInterval);
                }
                KeyboardControl.GetInstance().Enable(KeyboardEnableDelay);
                CbBattery.GetInstance().EnableMonitoring();
                CbBattery.GetInstance().MeasureBatteryLevel();
                DisplayManager.GetInstance().RevealDisplay();
            }
        }

        /// <summary>
        /// The name of the wake-up line that woke the device: the interrupt the kernel reports as
        /// the wake-up cause, else the wake-up line whose count rose during the suspend.
        /// </summary>
        private static string GetWakeupIrqName(List<(InterruptInfo Info, long Count)> interruptsBefore)
        {
            try
            {
                var interruptsAfter = GetWakeupInterrupts();
                if (File.Exists(WakeupIrqFile) && int.TryParse(File.ReadAllText(WakeupIrqFile).Trim(), out int wakeupIrq))
                {
                    var reported = interruptsAfter.FirstOrDefault(i => i.Info.Irq == wakeupIrq).Info;
                    if (reported != null)
                    {
                        return reported.Name;
                    }
                }
                return interruptsAfter
                    .FirstOrDefault(a => interruptsBefore.Any(b => b.Info.Irq == a.Info.Irq && a.Count > b.Count)).Info?.Name;
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(CbStandbyManager), ex);
                return null;
            }
        }

        /// <summary>
        /// The wake-up lines of /proc/interrupts ("45:  3  0  gpio-mxc  17 Edge  GPIO-AUX-Input"),
        /// named by their last field, with their counts summed over all CPUs.
        /// </summary>
        private static List<(InterruptInfo Info, long Count)> GetWakeupInterrupts()
        {
            var wakeupLines = new[] { Consts.AuxWakeupIrqName, Consts.WpsWakeupIrqName, Consts.UsbWakeupIrqName };
            var interrupts = new List<(InterruptInfo Info, long Count)>();
            try
            {
                foreach (var line in File.ReadAllLines(InterruptsFile))
                {
                    var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 1 && int.TryParse(fields[0].TrimEnd(':'), out int irq) && wakeupLines.Any(line.Contains))
                    {
                        long count = fields.Skip(1).TakeWhile(f => long.TryParse(f, out _)).Sum(long.Parse);
                        interrupts.Add((new InterruptInfo(irq, fields[^1]), count));
                    }
                }
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(CbStandbyManager), ex);
            }
            return interrupts;
        }
    }
}
