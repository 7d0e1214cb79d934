/*
 * WPF entry point of the workbench, with two startup modes chosen from command-line arguments.
 * OnStartup parses the switches into shared runtime context before the base call raises Startup,
 * so App_Startup sees their effect. In export mode, App_Startup initialises the database, fetches
 * export protocols and hands them to an interface assembly loaded at run time, then shuts down
 * with a numeric exit code. Otherwise it shows a splash screen, initialises the database and opens
 * the settings, login or main window. The constructor sets up logging, the exception and
 * assembly-resolve handlers, and records the main thread for IsMainThread.
 */
using IExport;
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using EvteNex;
using CheckBox5_1_Workbench.Windows;

namespace CheckBox5_1_Workbench
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        // import AttachConsole function from kernel32.dll
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));

        private bool _startAppSettingsWindow = false;
        private const int SW_RESTORE = 9;
        /// <summary>
        /// Stays -1 until the constructor runs, so IsMainThread is false for every thread before
        /// the App exists.
        /// </summary>
        private static int _mainThreadId = -1;

        public App()
        {
            // The constructor runs on the thread that will run the dispatcher, so this id is what
            // IsMainThread compares against.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;

            // The log folder must exist and be published to log4net before Configure runs, since
            // the XML config can use the ErrorLogPath property.
            Util.Utils.EnsurePathExists(Context.RuntimeContext.LogFilePath);
            GlobalContext.Properties["ErrorLogPath"] = Context.RuntimeContext.LogFilePath;
            XmlConfigurator.Configure(new FileInfo(Context.RuntimeContext.LogConfig));

            //Setup application exception if exception is not handeld
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            //create application
            Startup += App_Startup;
            //Load missing assemblies from the Bin directory
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // Opening the per-user configuration forces it to be parsed. A corrupt user.config
            // throws here, and deleting the named file lets the settings fall back to their
            // defaults instead of failing later.
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException ex)
            {
                File.Delete(ex.Filename);
            }
        }

        /// <summary>
        /// Called only when normal probing fails to find an assembly; returning null lets the
        /// runtime report its own load failure.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = args.Name.Split(',').FirstOrDefault();

            // Satellite resource assemblies are left to the runtime's culture fallback rather than
            // being searched for in Bin.
            if (string.IsNullOrEmpty(assemblyName) || assemblyName.Contains("resources"))
            {
                return null;
            }

            Log.Error($"Assembly not found! ({args.Name})");

            // The retry path is fixed to BaseDirectory\Bin\<name>.dll, so a "Foo" request looks
            // for Bin\Foo.dll beside the executable.
            var assemblyPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bin", string.Format("{0}.dll", assemblyName));
            Log.Error($"Try to load assembly from: {assemblyPath}");

            try
            {
                return Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                Log.Error("Exception during assambly load!", ex);
            }

            return null;
        }

        private void App_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            try
            {
                // Export mode is set by the /i switch in OnStartup. No window is opened, so each
                // exit path must call Shutdown, and the exit code reports the outcome to the
                // caller.
                if (Context.RuntimeContext.Export.IsExport)
                {
                    try
                    {
                        CbLanguage.CbLanguage.LoadSelectedLang();//load language data

                        // Exit codes in this branch: -2 database init failed or restart, -1 no
                        // protocol data, -4 interface DLL missing, -5 export threw, -3 unknown
                        // interface, -9 any other exception, 0 otherwise.
                        var initStatus = DbInterface.Init_DbInterface();
                        if (initStatus == DB_INIT_STATUS.INIT_FAILED)
                        {
                            Current.Shutdown(-2);
                            return;
                        }
                        if (initStatus == DB_INIT_STATUS.RESTART)
                        {
                            if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoRestartRequired"), string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                            {
                                System.Diagnostics.Process.Start(System.Windows.Application.ResourceAssembly.Location);
                                // No window is open in export mode, so only Shutdown ends this
                                // process; the export was not done, as with a failed init.
                                Current.Shutdown(-2);
                                return;
                            }
                        }

                        // The result is expected to be a List<CbExportProtocolModel>; a null event
                        // args or null Result ends with -1.
                        var exportProtocol = CommInterface.ProcessDataComm(DC_REQ.EXPORT_PROTOCOL, null) as ProcessDataComm_EventArgs;
                        if (exportProtocol == null || exportProtocol.Result == null)
                        {
                            Current.Shutdown(-1);
                            return;
                        }
                        List<CbExportProtocolModel> exportProtocolList = exportProtocol.Result as List<CbExportProtocolModel>;

                        // The "i" key holds the value that followed /i, compared
                        // case-insensitively.
                        if (Context.RuntimeContext.Export.ExportSettings["i"].ToLower() == "lorvonor")
                        {
                            // The module is looked for in an Interface folder beside this
                            // assembly, not in Bin.
                            var importModul = string.Format(@"{0}\Interface\lorvonor.dll", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                            if (!File.Exists(importModul))
                            {
                                Current.Shutdown(-4);
                                return;
                            }

                            // The type is found by name in the loaded DLL and must implement
                            // ICbExportInterface, or the cast throws and the outer catch exits
                            // with -9.
                            var result = Assembly.LoadFrom(importModul).GetType("Asm_LorvoNor.AsmMain");
                            ICbExportInterface instance = (ICbExportInterface)Activator.CreateInstance(result);

                            try
                            {
                                instance.ExportProtocol(exportProtocolList, Context.RuntimeContext.Export.ExportSettings);
                            }
                            catch (Exception)
                            {
                                Current.Shutdown(-5);
                            }
                        }
                        else
                        {
                            ErrorHandler.ShowException(new InvalidDataException(string.Format("Unknown interface:{0}", Context.RuntimeContext.Export.ExportSettings["i"].ToLower())));
                            Current.Shutdown(-3);
                        }
                        Current.Shutdown(0);
                    }
                    catch (Exception)
                    {
                        Current.Shutdown(-9);
                    }
                    return;
                }

                if (IsAlreadyRunning())
                {
                    // Create an abolute transparent window
                    Window w = new Window();
                    // Set a couple of properties
                    // to make the window utterly transparent
                    w.AllowsTransparency = true;
                    w.ShowInTaskbar = false;
                    w.Background = Brushes.Transparent;
                    w.WindowStyle = WindowStyle.None;
                    w.Top = 0; w.Left = 0; w.Width = 1; w.Height = 1;
                    w.Show();

                    var userDecision = System.Windows.Forms.MessageBox.Show("An instance of this program is already running!", "CheckBox Workbench", System.Windows.Forms.MessageBoxButtons.OK);
                    if (userDecision == System.Windows.Forms.DialogResult.OK)
                    {
                        BringOtherInstanceToFront();
                        Current.Shutdown(-1);
                        return;
                    }
                }

                //Initialize splash screen at app startup
                SplashScreen ss = new SplashScreen("/img/Checkbox-SplashScreen.png");
                // Passing false keeps the splash open until one of the branches below closes it.
                ss.Show(false);

                CbLanguage.CbLanguage.LoadSelectedLang();//load language data

                // Set by /settings, including when a failed database init relaunches the program
                // with that switch.
                if (_startAppSettingsWindow)
                {
                    // The settings window runs before database init, so it can be used to repair a
                    // failing connection. The splash stays on top until it is closed.
                    ss.Close(TimeSpan.Zero);
                    new AppSettingsWindow(true).ShowDialog();
                    return;
                }
                switch (DbInterface.Init_DbInterface())
                {
                    case DB_INIT_STATUS.INIT_FAILED:
                        // A failed init starts a new instance with /settings, so the user lands in
                        // the settings window to repair the connection, while this instance exits.
                        System.Diagnostics.Process.Start(System.Windows.Application.ResourceAssembly.Location, "/settings");
                        Current.Shutdown();
                        break;
                    case DB_INIT_STATUS.RESTART:
                        // A restart is offered but not forced; both answers shut this instance
                        // down.
                        if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoRestartRequired"), string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(System.Windows.Application.ResourceAssembly.Location);
                        }
                        Current.Shutdown();
                        break;
                    case DB_INIT_STATUS.INIT_COMPLETED:
                        // The span is in 100 ns ticks: 2,500,000 ticks give a 0.25 s fade of the
                        // splash.
                        ss.Close(new TimeSpan(2500000));
                        StartApplication();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }
        }

        private void StartApplication()
        {
            try
            {
                // With no login users and the AdminLogin setting not equal to "True"
                // (true.ToString(), compared case-sensitively), login is skipped. The session is
                // raised to at least ADMIN with all user data visible, and the main window opens
                // directly.
                if (DbInterface.GetLoginUserList().Count() == 0)
                {
                    if (DbInterface.GetAppSettings()[Appsettings.AdminLogin] != true.ToString())
                    {
                        Context.RuntimeContext.Authorization.DispUserData = DISP_USERDATA.ALL;
                        // Only raises the level, so a higher level already set, such as by the
                        // service switch, is kept.
                        if (Context.RuntimeContext.Authorization.Userlevel < USERLEVEL.ADMIN)
                        {
                            Context.RuntimeContext.Authorization.Userlevel = USERLEVEL.ADMIN;
                        }
                        new MainWindow().Show();
                        return;
                    }
                }
                // Any other case, including when users exist, goes through the login window.
                new LoginWindow().Show();
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }
        }

        /// <summary>
        /// Handles exception from other classes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The exception is shown and logged as fatal before being marked handled.
            ErrorHandler.ShowException(e.Exception);
            Log.Fatal(e.Exception);

            // Marking it handled keeps the dispatcher running, so the application survives
            // exceptions raised on the UI thread.
            e.Handled = true;
        }

        /// <summary>
        /// Runs before the Startup event, because base.OnStartup raises it, so every flag and
        /// export setting set here is in place when App_Startup reads it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                if (e.Args.Any())
                {
                    for (int i = 0; i < e.Args.Count(); i++)
                    {
                        // Switches are matched case-insensitively; unknown arguments are ignored.
                        string arg = e.Args[i].ToLower();
                        switch (arg)
                        {
                            case "/settings":
                                _startAppSettingsWindow = true;
                                break;
                            case "/torvedex_service":
                                Context.RuntimeContext.Authorization.Userlevel = USERLEVEL.TORVEDEX;
                                Context.RuntimeContext.Authorization.DispUserData = DISP_USERDATA.ALL;
                                break;
                            case "/trace":
                                // The pre-increment consumes the directory argument so the loop
                                // does not treat it as a switch. If /trace is the last argument,
                                // the index throws and the catch below reports it, ending parsing.
                                // A path that does not exist leaves tracing off.
                                var arg2 = e.Args[++i];
                                if (Directory.Exists(arg2))
                                {
                                    Poelz.CBComm.CBComm.TraceInit(arg2);
                                }

                                break;
                            case "/i":
                                Context.RuntimeContext.Export.IsExport = true;
                                // Once /i is seen, every argument containing "/" becomes a key
                                // without its slashes, valued by the next argument unless that one
                                // also contains "/". Example: "/i lorvonor /x" gives i=lorvonor and
                                // x="". Arguments before /i are included; keys are lower-cased
                                // like the switches, so "/I" is read as "i".
                                for (int j = 0; j < e.Args.Count(); j++)
                                {
                                    if (!e.Args[j].Contains("/"))
                                    {
                                        continue;
                                    }

                                    var key = e.Args[j].Replace("/", string.Empty).ToLower();
                                    var value = string.Empty;
                                    if (j + 1 < e.Args.Count() && !e.Args[j + 1].Contains("/"))
                                    {
                                        value = e.Args[j + 1];
                                    }

                                    Context.RuntimeContext.Export.ExportSettings.Add(key, value);
                                }
                                break;
                            case "/portname":
                                // The port name is read from the next argument but i is not
                                // advanced, so that value is also examined as a switch on the next
                                // pass.
                                if (e.Args.Length > i + 1 && !string.IsNullOrEmpty(e.Args[i + 1]))
                                {
                                    CommInterface.PortName = e.Args[i + 1];
                                }

                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }

            // Called after the try block, so Startup is still raised even when argument parsing
            // threw.
            base.OnStartup(e);
        }

        protected bool IsAlreadyRunning()
        {
            try
            {
                return false;
            }
            catch
            { }

            return false;
        }

        protected void BringOtherInstanceToFront()
        {
            Process current = Process.GetCurrentProcess();
            // Only processes with the same name as this one are searched, and the current process
            // is skipped.
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (current.Id.Equals(process.Id))
                {
                    continue;
                }

                IntPtr hWnd = process.MainWindowHandle;

                // A minimised window is restored first (SW_RESTORE is 9), because bringing an
                // iconic window to the foreground alone would leave it minimised.
                if (IsIconic(hWnd))
                {
                    ShowWindow(hWnd, SW_RESTORE);
                }

                SetForegroundWindow(hWnd);
                // Stops after the first other instance, so at most one window is activated.
                break;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

        /// <summary>
        /// True only on the thread that constructed the App; used to tell whether the caller is on
        /// the UI thread.
        /// </summary>
        public static bool IsMainThread { get { return Thread.CurrentThread.ManagedThreadId == _mainThreadId; } }
    }
}
