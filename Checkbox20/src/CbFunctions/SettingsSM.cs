/*
 * Runs the device's settings menu as a blocking state machine. RunStateMachine loops on
 * _currentState: it sends that state's view to UI.Instance, blocks in GetTrigger, and applies the
 * returned trigger to parameters, device outputs or the next state. Input reaches the loop through
 * the single _currentTrigger slot. SetKey writes it for buttons, Refresh and several background
 * threads post Refresh so a view is redrawn, and GetTrigger itself posts RemoteRequested when a
 * remote connection appears. The loop runs until a remote connection is active or the menu is
 * closed, and every exit returns false.
 */
using Checkbox20_CommonTypes;
using CbRemote;
using Checkbox20_ProtocolDatabase;
using System;
using System.Threading;
using System.Collections.Generic;
using Checkbox20.StateMachine;
using System.Linq;

namespace Checkbox20.CbFunctions
{
    /// <summary>
    /// State lives in fields between calls. _currentState, _menuIndex, _parameters and the LED and
    /// alarm flags therefore carry over from one RunStateMachine call to the next on the same
    /// instance.
    /// </summary>
    internal class SettingsSM : IStateMachine
    {
        /// <summary>
        /// Number of 10 ms waits in GetTrigger between remote-connection checks. While no other
        /// trigger is pending, the check runs about every 100 × 10 ms = 1 s.
        /// </summary>
        private const int RemoteTriggerCount = 100;
        #region Constants

        /// <summary>
        /// Sub-state values of the firmware update screen, held in a string local of
        /// RunStateMachine and sent to the firmware update view as its first argument. They run
        /// scanning → usbstick → fwfound → updating. The screen falls back to scanning when the
        /// stick or the version read is lost, on an error text, or on Close.
        /// </summary>
        private const string FwUpdateScanning = "scanning";
        private const string FwUpdateUsbStickDetected = "usbstick";
        private const string FwUpdateFirmwareFound = "fwfound";
        private const string FwUpdateUpdating = "updating";

        #endregion

        #region Private Fields

        /// <summary>
        /// Backing field of MenuIndex. The settings view is sent this field directly, and it
        /// changes only through MenuIndex, so it stays within 0..6.
        /// </summary>
        private int _menuIndex;

        /// <summary>
        /// Set from arg1 in the Init state and used by later states without a null check. If arg1
        /// is not a CbParameters, `as` leaves it null, and the first state that reads it throws;
        /// the outer catch logs that and returns false.
        /// </summary>
        private CbParameters _parameters;

        /// <summary>
        /// Its default value is State.Init because Init is the first enum member, so a new instance
        /// starts in Init.
        /// </summary>
        private State _currentState;
        /// <summary>
        /// Single slot for the next trigger, written by SetKey, Refresh, the refresh threads and
        /// GetTrigger. A new write replaces any trigger not yet read, and None means nothing is
        /// pending.
        /// </summary>
        private Trigger _currentTrigger;

        /// <summary>
        /// Alarm toggle of the display submenu. Enter on row 2 switches it, and closing that
        /// submenu forces it off together with the alarm output.
        /// </summary>
        private bool _alarmEnabled;

        /// <summary>
        /// Toggled by row 3 of the display submenu and read by LedTestThreadMethod after every
        /// ramp. Clearing it stops the test within one ramp of about 1.1 s.
        /// </summary>
        private bool _isLedTestEnabled;
        /// <summary>
        /// Changed only inside the syncRoot lock of LedTestThreadMethod. A thread runs the LED
        /// cycle only when the value is 1 after its own increment.
        /// </summary>
        private int _isLedTestThreadCounter;

        /// <summary>
        /// Guards the Wi-Fi view refresh thread. The thread is started only when this is false and
        /// keeps looping while it stays true.
        /// </summary>
        private bool _isWifiBluetoothViewUpdateThreadActive;

        /// <summary>
        /// Counts 10 ms waits in GetTrigger, keeping its value across calls. It is reset to 0 each
        /// time it reaches RemoteTriggerCount.
        /// </summary>
        private int remoteTriggerCouner;

        /// <summary>
        /// True asks the operations view to reload. It is set when the operations list is entered
        /// from the menu and cleared after the first view request there, so later redraws only move
        /// the selection.
        /// </summary>
        private bool _reloadUi = true;

        #endregion


        #region Private Properties

        /// <summary>
        /// Cursor of the top-level settings screen, which has seven entries, 0 to 6. The setter
        /// wraps instead of clamping: MenuIndex-- at 0 gives -1 and stores 6, and MenuIndex++ at 6
        /// gives 7 and stores 0.
        /// </summary>
        private int MenuIndex
        {
            get
            {
                return _menuIndex;
            }
            set
            {
                if (value < 0)
                {
                    _menuIndex = 6;
                }
                else if (value > 6)
                {
                    _menuIndex = 0;
                }
                else
                {
                    _menuIndex = value;
                }
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Ramps the main-beam PWM from 0 to 100 in steps of 10, holding each of the 11 values for
        /// 100 ms, about 1.1 s in all. It then sets the PWM back to 0, so every call ends with the
        /// PWM at 0 whichever output is switched on.
        /// </summary>
        private void IncreaseLedPower()
        {
            int i;

            for (i = 0; i <= 100; i += 10)
            {
                DeviceControl.SetPwmValue(CbCommon.PwmList.HeadlightMainBeam, i);
                Thread.Sleep(100);
            }

            DeviceControl.SetPwmValue(CbCommon.PwmList.HeadlightMainBeam, 0);
        }

        /// <summary>
        /// Body of the LED test thread started from the display submenu. It cycles through three
        /// phases (main beam, status LED, headlight power), switching one output on and ramping the
        /// PWM in each, and rechecks _isLedTestEnabled after every ramp. The lock is held for the
        /// whole cycle. A second test thread, started by toggling the test off and on, therefore
        /// waits here until the first has switched everything off, and then runs its own cycle.
        /// </summary>
        private void LedTestThreadMethod()
        {
            lock (syncRoot)
            {
                _isLedTestThreadCounter++;

                // Only a thread that raised the count to 1 runs the cycle; any other goes straight
                // to the decrement.
                if (_isLedTestThreadCounter == 1)
                {
                    DeviceControl.SetPwmValue(CbCommon.PwmList.HeadlightMainBeam, 0);

                    do
                    {
                        // Headlight power, switched on in the third phase of the previous round,
                        // is turned off as the main beam takes over.
                        DeviceControl.SetGpioValue(CbCommon.GpioList.HeadlightPower, CbCommon.GpioStatus.Off);
                        DeviceControl.SetGpioValue(CbCommon.GpioList.HeadlightMainBeam, CbCommon.GpioStatus.On);
                        IncreaseLedPower();
                        // Checking after each phase, not only at the end of the round, lets a
                        // disabled test stop after the current ramp.
                        if (!_isLedTestEnabled) break;

                        DeviceControl.SetGpioValue(CbCommon.GpioList.HeadlightMainBeam, CbCommon.GpioStatus.Off);
                        DeviceControl.SetGpioValue(CbCommon.GpioList.StatusLed, CbCommon.GpioStatus.On);
                        IncreaseLedPower();
                        if (!_isLedTestEnabled) break;

                        DeviceControl.SetGpioValue(CbCommon.GpioList.StatusLed, CbCommon.GpioStatus.Off);
                        DeviceControl.SetGpioValue(CbCommon.GpioList.HeadlightPower, CbCommon.GpioStatus.On);
                        IncreaseLedPower();
                    } while (_isLedTestEnabled);

                    // Whichever phase the loop left from, all three outputs and the PWM end up
                    // off.
                    DeviceControl.SetGpioValue(CbCommon.GpioList.HeadlightMainBeam, CbCommon.GpioStatus.Off);
                    DeviceControl.SetGpioValue(CbCommon.GpioList.StatusLed, CbCommon.GpioStatus.Off);
                    DeviceControl.SetGpioValue(CbCommon.GpioList.HeadlightPower, CbCommon.GpioStatus.Off);
                    DeviceControl.SetPwmValue(CbCommon.PwmList.HeadlightMainBeam, 0);
                }

                // Runs whether or not the cycle ran, so the count returns to its value before this
                // thread's increment.
                _isLedTestThreadCounter--;
            }
        }

        #endregion


        #region IStateMachine

        /// <summary>
        /// Row cursor shared by the operations list, display, Wi-Fi and shutdown submenus. Enter on
        /// a menu entry resets it to 0, so each of these submenus opens on its first row.
        /// </summary>
        public int _selectionIndex { get; set; }
        /// <summary>
        /// Runs the menu on the calling thread until a remote connection is active or the menu is
        /// closed, and returns false on every exit, including after a logged exception. arg1 must
        /// be the CbParameters to edit. arg2, when not null, must be a boxed State to start in
        /// instead of SelectEntry; any other type makes the cast throw, and the outer catch logs
        /// it. Each pass sends the current view, usually blocks once in GetTrigger, and applies the
        /// trigger.
        /// </summary>
        public bool RunStateMachine(object arg1 = null, object arg2 = null)
        {
            // These locals are captured by the lambdas of the background threads started below, so
            // those threads and the loop read and write the same variables. They live only for
            // this call, so values such as the last transponder read persist when a submenu is
            // left and re-entered within it.
            CountryInfo countryInfo = null;
            SelectList continents = new SelectList();
            SelectList countryNames = new SelectList();
            SelectList timeZones = new SelectList();
            SelectList languageNames = new SelectList();
            // Column order of the location screen. selectionIndex 0, 1 and 2 pick which of these
            // lists Up and Down move through. languageNames is kept out of it and only used by the
            // language pack screens.
            SelectList[] selectLists = new SelectList[]
            {
                continents,
                countryNames,
                timeZones
            };
            int selectionIndex = 0;
            bool isLanguagePackInstallThreadActive = false;
            LangInstallThreadState langInstallThreadState = LangInstallThreadState.Start;
            string langSetView = string.Empty;
            Transponder transponder = null;
            bool isDisplaySettingsRefreshThreadActive = false;
            bool isFirmwareUpdateRefreshThreadActive = false;
            string fwUpdateVersion = string.Empty;
            string isFirmwareUpdateSearchActive = FwUpdateScanning;
            string firmwareUpdateInfo = string.Empty;
            bool isFirmwareUpdateStarted = false;
            // Counts empty version reads while a stick is detected; it is reset each time a stick
            // is newly detected.
            int fwScanningCounter = 0;

            try
            {
                // No state has a case for RemoteRequested. When GetTrigger returns it, the pass
                // ends without effect and this condition then ends the loop.
                while (SignalMonitor.Instance.IsRemoteConnectionActive != true)
                {
                    switch (_currentState)
                    {
                        case State.Init:
                            _parameters = arg1 as CbParameters;

                            if (arg2 != null)
                            {
                                _currentState = (State)arg2;
                            }
                            else
                            {
                                _currentState = State.SelectEntry;
                            }
                            break;

                        case State.SelectEntry:
                            // Sent on every pass, including passes caused by Refresh or by a
                            // trigger that has no case below.
                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.Settings,
                                _menuIndex);

                            switch (GetTrigger())
                            {
                                case Trigger.Up:
                                    MenuIndex--;
                                    break;

                                case Trigger.Down:
                                    MenuIndex++;
                                    break;

                                case Trigger.Enter:
                                    {
                                        // Each submenu that uses _selectionIndex starts on its
                                        // first row.
                                        _selectionIndex = 0;

                                        switch (MenuIndex)
                                        {
                                            case 0:
                                                _reloadUi = true;
                                                _currentState = State.ProtocollList;
                                                break;

                                            case 1:
                                                _currentState = State.Display;
                                                break;

                                            case 2:
                                                _currentState = State.Wifi;
                                                break;

                                            case 3:
                                                _currentState = State.LanguageInit;
                                                break;

                                            case 4:
                                                _currentState = State.Transponder;
                                                break;

                                            case 5:
                                                // Entry 5 opens the firmware update only while
                                                // CbCommon.IsBitSet reports bit 3 of LOCK_CHECKBOX
                                                // as clear; otherwise Enter leaves the menu as it
                                                // is.
                                                if (!CbCommon.IsBitSet((byte)_parameters.LOCK_CHECKBOX.Value, 3))
                                                {
                                                    _currentState = State.FirmwareUpdate;
                                                }
                                                break;

                                            case 6:
                                                _currentState = State.Shutdown;
                                                break;

                                            default:
                                                _currentState = State.SelectEntry;
                                                break;
                                        }
                                    }
                                    break;

                                // Canceled makes the next pass return false from RunStateMachine.
                                case Trigger.Close:
                                    _currentState = State.Canceled;
                                    break;

                                // On the main menu a transponder only plays a speech sequence; it
                                // is read only in the transponder submenu.
                                case Trigger.Transponder:
                                    DeviceControl.PlaySpeechSequence(SpeechCommand.TransponderActive);
                                    break;
                            }
                            break;

                        case State.ProtocollList:
                            // Read on every pass, so the wrap bounds follow the current number of
                            // stored operations.
                            int count = CbProtocolDatabase.Instance.GetOperationsCount();

                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.OperationsMask,
                                _selectionIndex,
                                _reloadUi);

                            _reloadUi = false;

                            // The cursor wraps in both directions over 0..count-1: with 5
                            // operations, Up at 0 goes to 4 and Down at 4 goes to 0. Enter has no
                            // effect here.
                            switch (GetTrigger())
                            {
                                case Trigger.Up:
                                    _selectionIndex--;
                                    if (_selectionIndex < 0)
                                    {
                                        _selectionIndex = count - 1;
                                    }
                                    break;

                                case Trigger.Down:
                                    _selectionIndex++;
                                    if (_selectionIndex >= count)
                                    {
                                        _selectionIndex = 0;
                                    }
                                    break;

                                case Trigger.Enter:
                                    break;

                                case Trigger.Close:
                                    _currentState = State.SelectEntry;
                                    break;
                            }
                            break;

                        case State.Display:
                            // Read on every pass, so brightness changes show even while no key is
                            // pressed; the 500 ms refresh thread below supplies those passes.
                            int brightnessValue = DeviceControl.GetDisplayBrightness();

                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.SettingDisplayMask,
                                _selectionIndex,
                                _alarmEnabled,
                                _isLedTestEnabled,
                                brightnessValue);

                            // The flag is a local captured by the thread's lambda, so at most one
                            // such thread runs per visit. Close sets it false, and the thread
                            // stops after its current 500 ms sleep.
                            if (!isDisplaySettingsRefreshThreadActive)
                            {
                                isDisplaySettingsRefreshThreadActive = true;
                                new Thread(() =>
                                {
                                    while (isDisplaySettingsRefreshThreadActive)
                                    {
                                        try
                                        {
                                            Thread.Sleep(500);

                                            // A Refresh makes GetTrigger return. No case handles
                                            // it, so the pass ends and the next one redraws the
                                            // view.
                                            _currentTrigger = Trigger.Refresh;
                                        }
                                        catch (Exception e)
                                        {
                                            CbLogger.Error(GetType(), e);
                                        }
                                    }
                                })
                                {
                                    Name = "DisplaySettingsRefreshThread",
                                    IsBackground = true,
                                    Priority = ThreadPriority.BelowNormal
                                }.Start();
                            }

                            // Rows 0..3 wrap, and row 1 (manual brightness) is skipped while
                            // DisplayAutoBrightness is 1. For example, with auto on, Down from 0
                            // gives 1, which is skipped to 2, and Up from 2 gives 1, which is
                            // skipped to 0.
                            switch (GetTrigger())
                            {
                                case Trigger.Up:
                                    _selectionIndex--;
                                    if (_selectionIndex == 1 && _parameters.DisplayAutoBrightness.Value == 1)
                                    {
                                        _selectionIndex--;
                                    }
                                    if (_selectionIndex < 0)
                                    {
                                        _selectionIndex = 3;
                                    }
                                    break;

                                case Trigger.Down:
                                    _selectionIndex++;
                                    if (_selectionIndex == 1 && _parameters.DisplayAutoBrightness.Value == 1)
                                    {
                                        _selectionIndex++;
                                    }
                                    if (_selectionIndex > 3)
                                    {
                                        _selectionIndex = 0;
                                    }
                                    break;

                                case Trigger.Enter:
                                    switch (_selectionIndex)
                                    {
                                        case 0:
                                            // 0 becomes 1, and any other value becomes 0.
                                            _parameters.DisplayAutoBrightness.Value = (short)(_parameters.DisplayAutoBrightness.Value == 0 ? 1 : 0);
                                            break;

                                        case 1:
                                            // Steps the brightness up by one and wraps to MinValue
                                            // once MaxValue is reached. With a minimum of 1 and a
                                            // maximum of 3, repeated Enter goes 2 → 3 → 1.
                                            if (_parameters.DisplayBrightness.Value >= _parameters.DisplayBrightness.MaxValue)
                                            {
                                                _parameters.DisplayBrightness.Value = _parameters.DisplayBrightness.MinValue;
                                            }
                                            else
                                            {
                                                _parameters.DisplayBrightness.Value++;
                                            }
                                            break;

                                        case 2:
                                            _alarmEnabled = !_alarmEnabled;
                                            if (_alarmEnabled)
                                                DeviceControl.EnableAlarmSignal();
                                            else
                                                DeviceControl.DisableAlarmSignal();

                                            break;

                                        case 3:
                                            _isLedTestEnabled = !_isLedTestEnabled;
                                            if (_isLedTestEnabled)
                                            {
                                                // Each enable starts a new thread; the lock in
                                                // LedTestThreadMethod makes overlapping ones run one
                                                // after another. Disabling starts nothing, and the
                                                // running thread sees the cleared flag.
                                                new Thread(LedTestThreadMethod)
                                                {
                                                    Name = "LedTestThread",
                                                    IsBackground = true
                                                }.Start();
                                            }
                                            break;
                                    }
                                    // Runs after every Enter, whichever row changed, so the device
                                    // is told to reload parameters right after the change.
                                    _parameters.UpdateParameters();
                                    DeviceControl.ForceReloadingParameter();
                                    break;

                                // Closing also ends the LED test, the alarm output and the refresh
                                // thread, so none of them outlives the submenu.
                                case Trigger.Close:
                                    _currentState = State.SelectEntry;
                                    _isLedTestEnabled = false;
                                    _alarmEnabled = false;
                                    isDisplaySettingsRefreshThreadActive = false;
                                    DeviceControl.DisableAlarmSignal();
                                    break;

                            }
                            break;
                        case State.Wifi:
                            // The last argument is the busy flag: false on normal passes, and true
                            // only while Wi-Fi is being switched.
                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.SettingWifiMask,
                                _selectionIndex,
                                false);

                            // Guarded by a field rather than a local, so at most one Wi-Fi refresh
                            // thread is started per instance while the field stays true; the
                            // thread posts Refresh every second.
                            if (!_isWifiBluetoothViewUpdateThreadActive)
                            {
                                _isWifiBluetoothViewUpdateThreadActive = true;
                                new Thread(() =>
                                {
                                    while (_isWifiBluetoothViewUpdateThreadActive)
                                    {
                                        try
                                        {
                                            Thread.Sleep(1000);

                                            _currentTrigger = Trigger.Refresh;
                                        }
                                        catch (Exception e)
                                        {
                                            CbLogger.Error(GetType(), e);
                                        }
                                    }
                                })
                                {
                                    Name = "WifiBluetoothUpdateThread",
                                    IsBackground = true,
                                }.Start();
                            }

                            // Rows 0..2 wrap, and row 2 (Bluetooth connect) is skipped while
                            // EnableBluetooth is 0. For example, with Bluetooth off, Down from 1
                            // gives 2, which is skipped to 3, which wraps to 0.
                            switch (GetTrigger())
                            {
                                case Trigger.Up:
                                    _selectionIndex--;
                                    if ((_parameters.EnableBluetooth.Value == 0) &&
                                        (_selectionIndex == 2))
                                    {
                                        _selectionIndex--;
                                    }
                                    if (_selectionIndex < 0)
                                    {
                                        _selectionIndex = 2;
                                    }
                                    break;

                                case Trigger.Down:
                                    _selectionIndex++;
                                    if ((_parameters.EnableBluetooth.Value == 0) &&
                                        (_selectionIndex == 2))
                                    {
                                        _selectionIndex++;
                                    }
                                    if (_selectionIndex > 2)
                                    {
                                        _selectionIndex = 0;
                                    }
                                    break;

                                case Trigger.Enter:
                                    switch (_selectionIndex)
                                    {
                                        case 0:
                                            // The busy view is shown before the Wi-Fi commands,
                                            // which run on this thread and hold the loop until
                                            // they return.
                                            UI.Instance.SendRequest(UiReq.Set_View,
                                                UiViewId.SettingWifiMask,
                                                _selectionIndex,
                                                true);
                                            // The finally clears the busy view even if a Wi-Fi
                                            // call throws; the exception then reaches the outer
                                            // catch, which ends RunStateMachine with false.
                                            try
                                            {
                                                if (_parameters.EnableWifi.Value == 1)
                                                {
                                                    // Switching off stops the access point before
                                                    // sending the Wi-Fi stop command; switching on sends
                                                    // the start command before enabling the access
                                                    // point.
                                                    _parameters.EnableWifi.Value = 0;
                                                    DeviceControl.SetWifiAp(false);
                                                    DeviceControl.SetWifiCmd(CbCommon.WifiCmd.Stop);
                                                    UI.Instance.SendRequest(UiReq.Set_View,
                                                        UiViewId.SettingWifiMask,
                                                        _selectionIndex,
                                                        false);
                                                }
                                                else
                                                {
                                                    _parameters.EnableWifi.Value = 1;
                                                    DeviceControl.SetWifiCmd(CbCommon.WifiCmd.Start);
                                                    DeviceControl.SetWifiAp(true);
                                                }
                                            }
                                            finally
                                            {
                                                UI.Instance.SendRequest(UiReq.Set_View,
                                                    UiViewId.SettingWifiMask,
                                                    _selectionIndex,
                                                    false);
                                            }

                                            _parameters.UpdateParameters();
                                            break;

                                        case 1:
                                            // Only the parameter is toggled; no Bluetooth command
                                            // is sent here. Its new value decides whether row 2
                                            // can be reached.
                                            if (_parameters.EnableBluetooth.Value == 1)
                                            {
                                                _parameters.EnableBluetooth.Value = 0;
                                            }
                                            else
                                            {
                                                _parameters.EnableBluetooth.Value = 1;
                                            }

                                            _parameters.UpdateParameters();
                                            break;

                                        case 2:
                                            // Sends a Bluetooth connect command naming a fixed
                                            // device.
                                            DeviceControl.SetBluetoothCmd(CbCommon.BluetoothCmd.ConnectDeviceName, "Alarm-Trupp-1-Alarm");
                                            break;
                                    }
                                    break;

                                case Trigger.Close:
                                    _currentState = State.SelectEntry;
                                    break;
                            }
                            break;

                        case State.Transponder:
                            // Shows the last transponder read in this call, which is null until
                            // the first read, with no key passed.
                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.SettingTransponderMask,
                                transponder,
                                0);

                            switch (GetTrigger())
                            {
                                // Up, Down and Enter change no settings here. Each sends the view
                                // the input that SetKey maps to that trigger, and only Close
                                // leaves this screen.
                                case Trigger.Up:
                                    UI.Instance.SendRequest(UiReq.Set_View,
                                        UiViewId.SettingTransponderMask,
                                        null,
                                        CbCommon.GpioList.UsersButton4);
                                    break;

                                case Trigger.Down:
                                    UI.Instance.SendRequest(UiReq.Set_View,
                                        UiViewId.SettingTransponderMask,
                                        null,
                                        CbCommon.GpioList.UsersButton3);
                                    break;

                                case Trigger.Enter:
                                    UI.Instance.SendRequest(UiReq.Set_View,
                                        UiViewId.SettingTransponderMask,
                                        null,
                                        CbCommon.GpioList.SpareInput1);
                                    break;

                                case Trigger.Transponder:
                                    // A null result is replaced by a transponder with blank
                                    // fields, so the view always receives an object with Serial,
                                    // Uid and Name set.
                                    transponder = DeviceControl.GetTransponder();
                                    if (transponder == null)
                                    {
                                        transponder = new Transponder()
                                        {
                                            Serial = "    ",
                                            Uid = "    ",
                                            Name = "     "
                                        };
                                    }
                                    UI.Instance.SendRequest(UiReq.Set_View,
                                        UiViewId.SettingTransponderMask,
                                        transponder,
                                        CbCommon.GpioList.SpareInput2);
                                    break;

                                case Trigger.Close:
                                    _currentState = State.SelectEntry;
                                    break;
                            }
                            break;

                        case State.LanguageInit:
                            // The language pack part of the view starts as "NoLangPack" until the
                            // USB thread finds a stick.
                            langSetView = "NoLangPack";

                            continents.Clear();
                            continents.AddRange(LocationManager.GetAllContinents());

                            countryInfo = LocationManager.Instance.GetCurrentCountryInfo();

                            // Preselects the current continent, country and time zone. Countries
                            // and time zones are loaded for the selected continent, so the
                            // continent has to be selected first.
                            continents.SelectIndex = continents.IndexOf(countryInfo.Continent);

                            countryNames.Clear();
                            countryNames.AddRange(LocationManager.Instance.GetAllCountriesOfContinent(continents.SelectedText));
                            countryNames.SelectIndex = countryNames.IndexOf(countryInfo.CountryName);

                            timeZones.Clear();
                            timeZones.AddRange(LocationManager.Instance.GetAllTimezonesOfContinent(continents.SelectedText));
                            timeZones.SelectIndex = timeZones.IndexOf(LocationManager.Instance.GetCurrentTimezone());

                            // The cursor column starts at the continent list.
                            selectionIndex = 0;

                            _currentState = State.Language;
                            break;

                        case State.Language:
                            // The full view is sent each pass. The language pack thread changes
                            // langSetView and posts a trigger, so its status appears on the
                            // following pass.
                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.SettingLanguageMask,
                                langSetView,
                                selectionIndex,
                                continents,
                                countryNames,
                                timeZones,
                                languageNames);

                            // Started on the first pass of this screen. It clears its own flag
                            // once it has language names, and every exit from this screen clears
                            // it too.
                            if (!isLanguagePackInstallThreadActive)
                            {
                                isLanguagePackInstallThreadActive = true;
                                new Thread(() =>
                                {
                                    while (isLanguagePackInstallThreadActive)
                                    {
                                        try
                                        {
                                            switch (langInstallThreadState)
                                            {
                                                // A stick already present when the thread starts
                                                // keeps it in Start. Names are read only after one
                                                // poll has seen no stick and a later poll sees one.
                                                case LangInstallThreadState.Start:
                                                    if (!DeviceControl.IsLanguagePackUSBStickAvailable())
                                                    {
                                                        langInstallThreadState = LangInstallThreadState.WaitForUsbStick;
                                                    }
                                                    break;

                                                case LangInstallThreadState.WaitForUsbStick:
                                                    if (DeviceControl.IsLanguagePackUSBStickAvailable())
                                                    {
                                                        langSetView = "SelectLangBusy";
                                                        _currentTrigger = Trigger.Refresh;

                                                        // Names arrive as one string separated by '|' with
                                                        // empty parts dropped, so "A|B||C" gives A, B and C.
                                                        // A null or empty result keeps the thread waiting,
                                                        // and it reads again 100 ms later.
                                                        string languageNamesStr = DeviceControl.GetLanguagePackLanguageNames();
                                                        CbLogger.Info(GetType(), $"Found the following LanguagePackLanguageNames: {languageNamesStr}");

                                                        if (!string.IsNullOrEmpty(languageNamesStr))
                                                        {
                                                            languageNames.Clear();
                                                            languageNames.AddRange(languageNamesStr.Split('|', StringSplitOptions.RemoveEmptyEntries));
                                                            langSetView = "SelectLang";
                                                            // LangInstall moves the loop to the language pack
                                                            // selection. Stopping the thread here means the
                                                            // names are read once.
                                                            _currentTrigger = Trigger.LangInstall;
                                                            isLanguagePackInstallThreadActive = false;
                                                        }
                                                    }
                                                    break;

                                                default:
                                                    break;
                                            }

                                            // Polls every 100 ms, and also after an exception has
                                            // been logged.
                                            Thread.Sleep(100);
                                        }
                                        catch (Exception e)
                                        {
                                            CbLogger.Error(GetType(), e);
                                        }
                                    }
                                })
                                {
                                    Name = "LanguagePackInstallThread",
                                    IsBackground = true,
                                }.Start();
                            }

                            // Up and Down move within the list of the current column and wrap. Up
                            // compares the value before decrementing, so 0 wraps to Count-1: with
                            // 5 entries, 0 → 4.
                            switch (GetTrigger())
                            {
                                case Trigger.Down:
                                    selectLists[selectionIndex].SelectIndex++;
                                    if (selectLists[selectionIndex].SelectIndex >= selectLists[selectionIndex].Count)
                                    {
                                        selectLists[selectionIndex].SelectIndex = 0;
                                    }
                                    break;

                                case Trigger.Up:
                                    if (selectLists[selectionIndex].SelectIndex-- == 0)
                                    {
                                        selectLists[selectionIndex].SelectIndex = selectLists[selectionIndex].Count - 1;
                                    }
                                    break;

                                case Trigger.Enter:
                                    // Enter moves to the next column. On the last column (time
                                    // zones) it applies the selected country and time zone and
                                    // returns to the menu; Close works the other way and leaves
                                    // from the first column. Both exits stop the USB thread.
                                    if (selectionIndex < selectLists.Length - 1)
                                    {
                                        selectionIndex++;
                                    }
                                    else
                                    {
                                        langSetView = "InstallLangBusy";
                                        UI.Instance.SendRequest(UiReq.Set_View,
                                            UiViewId.SettingLanguageMask,
                                            langSetView,
                                            selectionIndex,
                                            continents,
                                            countryNames,
                                            timeZones,
                                            languageNames);

                                        LocationManager.Instance.SetCountry(countryNames.SelectedText);
                                        LocationManager.Instance.SetTimezone(timeZones.SelectedText);

                                        isLanguagePackInstallThreadActive = false;
                                        _currentState = State.SelectEntry;
                                    }
                                    break;

                                case Trigger.Close:
                                    if (selectionIndex > 0)
                                    {
                                        selectionIndex--;
                                    }
                                    else
                                    {
                                        isLanguagePackInstallThreadActive = false;
                                        _currentState = State.SelectEntry;
                                    }
                                    break;

                                // The USB thread found language names, so the location screen is
                                // left for the language pack selection.
                                case Trigger.LangInstall:
                                    isLanguagePackInstallThreadActive = false;
                                    CbLogger.Info(GetType(), $"USB-Stick with language pack detected.");

                                    _selectionIndex = 0;
                                    _currentState = State.LanguageSelect;
                                    break;
                            }

                            // Runs after every trigger, so a continent change reloads that
                            // continent's countries and time zones in the same pass, before the
                            // next view.
                            countryNames.Clear();
                            countryNames.AddRange(LocationManager.Instance.GetAllCountriesOfContinent(continents.SelectedText));

                            timeZones.Clear();
                            timeZones.AddRange(LocationManager.Instance.GetAllTimezonesOfContinent(continents.SelectedText));

                            // While the country column is active, the first time zone whose name
                            // contains the selected country's capital is selected; if none
                            // matches, the time zone selection is left alone.
                            if (selectionIndex == 1)
                            {
                                string z = timeZones.FirstOrDefault(tzn => tzn.Contains(LocationManager.Instance.GetCapitalOfCountry(countryNames.SelectedText)));

                                if (z != null)
                                {
                                    timeZones.SelectIndex = timeZones.IndexOf(z);
                                }
                            }
                            break;

                        case State.LanguageSelect:
                            // Only languageNames is sent; the location lists are passed as null.
                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.SettingLanguageMask,
                                langSetView,
                                selectionIndex,
                                null,
                                null,
                                null,
                                languageNames);

                            switch (GetTrigger())
                            {
                                case Trigger.Up:
                                    // Same wrapping as the location lists: Up compares the old
                                    // value, so 0 goes to Count-1.
                                    if (languageNames.SelectIndex-- == 0)
                                    {
                                        languageNames.SelectIndex = languageNames.Count - 1;
                                    }
                                    break;

                                case Trigger.Down:
                                    languageNames.SelectIndex++;
                                    if (languageNames.SelectIndex >= languageNames.Count)
                                    {
                                        languageNames.SelectIndex = 0;
                                    }
                                    break;

                                case Trigger.Enter:
                                    CbLogger.Info(GetType(), $"Install language pack: {languageNames.SelectedText}...");
                                    langSetView = "InstallLangBusy";
                                    UI.Instance.SendRequest(UiReq.Set_View,
                                        UiViewId.SettingLanguageMask,
                                        langSetView,
                                        selectionIndex,
                                        null,
                                        null,
                                        null,
                                        languageNames);

                                    // Before installing, power-save standby, the signal monitor
                                    // and system events are switched off. The Reboot state
                                    // follows, and nothing in this class switches them back on.
                                    CbSystem.GetInstance(SystemStatus.Functions).PowerManagement.ChangeStandbyMode(StandbyMode.DisableOnlyPowerSave);
                                    SignalMonitor.Instance.Disable();
                                    CbSystem.DisableEvents = true;

                                    // Runs on this thread, so the loop moves to Reboot only after
                                    // the call returns.
                                    DeviceControl.InstallLanguagePack(languageNames.SelectedText);

                                    _currentState = State.Reboot;
                                    break;

                                case Trigger.Close:
                                    _currentState = State.SelectEntry;
                                    break;
                            }
                            break;

                        case State.FirmwareUpdate:
                            // Posts Refresh every second so the sub-state polling below runs
                            // without key presses. Close and reaching 100% stop it.
                            if (!isFirmwareUpdateRefreshThreadActive)
                            {
                                isFirmwareUpdateRefreshThreadActive = true;
                                new Thread(() =>
                                {
                                    while (isFirmwareUpdateRefreshThreadActive)
                                    {
                                        try
                                        {
                                            Thread.Sleep(1000);

                                            _currentTrigger = Trigger.Refresh;
                                        }
                                        catch (Exception e)
                                        {
                                            CbLogger.Error(GetType(), e);
                                        }
                                    }
                                })
                                {
                                    Name = "FirmwareUpdateRefreshThread",
                                    IsBackground = true,
                                    Priority = ThreadPriority.BelowNormal
                                }.Start();
                            }

                            // Sub-state work runs before the view is sent and the trigger is read.
                            // An Enter on one pass therefore takes effect on the next, and the
                            // view always shows the sub-state just reached.
                            switch (isFirmwareUpdateSearchActive)
                            {
                                case FwUpdateScanning:
                                    if (DeviceControl.IsFirmwareUsbStickAvailable())
                                    {
                                        fwScanningCounter = 0;
                                        isFirmwareUpdateStarted = false;
                                        firmwareUpdateInfo = string.Empty;
                                        isFirmwareUpdateSearchActive = FwUpdateUsbStickDetected;
                                    }
                                    break;

                                case FwUpdateUsbStickDetected:
                                    // A version is read on each pass while the stick is present.
                                    // The counter check uses the old value: empty reads with
                                    // counter 0, 1 and 2 stay here, and the fourth consecutive one
                                    // returns to scanning, about four one-second passes.
                                    fwUpdateVersion = DeviceControl.GetFirmwareVersion();
                                    if (fwUpdateVersion.Length > 0)
                                    {
                                        isFirmwareUpdateSearchActive = FwUpdateFirmwareFound;
                                    }
                                    else
                                    {
                                        if (fwScanningCounter++ >= 3)
                                        {
                                            fwUpdateVersion = string.Empty;
                                            isFirmwareUpdateSearchActive = FwUpdateScanning;
                                        }
                                    }
                                    break;

                                case FwUpdateFirmwareFound:

                                    // Removing the stick returns the screen to scanning.
                                    if (!DeviceControl.IsFirmwareUsbStickAvailable())
                                    {
                                        fwUpdateVersion = string.Empty;
                                        isFirmwareUpdateSearchActive = FwUpdateScanning;
                                    }
                                    // Set by Enter on an earlier pass and cleared here, so the
                                    // update is started once. Starting switches off power-save
                                    // standby, the signal monitor and events; the Error branch
                                    // below switches them back on.
                                    if (isFirmwareUpdateStarted)
                                    {
                                        isFirmwareUpdateStarted = false;
                                        CbSystem.GetInstance(SystemStatus.Functions).PowerManagement.ChangeStandbyMode(StandbyMode.DisableOnlyPowerSave);
                                        SignalMonitor.Instance.Disable();
                                        CbSystem.DisableEvents = true;
                                        DeviceControl.StartFirmwareUpdate();
                                        isFirmwareUpdateSearchActive = FwUpdateUpdating;
                                    }
                                    break;

                                case FwUpdateUpdating:
                                    firmwareUpdateInfo = DeviceControl.GetFirmwareProgress();
                                    // Completion and failure are recognised only by text in the
                                    // progress string. "100%" leads to Reboot, "Error" switches the
                                    // settings' standby, the signal monitor and events back on and
                                    // returns to scanning, and anything else keeps polling.
                                    if (firmwareUpdateInfo.Contains("100%"))
                                    {
                                        // Stopping the refresh thread leaves the Reboot notice to
                                        // be redrawn only by key triggers.
                                        isFirmwareUpdateRefreshThreadActive = false;
                                        _currentState = State.Reboot;
                                    }
                                    else if (firmwareUpdateInfo.Contains("Error"))
                                    {
                                        CbSystem.GetInstance(SystemStatus.Functions).PowerManagement.ChangeStandbyMode(StandbyMode.Disabled);
                                        SignalMonitor.Instance.Enable();
                                        CbSystem.DisableEvents = false;
                                        isFirmwareUpdateSearchActive = FwUpdateScanning;
                                    }
                                    break;
                            }

                            // Arguments are the sub-state, the installed version, the version
                            // found on the stick and the latest progress text.
                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.FirmwareUpdateMask,
                                isFirmwareUpdateSearchActive,
                                CbSystem.GetCheckboxVersion().ToString(),
                                fwUpdateVersion,
                                firmwareUpdateInfo);

                            switch (GetTrigger())
                            {
                                case Trigger.Enter:
                                    // Enter only counts when a firmware version has been found. It
                                    // just sets the start flag, and the update begins on the next
                                    // pass.
                                    if (isFirmwareUpdateSearchActive != FwUpdateUpdating)
                                    {
                                        if (isFirmwareUpdateSearchActive == FwUpdateFirmwareFound)
                                        {
                                            isFirmwareUpdateStarted = true;
                                        }
                                    }
                                    break;

                                case Trigger.Close:
                                    // Close is ignored while updating. Otherwise it clears all
                                    // firmware screen locals, stops the refresh thread and returns
                                    // to the menu, so the next visit starts scanning afresh.
                                    if (isFirmwareUpdateSearchActive != FwUpdateUpdating)
                                    {
                                        fwUpdateVersion = string.Empty;
                                        isFirmwareUpdateSearchActive = FwUpdateScanning;
                                        firmwareUpdateInfo = string.Empty;
                                        isFirmwareUpdateStarted = false;
                                        isFirmwareUpdateRefreshThreadActive = false;
                                        _currentState = State.SelectEntry;
                                    }
                                    break;
                            }
                            break;

                        case State.Reboot:
                            // Every trigger other than Enter only redraws this notice; Enter
                            // reboots the device.
                            UI.Instance.SendRequest(UiReq.Set_View,
                                  UiViewId.NotificationForm,
                                  UiNotificationType.Info,
                                  UiNotificationId.FwReboot,
                                  UiNotificationButtons.Ok);

                            if (GetTrigger() == Trigger.Enter)
                            {
                                DeviceControl.RebootCheckbox20();
                            }

                            break;

                        case State.Shutdown:
                            UI.Instance.SendRequest(UiReq.Set_View,
                                UiViewId.ShutDownMask,
                                _selectionIndex);

                            // Three rows wrap: 0 shuts down, 1 reboots and 2 returns to the menu,
                            // as does Close.
                            switch (GetTrigger())
                            {
                                case Trigger.Up:
                                    _selectionIndex--;
                                    if (_selectionIndex < 0)
                                    {
                                        _selectionIndex = 2;
                                    }
                                    break;

                                case Trigger.Down:
                                    _selectionIndex++;
                                    if (_selectionIndex > 2)
                                    {
                                        _selectionIndex = 0;
                                    }
                                    break;

                                case Trigger.Enter:
                                    switch (_selectionIndex)
                                    {
                                        case 0:
                                            // Shutdown and reboot run on this thread; if the call
                                            // returns, the shutdown screen is drawn again on the
                                            // next pass.
                                            DeviceControl.ShutDownCheckbox20();
                                            break;

                                        case 1:
                                            DeviceControl.RebootCheckbox20();
                                            break;

                                        case 2:
                                            _currentState = State.SelectEntry;
                                            break;

                                        default: break;
                                    }
                                    break;

                                case Trigger.Close:
                                    _currentState = State.SelectEntry;
                                    break;
                            }

                            break;

                        case State.Canceled:
                            // _currentState is left at Canceled when this returns.
                            return false;

                        default: break;
                    }
                }
            }
            catch (Exception e)
            {
                CbLogger.Error(GetType(), e);

                return false;
            }

            return false;
        }

        /// <summary>
        /// Posts a Refresh so a loop blocked in GetTrigger returns and redraws the current view.
        /// </summary>
        public void Refresh()
        {
            _currentTrigger = Trigger.Refresh;
        }

        #region private methods
        /// <summary>
        /// Blocks the loop thread, polling every 10 ms, until a trigger is pending and
        /// CbSystem.IsAlarmEnabled is false. It then returns the trigger and clears the slot to
        /// None, so each trigger is handled once. While the alarm is enabled, a pending trigger is
        /// held, not dropped. Every RemoteTriggerCount waits it posts RemoteRequested if a remote
        /// connection is active, which lets RunStateMachine's loop condition see the connection.
        /// </summary>
        private Trigger GetTrigger()
        {
            while ((_currentTrigger == Trigger.None) || CbSystem.IsAlarmEnabled)
            {
                Thread.Sleep(10);

                if (++remoteTriggerCouner >= RemoteTriggerCount)
                { 
                    remoteTriggerCouner = 0;

                    if (SignalMonitor.Instance.IsRemoteConnectionActive)
                    {
                        _currentTrigger = Trigger.RemoteRequested;
                    }
                }
            }

            Trigger retTrigger = _currentTrigger;

            _currentTrigger = Trigger.None;
            return retTrigger;
        }
        #endregion
        /// <summary>
        /// Maps button events to triggers. SpareInput2 acts on press and the four navigation
        /// buttons act on release; other keys are ignored.
        /// </summary>
        public void SetKey(KeyboardEventArgs keyEvent)
        {
            switch (keyEvent.Status)
            {
                case CbCommon.KeyStatus.Down:
                    switch (keyEvent.Key)
                    {
                        case CbCommon.GpioList.SpareInput2:
                            _currentTrigger = Trigger.Transponder;
                            break;

                        default: break;
                    }
                    break;
                case CbCommon.KeyStatus.Up:
                    switch (keyEvent.Key)
                    {
                        case CbCommon.GpioList.UsersButton4:
                            _currentTrigger = Trigger.Up;
                            break;

                        case CbCommon.GpioList.UsersButton3:
                            _currentTrigger = Trigger.Down;
                            break;

                        case CbCommon.GpioList.SpareInput1:
                            _currentTrigger = Trigger.Enter;
                            break;

                        case CbCommon.GpioList.UsersButton5:
                            _currentTrigger = Trigger.Close;
                            break;

                        default: break;
                    }
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Init is the default value of _currentState; arg2 of RunStateMachine can name any of
        /// these as the start state.
        /// </summary>
        public enum State
        {
            Init,
            SelectEntry,
            ProtocollList,
            Display,
            Wifi,
            Bluetooth,
            Transponder,
            Sound,
            LanguageInit,
            Language,
            Region,
            Shutdown,
            Canceled,
            FirmwareUpdate,
            Reboot,
            LanguageReboot,
            LanguageSelect,
        }

        /// <summary>
        /// None marks an empty trigger slot and is never returned by GetTrigger, whose wait loop
        /// runs while the slot holds None.
        /// </summary>
        enum Trigger
        {
            None,
            Up,
            Down,
            Enter,
            Close,
            FwReboot,
            Transponder,
            Refresh,
            LangInstall,
            RemoteRequested,
        }

        /// <summary>
        /// States of the language pack USB thread: Start waits until no stick is seen, and
        /// WaitForUsbStick waits for a stick with readable language names.
        /// </summary>
        enum LangInstallThreadState
        {
            Start,
            WaitForUsbStick,
        }

        #region private fields

        /// <summary>
        /// Lock object used only by LedTestThreadMethod, which holds it for a whole test cycle.
        /// </summary>
        object syncRoot = new object();

        #endregion
    }
}
