/*
 * Drives a KeyInputInterpreter with made-up keyboard events and checks the MainCommands it raises.
 * Every command from CommandReceived is collected into a list in arrival order. Both the handler
 * and the assertions lock that list, since commands can arrive on other threads. Each key stroke
 * is three ProvideKeyInfo calls: one from Press and two from Release. The tests run in real time:
 * sleeps between events set how long a key is held, and a last sleep lets late commands arrive
 * before the checks.
 */
using System.Collections.Generic;
using System.Threading;
using Checkbox20;
using Checkbox20.LandeVo;
using Checkbox20_CommonTypes;

namespace Tests.App
{
    /// <summary>
    /// Key events as the daemon (004 KeyboardControl) sends them: Pressed on press, Released and
    /// then Initial (003 Clicked) on release.
    /// </summary>
    public class KeyInputInterpreterTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test case, so every test starts with a fresh
        /// interpreter and an empty command list.
        /// </summary>
        private readonly KeyInputInterpreter interpreter = new KeyInputInterpreter();
        private readonly List<MainCommands> commands = new List<MainCommands>();

        public KeyInputInterpreterTests()
        {
            // the interpreter counts time in thread-pool timer ticks: other tests that block
            // pool threads must not hold them back
            ThreadPool.SetMinThreads(64, 64);
            interpreter.CommandReceived += (sender, e) =>
            {
                lock (commands)
                {
                    // The event carries the command untyped; the cast lets the list be compared
                    // with MainCommands values.
                    commands.Add((MainCommands)e.Command);
                }
            };
        }

        private void Send(CbCommon.GpioList key, CbCommon.KeyStatus status)
        {
            interpreter.ProvideKeyInfo(new KeyboardEventArgs { Key = key, Status = status });
        }

        private void Press(CbCommon.GpioList key) => Send(key, CbCommon.KeyStatus.Pressed);

        private void Release(CbCommon.GpioList key)
        {
            Send(key, CbCommon.KeyStatus.Released);
            Send(key, CbCommon.KeyStatus.Clicked);
        }

        [Fact]
        public void ShortPressesGiveTheCommandsOfTheirKeys()
        {
            // These four keys are pressed and released back to back, with no sleep between events.
            foreach (CbCommon.GpioList key in new[] { CbCommon.GpioList.KEY_OK, CbCommon.GpioList.KEY_UP, CbCommon.GpioList.KEY_DOWN, CbCommon.GpioList.KEY_NO })
            {
                Press(key);
                Release(key);
            }
            Press(CbCommon.GpioList.KEY_TALLY);
            // The test expects a 200 ms hold still to count as a short press of the transponder
            // key.
            Thread.Sleep(200);
            Release(CbCommon.GpioList.KEY_TALLY);

            // No long press follows a short one.
            Thread.Sleep(1300);
            lock (commands)
            {
                // Assert.Equal checks both count and order. A short stroke of UP or DOWN gives two
                // commands each, while OK, NO and TALLY give one each, so seven in all.
                Assert.Equal(new[]
                {
                    MainCommands.OkKeyPressed,
                    MainCommands.UpKeyPressed, MainCommands.UpKeyLongPressedRelease,
                    MainCommands.DownKeyPressed, MainCommands.DownKeyLongPressedRelease,
                    MainCommands.CancelKeyPressed,
                    MainCommands.TransponderKeyPressed
                }, commands);
            }
        }

        [Theory]
        [InlineData(CbCommon.GpioList.KEY_NO, CbCommon.GpioList.KEY_TALLY)]
        [InlineData(CbCommon.GpioList.KEY_TALLY, CbCommon.GpioList.KEY_NO)]
        public void TransponderAndCancelHeldGiveTheAbortComboInsteadOfCancelOrTransponder(CbCommon.GpioList firstReleased, CbCommon.GpioList lastReleased)
        {
            // Both keys stay held together for 3 s before either is released.
            Press(CbCommon.GpioList.KEY_TALLY);
            Press(CbCommon.GpioList.KEY_NO);
            Thread.Sleep(3000);
            Release(firstReleased);
            Thread.Sleep(300);
            Release(lastReleased);
            Thread.Sleep(300);

            lock (commands)
            {
                // Contains rather than Equal: other commands may also be in the list, and only the
                // combo and the absence of the two single-key commands are checked.
                Assert.Contains(MainCommands.OperationAbortComboPressed, commands);
                Assert.DoesNotContain(MainCommands.CancelKeyPressed, commands);
                Assert.DoesNotContain(MainCommands.TransponderKeyPressed, commands);
            }
        }
    }
}
