/*
 * Tracks the device's power input lines (Usb, Wps, Aux) and reports their changes. Raw changes
 * arrive from gpio input events and from a udev USB watch. Each change is written into the
 * battery's PowerSupplyState, passes through DetectPowerInEvent, which debounces Wps falling
 * edges, and ends in HandlePowerInEvent. That method keeps at most one line as the active one,
 * drives the VBUS output GPIO for Wps, beeps for the other lines and sends the line and state over
 * TCP to a listener. Events are acted on only after Enable succeeds, and raw states keep being
 * stored while disabled.
 */
using System;
using Checkbox20_CommonTypes;
using Checkbox20_Device;
using Socket = System.Net.Sockets.Socket;
using Syvetra.Tools;
using System.Net;
using System.Net.Sockets;

namespace Checkbox20Device
{
    /// <summary>
    /// Holds a power line together with its on/off state; both are set only by the constructor.
    /// </summary>
    internal class PowerInput
    {
        public Checkbox20_CommonTypes.CbCommon.PowerInLines Line { get; private set; }
        public bool State { get; private set; }

        public PowerInput(Checkbox20_CommonTypes.CbCommon.PowerInLines line, bool state)
        {
            Line = line;
            State = state;
        }

        /// <summary>
        /// Placeholder pairing line Unknown with state off; every read returns the same instance.
        /// </summary>
        public static PowerInput Empty { get; } = new PowerInput(Checkbox20_CommonTypes.CbCommon.PowerInLines.Unknown, false);
    }

    internal class PowerIns
    {
        /// <summary>
        /// Only input events whose Source equals this string are handled by
        /// InputEventHandler_InputChanged.
        /// </summary>
        private const string InputEventSourceName = "gpio-power-ins";
        /// <summary>
        /// Tone values passed to StartPiepsSignal. A non-Wps line turning on plays Low then High,
        /// and turning off plays High then Low, each with PiepsDuration.
        /// </summary>
        private const int LowPiepsFrequency = 400000;
        private const int HighPiepsFrequency = 380000;
        private const int PiepsDuration = 200;
        /// <summary>
        /// Debounce value handed to UdevMonitor for the USB detect subscription.
        /// </summary>
        private const int USBDetectDebouncingTime = 1000;
        /// <summary>
        /// A Wps falling edge is reported only if Wps stays off this long; a rising edge within it
        /// cancels the report.
        /// </summary>
        private const int WpsTriggerDebouncingMilliseconds = 5000;
        /// <summary>
        /// Pause at the start of Enable before the stored power states are read; it also delays the
        /// constructor, which calls Enable.
        /// </summary>
        private const int EnableInputEventsReceivedWaitTime = 250;
        /// <summary>
        /// Gate for all event handling. It is set only at the end of a successful Enable and
        /// cleared by Disable.
        /// </summary>
        private bool isEnabled = false;
        private readonly bool isDebugModeActive;
        /// <summary>
        /// Serializes HandlePowerInEvent, so the active line change, GPIO, beep and send for one
        /// event finish before the next event starts.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Acquired once per instance. HandlePowerInEvent calls KeepAlive on it for every Usb or
        /// Aux event, never for Wps.
        /// </summary>
        private readonly CbStandbyControl _standbyControl = CbStandbyManager.AcquireStandbyControl(nameof(PowerIns));
        private readonly CountDown wpsTriggerDebouncingCountDown = new CountDown();
        /// <summary>
        /// Guards the Wps edge fields and the countdown handling. HandlePowerInEvent is called
        /// while holding it, so the nested lock order is this lock, then syncRoot.
        /// </summary>
        private object wpsStateSyncRoot = new object();
        /// <summary>
        /// Latest raw Wps value. lastWpsInState holds the value at the previous edge, and a
        /// difference between the two marks a new edge.
        /// </summary>
        private bool currentWpsState = false;
        private bool lastWpsInState = false;
        /// <summary>
        /// The one line that currently owns power, with Unknown meaning none. While another line is
        /// active, a later line turning on is ignored, and only the active line can clear it.
        /// </summary>
        private Checkbox20_CommonTypes.CbCommon.PowerInLines currentActivePowerLine = Checkbox20_CommonTypes.CbCommon.PowerInLines.Unknown;

        private static PowerIns _instance;
        /// <summary>
        /// Created on first read with debug mode off, which runs the constructor's subscriptions
        /// and Enable; the setter replaces the stored instance.
        /// </summary>
        public static PowerIns Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PowerIns(false);
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        /// <summary>
        /// Seeds Wps edge tracking from the stored WpsInState and picks the initial active line. It
        /// then subscribes to the udev USB path and to input events, and finally calls Enable with
        /// no wakeup name, so only the current Wps state is handled.
        /// </summary>
        public PowerIns(bool isDebugModeActive)
        {
            this.isDebugModeActive = isDebugModeActive;
            this.currentWpsState = lastWpsInState = CbBattery.GetInstance().PowerSupplyState.WpsInState;
            this.wpsTriggerDebouncingCountDown.HasFinished += new System.EventHandler(this.WpsTriggerDebouncingCountDown_HasFinished);

            // The initial active line is chosen by priority: Wps, then Aux, then Usb. Wps is left
            // Unknown here so that Enable activates it. If none is on, it stays Unknown.
            if (CbBattery.GetInstance().PowerSupplyState.WpsInState)
            {
                currentActivePowerLine = Checkbox20_CommonTypes.CbCommon.PowerInLines.Unknown;
            }
            else if (CbBattery.GetInstance().PowerSupplyState.HomeState)
            {
                currentActivePowerLine = Checkbox20_CommonTypes.CbCommon.PowerInLines.Aux;
            }
            else if (CbBattery.GetInstance().PowerSupplyState.UsbInState)
            {
                currentActivePowerLine = Checkbox20_CommonTypes.CbCommon.PowerInLines.Usb;
            }

            // USB detection also comes from this udev path; each change runs UdevUSBCallback.
            UdevMonitor.Instance.Subscribe("/devices/soc0/usbc_det/extcon/extcon", this.UdevUSBCallback, USBDetectDebouncingTime);

            InputEventHandler.Instance.InputChanged += new System.EventHandler<InputEventArgs>(InputEventHandler_InputChanged);
            this.Enable(null);
        }

        /// <summary>
        /// Writes only the debounced Wps flag back into PowerSupplyState. Since only
        /// HandlePowerInEvent calls it, the flag follows Wps edges that passed the debounce, while
        /// WpsInState holds the raw value.
        /// </summary>
        private void UpdateDebouncedWpsIn(bool state)
        {
            var powerIns = CbBattery.GetInstance().PowerSupplyState;
            powerIns.WpsInStateDebounced = state;
            CbBattery.GetInstance().PowerSupplyState = powerIns;
        }

        /// <summary>
        /// Reads PowerSupplyState, changes the field for one line (Aux maps to HomeState) and
        /// assigns it back. Any other line leaves the fields as read but still assigns the state
        /// back.
        /// </summary>
        private void UpdateBatteryPowerIns(Checkbox20_CommonTypes.CbCommon.PowerInLines line, bool state)
        {
            var powerIns = CbBattery.GetInstance().PowerSupplyState;
            switch (line)
            {
                case Checkbox20_CommonTypes.CbCommon.PowerInLines.Usb:
                    powerIns.UsbInState = state;
                    break;
                case Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps:
                    powerIns.WpsInState = state;
                    break;
                case Checkbox20_CommonTypes.CbCommon.PowerInLines.Aux:
                    powerIns.HomeState = state;
                    break;
            }
            CbBattery.GetInstance().PowerSupplyState = powerIns;
        }

        /// <summary>
        /// Maps a wakeup IRQ name to the stored state of its line by substring match, returning
        /// null if nothing matches. The checks run Aux, Wps, Usb with no else, so the last match
        /// wins when a name contains several: Usb over Wps over Aux.
        /// </summary>
        private bool? GetActualPowerInState(string wakeupIrqName)
        {
            bool? powerInState = null;
            var currentPowerInState = CbBattery.GetInstance().PowerSupplyState;

            if (wakeupIrqName.Contains(Consts.AuxWakeupIrqName))
            {
                powerInState = currentPowerInState.HomeState;
            }
            if (wakeupIrqName.Contains(Consts.WpsWakeupIrqName))
            {
                powerInState = currentPowerInState.WpsInState;
            }
            if (wakeupIrqName.Contains(Consts.UsbWakeupIrqName))
            {
                powerInState = currentPowerInState.UsbInState;
            }
            return powerInState;
        }

        /// <summary>
        /// Applies one line change and reports it. Returns true when the change was taken, even if
        /// every send attempt failed. Returns false for a missed turn on or off, for an Unknown
        /// line, or when an exception is logged.
        /// </summary>
        private bool HandlePowerInEvent(Checkbox20_CommonTypes.CbCommon.PowerInLines line, bool state)
        {
            CbLogger.Info(this.GetType(), $"HandlePowerInsEvent: {line}:{state}");

            lock (syncRoot)
            {
                try
                {
                    if (line != Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps)
                    {
                        _standbyControl.KeepAlive();
                    }

                    if (line == Checkbox20_CommonTypes.CbCommon.PowerInLines.Usb ||
                        line == Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps ||
                        line == Checkbox20_CommonTypes.CbCommon.PowerInLines.Aux)
                    {
                        // The stored state is updated first, so a missed turn on or off below
                        // still changes PowerSupplyState.
                        UpdateBatteryPowerIns(line, state);

                        // Example: Aux on sets Aux active. A following Usb on returns false with
                        // no beep or send. Usb off then also returns false, since Usb is not
                        // active. Aux off clears the active line back to Unknown.
                        if (state)
                        {
                            // Do not override existing power line
                            if (currentActivePowerLine != Checkbox20_CommonTypes.CbCommon.PowerInLines.Unknown)
                            {
                                return false; // missed turn on
                            }

                            currentActivePowerLine = line;

                            if (line == Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps)
                            {
                                // Only Wps drives VBUS_OUT_EN: High when Wps becomes the active
                                // line, Low when it is cleared.
                                DeviceControl.GetInstance().SetIoValue(Checkbox20_CommonTypes.CbCommon.GpioList.GPIO_VBUS_OUT_EN, Checkbox20_CommonTypes.CbCommon.GpioStatus.High);
                            }
                        }
                        else
                        {
                            if (line != currentActivePowerLine)
                            {
                                return false; // missed turn off
                            }

                            currentActivePowerLine = Checkbox20_CommonTypes.CbCommon.PowerInLines.Unknown;

                            if (line == Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps)
                            {
                                DeviceControl.GetInstance().SetIoValue(Checkbox20_CommonTypes.CbCommon.GpioList.GPIO_VBUS_OUT_EN, Checkbox20_CommonTypes.CbCommon.GpioStatus.Low);
                            }
                        }

                        if (line == Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps)
                        {
                            // Wps reaches here only from a debounced edge in DetectPowerInEvent,
                            // from the countdown handler or from Enable, so this stores the
                            // debounced value.
                            UpdateDebouncedWpsIn(state);
                        }

                        if (line != Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps) // Wake up by wps-in never piep
                        {
                            if (state)
                            {
                                DeviceControl.GetInstance().StartPiepsSignal(LowPiepsFrequency, PiepsDuration, HighPiepsFrequency);
                            }
                            else
                            {
                                DeviceControl.GetInstance().StartPiepsSignal(HighPiepsFrequency, PiepsDuration, LowPiepsFrequency);
                            }
                        }

                        CbBattery.GetInstance().TriggerMonitoring();

                        // Up to three attempts, each on a fresh TCP connection with 500 ms send
                        // and receive timeouts. The target is the debug PC address in debug mode,
                        // otherwise localhost, on the power-ins listener port.
                        int sendTry = 3;
                        while (sendTry > 0)
                        {
                            Socket clientSocket = null;
                            try
                            {
                                CbLogger.Debug(this.GetType(), $"Send PowerIn (line={line}, state={state})");
                                IPEndPoint serverEndPoint;
                                if (this.isDebugModeActive)
                                {
                                    serverEndPoint = new IPEndPoint(Checkbox20_CommonTypes.CbCommon.DebugDevelopmentPcIpAddress, Checkbox20_CommonTypes.CbCommon.PortAppPowerInsListener);
                                }
                                else
                                {
                                    serverEndPoint = new IPEndPoint(Checkbox20_CommonTypes.CbCommon.LocalHostIpAddress, Checkbox20_CommonTypes.CbCommon.PortAppPowerInsListener);
                                }

                                clientSocket = new Socket(serverEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                                clientSocket.SendTimeout = 500;
                                clientSocket.ReceiveTimeout = 500;
                                clientSocket.Connect(serverEndPoint);

                                // The payload carries line as the enum's int value and state as 1
                                // or 0, with ';' and '=' as separators. It is sent as ASCII, and
                                // nothing is read back.
                                TTKeyValueStr buffer = new TTKeyValueStr(';', '=');
                                buffer.Add("line", (int)line);
                                buffer.Add("state", state == true ? 1 : 0);
                                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(buffer.ToString());
                                clientSocket.Send(bytes);

                                // A completed send leaves the loop at once and skips the sleep;
                                // finally still closes the socket.
                                break;
                            }
                            catch (Exception sendError)
                            {
                                // Example: two failed connects log two errors with a 25 ms pause
                                // after each, and the third try sends. If all three fail, the
                                // method still returns true.
                                sendTry--;
                                CbLogger.Error(this.GetType(), sendError);
                            }
                            finally
                            {
                                if (clientSocket != null)
                                {
                                    clientSocket.Close();
                                }
                            }
                            System.Threading.Thread.Sleep(25);
                        }
                        return true;
                    }
                }
                catch (Exception e)
                {
                    CbLogger.Error(this.GetType(), e);
                }
            }
            return false;
        }

        /// <summary>
        /// Stands between raw changes and HandlePowerInEvent. Non-Wps lines pass straight through
        /// when enabled. A Wps rising edge is reported at once unless a falling edge is still being
        /// debounced, and a falling edge starts the countdown. Returns true only when
        /// HandlePowerInEvent was called.
        /// </summary>
        private bool DetectPowerInEvent(Checkbox20_CommonTypes.CbCommon.PowerInLines line, bool state)
        {
            CbLogger.Debug(this.GetType(), $"DetectPowerInEvent line: {line}, state: {state}...");

            if (line == Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps)
            {
                lock (this.wpsStateSyncRoot)
                {
                    this.currentWpsState = state;

                    if (currentWpsState != lastWpsInState)
                    {
                        // This is updated even while disabled, so an edge that arrives before
                        // Enable is not replayed later.
                        lastWpsInState = currentWpsState;

                        if (isEnabled)
                        {
                            if (currentWpsState == true)
                            {
                                CbLogger.Debug(this.GetType(), $"DetectPowerInEvent: wps rising edge");
                                if (wpsTriggerDebouncingCountDown.IsFinished == true)
                                {
                                    CbLogger.Debug(this.GetType(), $"DetectPowerInEvent: wps-in rising edge recognized");
                                    this.HandlePowerInEvent(line, this.currentWpsState);
                                    return true;
                                }
                                else
                                {
                                    CbLogger.Debug(this.GetType(), $"DetectPowerInEvent: Debouncing stopped");
                                    // Example: Wps off at t=0 starts the 5000 ms countdown. Wps on
                                    // at t=2000 stops it, so Wps stays active and neither off nor
                                    // on is sent.
                                    this.wpsTriggerDebouncingCountDown.Stop();
                                }
                            }
                            else
                            {
                                CbLogger.Debug(this.GetType(), $"DetectPowerInEvent: wps falling edge");
                                // Sets the countdown to 5000 ms. If Wps is still off when it
                                // finishes, WpsTriggerDebouncingCountDown_HasFinished sends Wps
                                // off.
                                wpsTriggerDebouncingCountDown.SetMilliSeconds(WpsTriggerDebouncingMilliseconds);
                            }
                        }
                    }
                    else
                    {
                        CbLogger.Debug(this.GetType(), $"DetectPowerInEvent: no change in wps detected");
                    }
                    return false;
                }
            }
            else
            {
                if (isEnabled)
                {
                    this.HandlePowerInEvent(line, state);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true at once when already enabled. Otherwise it waits 250 ms, reads the stored
        /// states, handles the Aux and Usb lines named in the wakeup IRQ string, then handles Wps
        /// in its current state, and only then sets isEnabled. If HandlePowerInEvent refuses an Aux
        /// or Usb event, it returns false before Wps is handled, and the instance stays disabled.
        /// </summary>
        public bool Enable(string wakeupIrqName = null)
        {
            if (!isEnabled)
            {
                try
                {
                    CbLogger.Info(this.GetType(), "Enable (wakeupIrqName=" + (wakeupIrqName ?? string.Empty) + ")...");

                    System.Threading.Thread.Sleep(EnableInputEventsReceivedWaitTime);
                    var powerIns = CbBattery.GetInstance().PowerSupplyState;

                    if (wakeupIrqName != null)
                    {
                        if (wakeupIrqName.Contains(Consts.AuxWakeupIrqName))
                        {
                            if (!HandlePowerInEvent(Checkbox20_CommonTypes.CbCommon.PowerInLines.Aux, powerIns.HomeState))
                            {
                                return false;
                            }
                        }
                        if (wakeupIrqName.Contains(Consts.UsbWakeupIrqName))
                        {
                            if (!HandlePowerInEvent(Checkbox20_CommonTypes.CbCommon.PowerInLines.Usb, powerIns.UsbInState))
                            {
                                return false;
                            }
                        }
                    }

                    // The result is ignored: with Wps off and not active this returns false, which
                    // does not stop enabling.
                    HandlePowerInEvent(Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps, powerIns.WpsInState);

                    isEnabled = true;

                    return true;
                }
                finally
                {
                    CbLogger.Debug(this.GetType(), "Enabled");
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Only clears the gate. Subscriptions, the active line and a running Wps countdown are
        /// kept, and a countdown that finishes while disabled sends nothing.
        /// </summary>
        public void Disable()
        {
            this.isEnabled = false;
            CbLogger.Debug(this.GetType(), "Disabled");
        }

        /// <summary>
        /// Takes the plugged-in state from UsbPluggedInStateProvider; output is only logged. The
        /// stored Usb state is updated even while disabled.
        /// </summary>
        private void UdevUSBCallback(string output)
        {
            try
            {
                CbLogger.Info(this.GetType(), $"Received USB-Changed (line={Checkbox20_CommonTypes.CbCommon.PowerInLines.Usb}, output={output})");

                bool state = UsbPluggedInStateProvider.Instance.IsUsbPluggedIn();
                this.UpdateBatteryPowerIns(Checkbox20_CommonTypes.CbCommon.PowerInLines.Usb, state);

                // Udev callback used as debouncing time instead of InputHandling
                if (isEnabled)
                {
                    HandlePowerInEvent(Checkbox20_CommonTypes.CbCommon.PowerInLines.Usb, state);
                }
            }
            catch (Exception e)
            {
                CbLogger.Error(this.GetType(), e);
            }
        }

        /// <summary>
        /// e.Code is cast directly to a line, and Value 1 means on while any other value means off.
        /// Codes that map to Unknown are dropped.
        /// </summary>
        private void InputEventHandler_InputChanged(object sender, InputEventArgs e)
        {
            try
            {
                if (e.Source == InputEventSourceName)
                {
                    CbLogger.Debug(this.GetType(), $"Received InputChanged (line={(Checkbox20_CommonTypes.CbCommon.PowerInLines)e.Code}, value={e.Value})");

                    var line = (Checkbox20_CommonTypes.CbCommon.PowerInLines)e.Code;
                    if (line != Checkbox20_CommonTypes.CbCommon.PowerInLines.Unknown)
                    {
                        // The raw state is stored before detection, so PowerSupplyState follows
                        // every change, including Wps edges still being debounced.
                        this.UpdateBatteryPowerIns(line, e.Value == 1);

                        DetectPowerInEvent(line, e.Value == 1);
                    }
                }
            }
            catch (Exception error)
            {
                CbLogger.Error(this.GetType(), error);
            }
        }

        /// <summary>
        /// Runs when the Wps debounce countdown ends. Under the same lock as DetectPowerInEvent, it
        /// reports Wps off only when the instance is enabled and Wps is still off.
        /// </summary>
        private void WpsTriggerDebouncingCountDown_HasFinished(object sender, System.EventArgs e)
        {
            lock (wpsStateSyncRoot)
            {
                if (isEnabled)
                {
                    CbLogger.Info(this.GetType(), $"WPS debouncing has finished event ({currentWpsState})");

                    if (!currentWpsState)// Send only falling edge
                    {
                        this.HandlePowerInEvent(Checkbox20_CommonTypes.CbCommon.PowerInLines.Wps, false);
                    }
                }
            }
        }
    }
}
