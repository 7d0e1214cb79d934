/*
 * Shows a modal ProgressWindow over an owner window and lets any thread update or close it, since
 * all window work is queued onto the owner's dispatcher. Show opens a new window only after the
 * previous one was closed, otherwise it updates the open one's message, info, maximum and mode.
 * Close closes it, and an optional timer calls Close after a set display time. When the user tries
 * to close the window, the close is cancelled, the message changes and ClosingRequested is raised;
 * callers can also read that request from Close's return value. The last constructed instance is
 * published through Instance.
 */
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Windows;
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;

namespace CheckBox5_1_Workbench.Util
{
    class Progress
    {
        private Timer timer = new Timer();
        private Window owner;
        private ProgressWindow? currentProgressWindow;
        /// <summary>
        /// Starts true so the first Show creates a window rather than updating a missing one.
        /// </summary>
        private bool isClosingExecuted = true;
        private bool isClosingRequested;
        /// <summary>
        /// Copied into the window only inside Show, so SetMaxProgressStep must be called before
        /// Show to take effect.
        /// </summary>
        private int progressMaxValue;
        public static Progress? Instance { get; private set; }

        public Progress(Window owner)
        {
            this.owner = owner;

            this.timer.Elapsed += Timer_Elapsed;

            Progress.Instance = this;
        }

        public void SetMaxProgressStep(int maxSteps)
        {
            this.progressMaxValue = maxSteps;
        }

        public void TriggerProgressStep()
        {
            this.owner.Dispatcher.BeginInvoke(() =>
            {
                if (this.currentProgressWindow != null)
                {
                    // The value wraps instead of stopping. Example: with a maximum of 3 each step
                    // gives 1, 2, 3, then 0.
                    if (this.currentProgressWindow.ProgressValue < this.currentProgressWindow.ProgressMaxValue)
                    {
                        this.currentProgressWindow.ProgressValue++;
                    }
                    else
                    {
                        this.currentProgressWindow.ProgressValue = 0;
                    }
                }
            });
        }

        public void Show(string message, string info = "", int dispTime = 0, bool isIndeterminate = false)
        {
            if (this.owner != null)
            {
                this.owner.Dispatcher.BeginInvoke(() =>
                {
                    // Flags are reset here, in the outer callback, so any later Show queued
                    // meanwhile takes the update branch instead of opening a second window.
                    if (this.isClosingExecuted)
                    {
                        this.isClosingExecuted = false;
                        this.isClosingRequested = false;

                        this.owner.Dispatcher.BeginInvoke(() =>
                        {
                            this.currentProgressWindow = new ProgressWindow()
                            {
                                Owner = this.owner,
                                Message = message,
                                Info = info,
                                ProgressMaxValue = this.progressMaxValue,
                                IsProgressIndeterminate = isIndeterminate,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                            };

                            this.currentProgressWindow.Closing += CurrentProgressWindow_Closing;

                            // A dispTime of 0 means no automatic close. Otherwise the window
                            // closes after that many milliseconds.
                            if (dispTime != 0)
                            {
                                this.timer.Interval = dispTime;
                                this.timer.Start();
                            }

                            // ShowDialog keeps this callback waiting until the window closes, but
                            // its nested message loop still runs later dispatcher callbacks, which
                            // is how steps, updates and Close reach the open window.
                            this.currentProgressWindow.ShowDialog();
                        });
                    }
                    else
                    {
                        if (this.currentProgressWindow != null)
                        {
                            this.currentProgressWindow.Message = message;
                            this.currentProgressWindow.Info = info;
                            this.currentProgressWindow.ProgressMaxValue = this.progressMaxValue;
                            this.currentProgressWindow.IsProgressIndeterminate = isIndeterminate;
                        }
                    }
                });
            }
        }

        public bool Close()
        {
            // The two-level queueing mirrors Show so ordering holds. Show followed by Close runs
            // Show's outer step, then Close's outer step, then Show's inner step creates the
            // window, and Close's inner step runs inside its dialog loop and closes it.
            this.owner.Dispatcher.BeginInvoke(() =>
            {
                this.isClosingExecuted = true;

                this.owner.Dispatcher.BeginInvoke(() =>
                {
                    if (this.currentProgressWindow != null)
                    {
                        // Unsubscribing first lets this Close succeed, because the handler cancels
                        // every close.
                        this.currentProgressWindow.Closing -= CurrentProgressWindow_Closing;
                        this.currentProgressWindow.Close();
                        this.currentProgressWindow = null;
                        this.owner.Focus();

                        this.isClosingRequested = false;
                    }
                });
            });

            // Read at call time, before the queued work runs, so this reports whether the user
            // asked to close before this call.
            return this.isClosingRequested;
        }

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            // Invoke, not BeginInvoke, because the caller needs the user's answer and waits for
            // it.
            return this.owner!.Dispatcher.Invoke(() =>
            {
                return MessageBox.Show(this.owner, text, caption, button, image);
            });
        }

        public event EventHandler? ClosingRequested;

        private void OnClosingRequested()
        {
            ClosingRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped so each started timer closes the window only once.
            this.timer.Stop();

            new Action(() =>
            {
                this.Close();
            }).BeginInvoke(null, null);
        }

        private void CurrentProgressWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Every close attempt is cancelled. Only Close, which removes this handler first, can
            // close the window.
            e.Cancel = true;

            // Repeated attempts raise the event only once, until Close resets the flag.
            if (!this.isClosingRequested)
            {
                this.isClosingRequested = true;

                this.currentProgressWindow!.Message = CbLanguage.CbLanguage.GetText("WaitingForClosing");

                this.OnClosingRequested();
            }
        }
    }
}
