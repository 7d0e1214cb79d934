/*
 * Starts the device application: Main sets up logging and event wiring, picks a run mode from the
 * first command-line argument, starts keyboard input, the power-input receiver and the monitoring
 * remote, then runs the LandeVo state machine loop on the main thread. Key events flow from
 * KeyboardControl or the console emulator into KeyStatusChanged, which hands them either to a sub
 * state machine or to KeyInputInterpreter; commands the interpreter raises come back through
 * CommandReceived and are injected into the main state machine. A fatal error ends in an error
 * view, a wait for the OK key and a reboot.
 */
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using CbRemote;
using EM.LandeVo;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using static Checkbox20_CommonTypes.CbCommon;

namespace Checkbox20
{
    class Program
    {
        private static KeyboardControl _keyboardControl = new KeyboardControl();
        private static Checkbox20.StateMachine.IStateMachine? _currentStatemachine = null;
        private static Checkbox20.LandeVo.MainState _stateMachine = new Checkbox20.LandeVo.MainState();

        /// <summary>
        /// Runs in the caller's thread and returns only after a fatal exception, since the outer
        /// loop has no other exit.
        /// </summary>
        static void StateMachineRunThread()
        {
            Exception? lastException = null;

            while (true)
            {
                try
                {
                    Thread.Sleep(100);

                    // Runs cycles back to back while RunCycle returns true, then pauses 100 ms
                    // before polling again.
                    while (_stateMachine.RunCycle())
                    {

                    }
                }
                catch (EM.LandeVo.LandeVoMissingTransitionException emex)
                {
                    // A missing transition is logged and the machine keeps running from the next
                    // poll.
                    CbLogger.Error(typeof(Program), "Missing transition was found!", emex);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    CbLogger.Error(typeof(Program), "Fatal-Exception occurred! Exit Statemachine!", ex);
                    break;
                }
            }


            // lastException is set only on the fatal path, so reaching here means the error view
            // is shown, the OK key is awaited with a timeout of 30000 and the device reboots.
            if (lastException != null)
            {
                //Error-Mask
                UI.Instance.SendRequest(UiReq.Set_View, UiViewId.ErrorMask, lastException.Message);
                KeyInputInterpreter.Instance.WaitForCommand(Checkbox20.LandeVo.MainCommands.OkKeyPressed, 30000);
                DeviceControl.RebootCheckbox20();
            }
        }

        static void Main(string[] args)
        {
            Exception? lastException = null;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                string hostname = "unknown-checkbox";
                // The host name becomes the log file prefix, falling back to unknown-checkbox when
                // the file is missing.
                if (File.Exists("/etc/hostname"))
                    hostname = File.ReadAllText("/etc/hostname");

                CbLogger.Init(CbLogger.LogLevel.DEBUG, CbCommon.LogDirectory, $"{hostname}-app", CbProtocolDatabase.Instance.Filename, 100);
                CbLogger.Info(typeof(Program), $"Startup Checkbox20 V{Assembly.GetExecutingAssembly().GetName().Version}");

                _stateMachine.StatePathChanged += _stateMachine_StatePathChanged;
                KeyInputInterpreter.Instance.CommandReceived += KeyInputInterpreter_CommandReceived;

                // Only the first argument selects the mode, matched with Contains and checked in
                // the order keyemu, debug, uimon, nosleep; an argument matching none of them runs
                // no mode setup, and no arguments means normal mode with both LEDs on.
                if(args.Count() > 0)
                {
                    if(args.First().ToString().Contains("keyemu"))
                    {
                        // Key emulation runs the system in DEBUG status and adds arrow keys and
                        // space from the console as key input.
                        CbSystem.GetInstance(SystemStatus.DEBUG);
                        KeyboardEmulation();
                    }
                    else if(args.First().ToString().Contains("debug"))
                    {
                        CbCommon.Status = SystemStatus.DEBUG;

                        // Optional second and third arguments are parsed as the development PC and
                        // device addresses; IPAddress.Parse throws on a malformed one, which lands
                        // in the catch below and the error view.
                        if(args.Count() > 1)
                        {
                            CbCommon.DebugDevelopmentPcIpAddress = IPAddress.Parse(args[1]);

                            if(args.Count() > 2)
                                CbCommon.DebugDeviceIpAddress = IPAddress.Parse(args[2]);
                        }

                        CbSystem.GetInstance(SystemStatus.DEBUG);

                        DeviceControl.SetGpioValue(GpioList.DiagnosisLed, GpioStatus.HIGH);
                        DeviceControl.SetGpioValue(GpioList.NetworkLed, GpioStatus.HIGH);
                        UI.Instance.SendRequest(UiReq.Set_MainStatus, UiMainStatus.Header_Debug);
                    }
                    else if(args.First().ToString().Contains("uimon"))
                    {
                        if (args.Count() > 1)
                        {
                            CbCommon.DebugDevelopmentPcIpAddress = IPAddress.Parse(args[1]);
                        }

                        CbCommon.IsUIMonitoringEnabled= true;
                    }
                    else if(args.First().ToString().Contains("nosleep"))
                    {
                        //Ohne Sleep, für VDV-Hersteller
                        CbSystem.GetInstance(SystemStatus.NOSLEEP);

                        DeviceControl.SetGpioValue(GpioList.DiagnosisLed, GpioStatus.HIGH);
                        DeviceControl.SetGpioValue(GpioList.NetworkLed, GpioStatus.HIGH);
                    }
                    
                }
                else
                {
                    DeviceControl.SetGpioValue(GpioList.DiagnosisLed, GpioStatus.HIGH);
                    DeviceControl.SetGpioValue(GpioList.NetworkLed, GpioStatus.HIGH);

                    CbSystem.GetInstance(SystemStatus.NORMAL);
                }

                _keyboardControl.Init();
                _keyboardControl.KeyStatusChanged += KeyboardControl_KeyStatusChanged;

                // Constructing PowerInsReceiver seeds the power flag and starts its listener
                // thread.
                PowerInsReceiver powerInsReceiver = new PowerInsReceiver();

                _ = new MonitoringRemote();

                // Blocks here for the life of the application; it returns only after a fatal state
                // machine error.
                StateMachineRunThread();
                DeviceControl.RebootCheckbox20();
            }
            catch(Exception ex)
            {
                lastException = ex;
                CbLogger.Error(typeof(Program), ex);
            }

            // Startup failures such as a bad address argument end the same way as a fatal state
            // machine error: error view, wait for OK, reboot.
            if(lastException != null)
            {
                //Error-Mask
                UI.Instance.SendRequest(UiReq.Set_View, UiViewId.ErrorMask, lastException.Message);
                KeyInputInterpreter.Instance.WaitForCommand(Checkbox20.LandeVo.MainCommands.OkKeyPressed, 30000);
                DeviceControl.RebootCheckbox20();
            }
        }

        private static void _stateMachine_StatePathChanged(object? sender, StatePathChangedEventArgs e)
        {
            CbLogger.Info(typeof(Program), $"***StateMachine: old: {e.OldStatePath} >>> new: {e.NewStatePath}");
        }

        private static void KeyboardEmu(KeyboardEventArgs args)
        {
            KeyboardControl_KeyStatusChanged(null, args);
        }

        /// <summary>
        /// Closes the loop from key to command: commands built by KeyInputInterpreter from keys go
        /// into the main state machine.
        /// </summary>
        private static void KeyInputInterpreter_CommandReceived(object? sender, CommandEventArgs e)
        {
            _stateMachine?.InjectCommand(e.Command);
        }

        /// <summary>
        /// While the inner state is named Service or SetLocation the raw key goes straight to that
        /// state's sub state machine, so KeyInputInterpreter is not given those keys.
        /// </summary>
        private static void KeyboardControl_KeyStatusChanged(object? sender, KeyboardEventArgs e)
        {
            if (_stateMachine != null)
            {
                // The cast relies on a state named Service being a ServiceState; names are
                // compared as exact strings.
                if (_stateMachine.CurrentInnerState.Name == "Service")
                {
                    ((Checkbox20.LandeVo.ServiceState)_stateMachine.CurrentInnerState).SubStateMachine.SetKey(e);
                }
                else if (_stateMachine.CurrentInnerState.Name == "SetLocation")
                {
                    ((Checkbox20.LandeVo.SetLocationState)_stateMachine.CurrentInnerState).SubStateMachine.SetKey(e);
                }
                else
                {
                    KeyInputInterpreter.Instance.ProvideKeyInfo(e);
                }
            }
            
            if (_currentStatemachine != null)
            {
                _currentStatemachine.SetKey(e);
            }
        }

        private static void KeyboardEmulation()
        {
            new Thread(new ThreadStart(KeyboardEmuThread))
            {
                Name = "KeyboardEmuThread"
                
            }.Start();
        }

        /// <summary>
        /// Each recognised console key is sent as a DOWN event and 50 ms later as UP on the same
        /// args, imitating a short press; space also triggers DeviceControl.GetTransponder.
        /// </summary>
        private static void KeyboardEmuThread()
        {
            while (true)
            {
                KeyboardEventArgs args = new();
                ConsoleKey key = Console.ReadKey().Key;

                switch (key)
                {
                    case ConsoleKey.UpArrow:
                        args.Key = GpioList.UpKey;
                        args.Status = KeyStatus.DOWN;
                        break;
                    case ConsoleKey.DownArrow:
                        args.Key = GpioList.DownKey;
                        args.Status = KeyStatus.DOWN;
                        break;
                    case ConsoleKey.LeftArrow:
                        args.Key = GpioList.LeftKey;
                        args.Status = KeyStatus.DOWN;
                        break;
                    case ConsoleKey.RightArrow:
                        args.Key = GpioList.RightKey;
                        args.Status = KeyStatus.DOWN;
                        break;
                    case ConsoleKey.Spacebar:
                        args.Key = GpioList.OkKey;
                        args.Status = KeyStatus.DOWN;
                        DeviceControl.GetTransponder();
                        break;
                }

                KeyboardEmu(args);
                Thread.Sleep(50);
                args.Status = KeyStatus.UP;
                KeyboardEmu(args);
            }
        }

        /// <summary>
        /// Only logs; the runtime still ends the process after an unhandled exception on any
        /// thread.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            Console.WriteLine(ex.ToString());
            CbLogger.Error(typeof(Program), ex);
        }
    }
}
