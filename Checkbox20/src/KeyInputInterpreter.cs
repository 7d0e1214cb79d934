/*
 * Turns raw key press and release reports into higher-level commands, using a 50 ms timer to time
 * short taps, long presses and a transponder-plus-cancel abort combo. ProvideKeyInfo sets flags
 * and tick countdowns on each key event and emits commands for releases. TimerProc counts the
 * countdowns down and emits a command when one runs out while its flag is still set. Whichever
 * path emits a flag-based command clears that flag, so the other path does not emit it again.
 * Every command goes through OnCommandReceived, which raises CommandReceived and wakes
 * WaitForCommand, so a caller can block until a given command arrives or a tick budget runs out.
 */
using System;
using System.Threading;
using Checkbox20.LandeVo;
using Checkbox20_CommonTypes;

namespace Checkbox20;

internal class KeyInputInterpreter
{
    /// <summary>
    /// Tick period in milliseconds; the other *Time constants count ticks, so KeyComboTime 40 means
    /// 2000 ms and LongPressedTime 20 means 1000 ms.
    /// </summary>
    private const int TimerIntervalTime = 50;
    private const int KeyComboTime = 40;
    private const int TallyPressedTime = 1;
    private const int LongPressedTime = 20;
    private readonly Timer timer;
    /// <summary>
    /// Countdowns in ticks, decremented only by TimerProc and armed by key presses or, for
    /// timeoutTimer, by WaitForCommand.
    /// </summary>
    private int comboTimer = 0;
    private int tallyPressedTimer = 0;
    private int longUpKeyPressedTimer = 0;
    private int longDownKeyPressedTimer = 0;

    private int timeoutTimer = 0;
    private bool isTransponderKeyPressed;
    private bool isCancelKeyPressed;
    /// <summary>
    /// Set once the abort combo is emitted; it suppresses the standalone cancel and transponder
    /// commands until both keys are up again.
    /// </summary>
    private bool isKeyComboDetected;
    private bool isUpKeyPressed;
    private bool isDownKeyPressed;

    public event EventHandler<CommandEventArgs> CommandReceived;
    /// <summary>
    /// Signalled once per emitted command, releasing at most one WaitOne in WaitForCommand.
    /// </summary>
    AutoResetEvent autoResetEvent = new(false);
    MainCommands lastDetectedCommand;

    public KeyInputInterpreter()
    {
        // The first tick comes 50 ms after construction, then every 50 ms for the life of the
        // instance.
        timer = new Timer(TimerProc, null, TimerIntervalTime, TimerIntervalTime);
    }

    static KeyInputInterpreter _instance;
    public static KeyInputInterpreter Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new();
            }
            return _instance;
        }
    }
    /// <summary>
    /// Runs once per tick on the timer's thread. The combo check comes before the transponder
    /// check, so a combo detected in a tick blocks the transponder command in that same tick.
    /// </summary>
    private void TimerProc(object state)
    {
        if (comboTimer > 0)
        {
            comboTimer--;
        }
        else
        {
            if (isTransponderKeyPressed && isCancelKeyPressed)
            {
                isKeyComboDetected = true;
                OnCommandReceived(MainCommands.OperationAbortComboPressed);
            }
        }

        if (tallyPressedTimer > 0)
        {
            tallyPressedTimer--;
        }
        else
        {
            // The transponder command fires after its tally tick only while cancel is not held and
            // no abort combo was seen. Clearing the flag keeps the later LongReleased from firing it
            // a second time.
            if (isTransponderKeyPressed && !isCancelKeyPressed && !isKeyComboDetected)
            {
                isTransponderKeyPressed = false;
                OnCommandReceived(MainCommands.TransponderKeyPressed);
            }
        }

        if (longUpKeyPressedTimer > 0)
        {
            longUpKeyPressedTimer--;
        }
        else
        {
            if (isUpKeyPressed)
            {
                isUpKeyPressed = false;
                OnCommandReceived(MainCommands.UpKeyLongPressed);
            }
        }

        if (longDownKeyPressedTimer > 0)
        {
            longDownKeyPressedTimer--;
        }
        else
        {
            if (isDownKeyPressed)
            {
                isDownKeyPressed = false;
                OnCommandReceived(MainCommands.DownKeyLongPressed);
            }
        }

        if (timeoutTimer > 0)
        {
            timeoutTimer--;
        }
    }

    public void ProvideKeyInfo(KeyboardEventArgs keyInput)
    {
        if (keyInput.Status == CbCommon.KeyStatus.Pressed)
        {
            switch (keyInput.Key)
            {
                case CbCommon.GpioList.KEY_TRANSPONDER:
                    // Both transponder and cancel restart the combo countdown, so it counts from
                    // the later press: cancel at 0 ms and transponder at 500 ms give the combo at
                    // about 2500 ms.
                    comboTimer = KeyComboTime;
                    // With one tick, the next tick only decrements to zero and the one after
                    // emits, giving about 50–100 ms in which a cancel press turns this into a
                    // combo.
                    tallyPressedTimer = TallyPressedTime;
                    isTransponderKeyPressed = true;
                    break;
                case CbCommon.GpioList.KEY_CANCEL:
                    comboTimer = KeyComboTime;
                    isCancelKeyPressed = true;
                    break;
                case CbCommon.GpioList.KEY_UP:
                    // If the timer reaches zero first it emits UpKeyLongPressed and clears the
                    // flag, so the later LongReleased emits no release command.
                    longUpKeyPressedTimer = LongPressedTime;
                    isUpKeyPressed = true;
                    break;
                case CbCommon.GpioList.KEY_DOWN:
                    longDownKeyPressedTimer = LongPressedTime;
                    isDownKeyPressed = true;
                    break;
                default:
                    break;
            }
        }
        else if (keyInput.Status == CbCommon.KeyStatus.ShortReleased)
        {
            switch (keyInput.Key)
            {
                case CbCommon.GpioList.KEY_UP:
                    OnCommandReceived(MainCommands.UpKeyPressed);
                    break;
                case CbCommon.GpioList.KEY_DOWN:
                    OnCommandReceived(MainCommands.DownKeyPressed);
                    break;
                case CbCommon.GpioList.KEY_OK:
                    OnCommandReceived(MainCommands.OkKeyPressed);
                    break;
                case CbCommon.GpioList.KEY_CANCEL:
                    // After a combo, releasing cancel emits nothing, but the flag is still cleared
                    // so the combo state can reset.
                    if (!isKeyComboDetected)
                    {
                        OnCommandReceived(MainCommands.CancelKeyPressed);
                    }
                    isCancelKeyPressed = false;
                    break;
                default:
                    break;
            }
        }
        else if (keyInput.Status == CbCommon.KeyStatus.LongReleased)
        {
            switch (keyInput.Key)
            {
                case CbCommon.GpioList.KEY_TRANSPONDER:
                    // A set flag means the tally tick has not fired the transponder command yet;
                    // after the abort combo it is not fired at all.
                    if (isTransponderKeyPressed)
                    {
                        isTransponderKeyPressed = false;
                        if (!isKeyComboDetected)
                        {
                            OnCommandReceived(MainCommands.TransponderKeyPressed);
                        }
                    }
                    break;
                case CbCommon.GpioList.KEY_UP:
                    // The release command is emitted only while the flag is still set, i.e. the
                    // long-press countdown has not yet fired.
                    if (isUpKeyPressed)
                    {
                        isUpKeyPressed = false;
                        OnCommandReceived(MainCommands.UpKeyLongPressedRelease);
                    }
                    break;
                case CbCommon.GpioList.KEY_DOWN:
                    if (isDownKeyPressed)
                    {
                        isDownKeyPressed = false;
                        OnCommandReceived(MainCommands.DownKeyLongPressedRelease);
                    }
                    break;
                default:
                    break;
            }
        }

        // The combo state resets only once neither key is held, so releasing one key of the pair
        // does not re-enable its standalone command.
        if (!isTransponderKeyPressed && !isCancelKeyPressed)
        {
            isKeyComboDetected = false;
        }
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, which is either the timer thread or the
    /// caller of ProvideKeyInfo, before the command is stored and the wait is signalled.
    /// </summary>
    private void OnCommandReceived(MainCommands command)
    {
        CommandReceived?.Invoke(this, new CommandEventArgs(command));
        lastDetectedCommand = command;
        autoResetEvent.Set();
    }

    public bool WaitForCommand(MainCommands command, int timeout)
    {
        // Starting from None means a signal left over from an earlier command wakes the loop
        // without matching.
        lastDetectedCommand = MainCommands.None;
        // The timeout in ms becomes a budget of 50 ms ticks counted down by the timer, e.g. 3000
        // gives 60 ticks; each WaitOne is bounded by what is left, and a wait that times out ends
        // with false.
        timeoutTimer = timeout / TimerIntervalTime;
        // A timeout under 50 ms yields zero ticks, so the loop is skipped and the method returns
        // false at once; for example, 30 / 50 = 0.
        while (timeoutTimer > 0)
        {
            // A command other than the awaited one loops back and waits again, using whatever
            // budget the timer has left.
            if(!autoResetEvent.WaitOne(timeoutTimer * TimerIntervalTime))
                break;
            
            if (lastDetectedCommand == command)
            {
                return true;
            }
        }
        return false;
    }
}
