/*
 * Wraps a one-shot System.Threading.Timer. SetMilliSeconds clears IsFinished and arms the timer.
 * When the timer fires on a thread-pool thread, TimerProc sets IsFinished under syncRoot and then
 * raises HasFinished outside the lock. Calling SetMilliSeconds again before it fires restarts the
 * wait.
 */
using System;
using System.Threading;

namespace Checkbox20_CommonTypes
{
    public class CountDown
    {
        public event EventHandler? HasFinished;
        private readonly Timer timer;

        public bool IsFinished { get; private set; } = true;

        private object syncRoot = new object();

        public CountDown()
        {
            // Created disarmed: due time and period are both Infinite, so nothing fires until
            // SetMilliSeconds is called.
            this.timer = new Timer(this.TimerProc, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void TimerProc(object? state)
        {
            lock (this.syncRoot)
            {
                this.IsFinished = true;
            }
            this.OnHasFinished();
        }

        public void SetMilliSeconds(int milliseconds)
        {
            lock (this.syncRoot)
            {
                this.IsFinished = false;
                this.timer.Change(milliseconds, Timeout.Infinite);
            }
        }

        private void OnHasFinished()
        {
            this.HasFinished?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);

        }
    }
}
