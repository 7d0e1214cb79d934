/*
 * Shows one screen at a time inside a host panel's children and keeps the screens it has created
 * so they can be told about data changes. OpenControl builds a UserControl for a ControlType and
 * passes it to Initialize. For a synchronous IInitializer, Initialize runs it directly; for an
 * IAsyncInitializer, it shows a WaitWindow overlay and runs the slow part on a BackgroundWorker,
 * whose completion handler finishes the screen and removes the overlay. The shared _isInitializing
 * flag blocks further opens until the current screen is ready. OpenWindow shows dialogs owned by
 * the main window, and PublishUpdate pushes change notices to the stored screens and the owned
 * windows.
 */
using CheckBox5_1_Workbench.Controls;
using CheckBox5_1_Workbench.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CheckBox5_1_Workbench
{
    public class ControlController
    {
        /// <summary>
        /// Carries the control being loaded to the background worker, which returns it unchanged as
        /// the result.
        /// </summary>
        class WorkData
        {
            public readonly UserControl Control;

            public WorkData(UserControl control)
            {
                Control = control;
            }
        }

        /// <summary>
        /// Set under _instanceLock in OpenControl and cleared once initialization finishes or
        /// fails; while it is set, further OpenControl calls are ignored.
        /// </summary>
        private bool _isInitializing;

        /// <summary>
        /// Children of the host panel: the current screen is at index 0 and, during asynchronous
        /// loading, the WaitWindow is at index 1.
        /// </summary>
        private UIElementCollection _baseCollection;

        private object _instanceLock = new object();

        private BackgroundWorker _worker = new BackgroundWorker();

        /// <summary>
        /// Screens created by OpenControl, keyed by type; PublishUpdate notifies each of them.
        /// </summary>
        private Dictionary<ControlType, UserControl> _loadedControls = new Dictionary<ControlType, UserControl>();
        public ControlController(UIElementCollection baseCollection, Window owner)
        {
            this._baseCollection = baseCollection;

            _worker.DoWork += worker_DoWork;
            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            this._owner = owner;
        }

        protected void Initialize(UserControl control)
        {
            // Check if the scren hat to be initialized.
            var syncInitializer = control as IInitializer;
            // Check if the sreen can do some background initialization.
            var asyncInitializer = control as IAsyncInitializer;

            if (asyncInitializer != null)
            {
                // First display the laod screen.
                try
                {
                    // The screen is added first and then the overlay, so the WaitWindow ends up at
                    // index 1, where worker_RunWorkerCompleted looks for it.
                    _baseCollection.Clear();
                    _baseCollection.Add(control);

                    var waitWindow = new WaitWindow();
                    _baseCollection.Add(waitWindow);

                    // ... then notify ht UI to update it.
                    waitWindow.Dispatcher.Invoke(EmptyDelegate, System.Windows.Threading.DispatcherPriority.Render);
                    // The empty Render-priority Invoke above waits until pending rendering is
                    // processed, so the WaitWindow is visible before BeginInitialize and the
                    // background work start.
                    asyncInitializer.BeginInitialize();
                }
                catch (Exception ex)
                {
                    _isInitializing = false;
                    EvteNex.ErrorHandler.ShowException(ex);
                }
                // The handlers are detached again in worker_RunWorkerCompleted after this worker's
                // single run.
                System.ComponentModel.BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += worker_DoWork;
                worker.RunWorkerCompleted += worker_RunWorkerCompleted;
                // ... then start the initialization
                worker.RunWorkerAsync(new WorkData(control));
                
            }
            else if (syncInitializer != null)
            {
                try
                {
                    if (asyncInitializer == null)
                    {
                        _baseCollection.Clear();
                        _baseCollection.Add(control);
                    }

                    // Delegate-Initilzation to application.
                    syncInitializer.Initialize();
                }
                catch (Exception ex)
                {
                    EvteNex.ErrorHandler.ShowException(ex);
                }

                // Allow the next Screen to open.
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Runs after worker_DoWork on the thread that started the worker, through the WPF
        /// synchronization context, so it may touch the host collection. On success it calls
        /// EndInitialize and removes the overlay; the guard is lowered in every case.
        /// </summary>
        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            if (worker != null)
            {
                worker.DoWork -= worker_DoWork;
                worker.RunWorkerCompleted -= worker_RunWorkerCompleted;
            }

            if (e.Error != null)
            {
                EvteNex.ErrorHandler.ShowException(e.Error);
            }

            // Reading e.Result after a worker exception would rethrow it, so data stays null and
            // EndInitialize is skipped.
            var data = e.Error == null ? e.Result as WorkData : null;
            if (data != null)
            {
                var asyncinitializer = data.Control as IAsyncInitializer;
                if (asyncinitializer != null)
                {
                    try
                    {
                        
                        asyncinitializer.EndInitialize();

                        // The 'as' cast yields null if something other than a WaitWindow is at
                        // index 1, and the removal is then skipped.
                        var waitwindow = _baseCollection[1] as WaitWindow;
                        if (waitwindow != null)
                        {
                            waitwindow.Animation.IsActive = false;
                          
                            _baseCollection.Remove(waitwindow);
                        }

                    }
                    catch (Exception ex)
                    {
                        EvteNex.ErrorHandler.ShowException(ex);
                    }
                }
            }
            _isInitializing = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so IAsyncInitializer.Initialize must not touch WPF
        /// elements, which belong to the UI thread. The argument is copied to Result so the
        /// completion handler gets the control back.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = e.Argument;

            var data = e.Argument as WorkData;
            if (data != null)
            {
                var asyncInitializer = data.Control as IAsyncInitializer;
                if (asyncInitializer != null)
                {
                    asyncInitializer.Initialize();
                }
            }
        }

        /// <summary>
        /// Creates the screen for controlType and starts its initialization, or returns at once if
        /// another screen is still opening. args must be a List&lt;DbParameterModel&gt; for
        /// Parameter and a Guid for DeviceList; a wrong type throws a cast exception, which is
        /// shown, and the guard is lowered.
        /// </summary>
        public void OpenControl(ControlType controlType, object args)
        {
            // The lock makes the check and the set atomic, so two callers cannot both pass the
            // guard.
            lock (_instanceLock)
            {
                if (_isInitializing)
                {
                    // Dont allow to open a screen if we already open another.
                    return;
                }

                _isInitializing = true;
            }

            try
            {
                // Stays null for ControlType values that have no case, and the guard is then
                // lowered without opening anything.
                UserControl control = null;
                switch (controlType)
                {
                    case ControlType.UserList:
                        control = new CbUserListControl();
                        break;
                    case ControlType.SystemEvents:
                        control = new SystemEventsControl();
                        break;
                    case ControlType.OrganisationalUnit:
                        control = new CbFiredepartmentListControl();
                        break;
                    case ControlType.Protocol:
                        control = new CbProtocolControl();
                        break;
                    case ControlType.Parameter:
                        control = new CbParameterControl((List<DbParameterModel>)args);
                        break;
                    case ControlType.Attribut:
                        control = new AttributeManagerControl();
                        break;
                    case ControlType.Devices:
                        control = new CbDeviceControl();
                        break;
                    case ControlType.DeviceList:
                        control = new CbDeviceListControl((Guid)args);
                        break;
                    case ControlType.Checkbox20:
                        control = new CbCheckbox20();
                        break;
                       
                }
                // Reopening a type that is already stored drops every stored screen and keeps only
                // the new one. For example, with UserList and Protocol stored, opening UserList
                // leaves just the new UserList. A new type is added next to the others.
                if (_loadedControls.ContainsKey(controlType))
                {
                    _loadedControls.Clear();
                    _loadedControls.Add(controlType, control);
                    // Initialize lowers the guard once the screen has finished loading.
                    if (control != null)
                    {
                        Initialize(control);
                    }
                    else
                    {
                        _isInitializing = false;
                    }
                }
                else if (control != null)
                {
                    _loadedControls.Add(controlType, control);
                    Initialize(control);
                }
                else
                {
                    _isInitializing = false;
                }
            }
            catch (Exception ex)
            {
                _isInitializing = false;
                EvteNex.ErrorHandler.ShowException(ex);
            }
        }

        public void OpenControl(ControlType controlType)
        {
            OpenControl(controlType, null);
        }

        /// <summary>
        /// Removes the screen and any overlay from the host; _loadedControls keeps them, so they
        /// still receive updates.
        /// </summary>
        public void CloseActualControl()
        {
            _baseCollection.Clear();
        }

        /// <summary>
        /// Owner of every dialog from OpenWindow; its OwnedWindows serve the duplicate check and
        /// the update broadcast.
        /// </summary>
        private Window _owner;

        /// <summary>
        /// Unhooks itself so it runs once per window, then publishes the window's runtime type.
        /// </summary>
        private void window_Closing(object sender, CancelEventArgs e)
        {
            if (sender != null)
            {
                var window = sender as Window;
                if (window != null)
                {
                    window.Closing -= window_Closing;
                }

                var type = sender.GetType();
                PublishUpdate(type);
            }
        }

        /// <summary>
        /// Shows the window modally, centred on the owner, unless a window of the same runtime type
        /// is already owned. ShowDialog blocks until the dialog closes; with updateOnClose, closing
        /// it triggers PublishUpdate.
        /// </summary>
        public void OpenWindow(Window window, bool updateOnClose)
        {
            try
            {
                foreach (var ownedWindow in _owner.OwnedWindows)
                {
                    if (ownedWindow.GetType() == window.GetType())
                    {
                        return;
                    }
                }

                window.Owner = _owner;

                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                if (updateOnClose)
                {
                    window.Closing += window_Closing;
                }

                window.Owner.Focus();
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                EvteNex.ErrorHandler.ShowException(ex);
            }
        }

        public void OpenWindow(Window window)
        {
            OpenWindow(window, false);
        }

        /// <summary>
        /// Queues the work on the calling thread's dispatcher, so receivers run after the current
        /// work. Each stored screen and then each owned window that implements IDataUpdatedReceiver
        /// gets the same types and args. An exception in one receiver is shown, and the rest still
        /// run.
        /// </summary>
        public void PublishUpdate(Type[] updatedData, object args)
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var control in _loadedControls.Values)
                {
                    var updateReceiver = control as IDataUpdatedReceiver;
                    if (updateReceiver != null)
                    {
                        try
                        {
                            updateReceiver.Update(updatedData, args);
                        }
                        catch (Exception ex)
                        {
                            EvteNex.ErrorHandler.ShowException(ex);
                        }
                    }
                }

                foreach (var window in _owner.OwnedWindows)
                {
                    var updateReceiver = window as IDataUpdatedReceiver;
                    if (updateReceiver != null)
                    {
                        try
                        {
                            updateReceiver.Update(updatedData, args);
                        }
                        catch (Exception ex)
                        {
                            EvteNex.ErrorHandler.ShowException(ex);
                        }
                    }
                }
            }));
        }

        public void PublishUpdate(Type updatedData)
        {
            PublishUpdate(new[] {updatedData}, null);
        }
        /// <summary>
        /// Does nothing; it only serves as the work item for the Render-priority Invoke in
        /// Initialize.
        /// </summary>
        private static Action EmptyDelegate = delegate () { };

    }
}
