/*
 * Shows a notification form described by NotifyArgs and waits. It ends when the user confirms,
 * cancels or presses the transponder key, or when the timeout passes, which counts as
 * confirmation.
 */
using System.Diagnostics;

using Checkbox20_CommonTypes;
using EM.LandeVo;

using CbRemote;

using Syvetra.Tools;

namespace Checkbox20.LandeVo
{
    internal class NotifyArgs
    {
        public UiNotificationId Id { get; set; }
        public UiNotificationType Type { get; set; }
        public UiNotificationButtons Buttons { get; set; }
        /// <summary>
        /// Seconds to wait before completing on its own; -1 takes the configured function timeout.
        /// </summary>
        public int Timeout { get; set; }

        public NotifyArgs( UiNotificationId id, UiNotificationType type, UiNotificationButtons buttons, int timeout = -1 )
        {
            Id      = id;
            Type    = type;
            Buttons = buttons;
            Timeout = timeout;
        }
    }

    internal class NotifyState: State
    {
        private readonly Stopwatch stopwatch = new();
        private int timeout;

        protected override string? Entry()
        {
            if( Args == null )
            {
                throw new InvalidOperationException( "No notify-args provided!" );
            }

            NotifyArgs notifyArgs = ( NotifyArgs )Args;

            // Example: a Timeout of -1 with a function timeout of 30 waits 30 seconds; an explicit
            // 10 waits 10.
            timeout = notifyArgs.Timeout == -1 ? CbParameters.GetInstance().FUNCTION_TIMEOUT.Value : notifyArgs.Timeout;

            UI.Instance.SendRequest( UiReq.Set_View, UiViewId.NotificationForm, notifyArgs.Type, notifyArgs.Id, notifyArgs.Buttons );
            stopwatch.Restart();

            return base.Entry();
        }

        protected override string? Do()
        {
            // The timeout is checked before the keys, so expiry yields Completed even in the same
            // cycle as a Cancel press.
            if( stopwatch.Elapsed.TotalSeconds > timeout )
            {
                return "Completed";
            }

            if( GetCommand<MainCommands>() == MainCommands.OkKeyPressed )
            {
                return "Completed";
            }

            if( GetCommand<MainCommands>() == MainCommands.CancelKeyPressed )
            {
                return "Canceled";
            }

            if( GetCommand<MainCommands>() == MainCommands.TransponderKeyPressed )
            {
                return "TransponderKeyPressed";
            }

            return base.Do();
        }

        protected override void Exit()
        {
            stopwatch.Reset();
            base.Exit();
        }
    }
}
