/*
 * Reads key events from the "gpio-keys" input source and reports each key's state changes to a
 * keyboard listener. Each report goes as a short ASCII key=value message over a new TCP
 * connection. Init subscribes the handler and enables input. Enable can ignore events for a set
 * delay, and Disable drops them. A fresh press also stores the key in lastDetectedKey and sets the
 * shared AutoResetEvent, which is what WaitForKey waits on.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Checkbox20_CommonTypes;
using Checkbox20_Device;
using Syvetra.Tools;

namespace Checkbox20Device
{
	internal class KeyboardControl
	{
		private const string InputEventSourceName = "gpio-keys";
        private const int KeyUpCode = 103;
        private const int KeyDownCode = 108;
        private const int KeyOkCode = 352;
        private const int KeyNoCode = 45;
        private const int KeyTransponderCode = 20;
        private const int RepeatKeyValue = 2;
        private const int RepeatIntervallCount = 2;
        private CbCommon.Keyboard _keyboard = new CbCommon.Keyboard();

        private readonly CbStandbyControl _standbyControl = CbStandbyManager.AcquireStandbyControl("KeyboardControl");

        private readonly AutoResetEvent autoResetEvent = new AutoResetEvent(false);

		private bool isEnabled = false;

		private bool _isDebug = false;

		private static KeyboardControl _instance = null;

		private static Mutex _mutex = new Mutex();

		private CbCommon.GpioList lastDetectedKey;

		private Stopwatch pauseStopWatch;

		private int pauseTime;

		private int repeatIntervallCounter;

		public KeyboardControl()
		{
            pauseStopWatch = new Stopwatch();
		}

		public static KeyboardControl GetInstance()
		{
			if (_instance == null)
			{
				_instance = new KeyboardControl();
			}
			return _instance;
		}

		/// <summary>
		/// Waits up to 1000 ms for the static mutex, and drops the event if the wait times out. It
		/// then makes up to three connect-and-send attempts, 25 ms apart, and returns after the
		/// first success. The message has the fields req=1, KEY and STATUS, joined with ';' and
		/// '='. It goes to the local host, or to the debug PC when Init was given isDebug.
		/// </summary>
		private void SendKeyEvent(CbCommon.GpioList key, CbCommon.KeyStatus keyStatus)
		{
			try
			{
				if (!_mutex.WaitOne(1000))
				{
					return;
				}
				try
				{
					int triesLeft = 3;
					while (triesLeft > 0)
					{
						try
						{
							CbLogger.Debug(typeof(KeyboardControl), $"Send KeyEvent (Key={key}({(uint)key}), Status{keyStatus})");
							IPEndPoint remoteEP = ((!_isDebug) ? new IPEndPoint(CbCommon.LocalHostIpAddress, CbCommon.PortAppKeyboardListener) : new IPEndPoint(CbCommon.DebugDevelopmentPcIpAddress, CbCommon.PortAppKeyboardListener));
                            Socket socket = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { SendTimeout = 500, ReceiveTimeout = 500 };
                            socket.Connect(remoteEP);
							TTKeyValueStr message = new TTKeyValueStr(';', '=');
							message.Add("req", 1L);
							message.Add("KEY", (uint)key);
							message.Add("STATUS", (uint)keyStatus);
							byte[] bytes = Encoding.ASCII.GetBytes(message.ToString());
							socket.Send(bytes);
							socket.Close();
							return;
						}
						catch (Exception ex)
						{
							triesLeft--;
							CbLogger.Error(typeof(KeyboardControl), ex);
							Thread.Sleep(25);
						}
					}
				}
				finally
				{
					_mutex.ReleaseMutex();
				}
			}
			catch (Exception ex)
			{
				CbLogger.Error(typeof(KeyboardControl), ex);
			}
		}

		private void OperateKey(CbCommon.KeyboardKey key, CbCommon.GpioList gpioPin, int value)
		{
			// A value of 0 is a release. If the key was marked pressed, Released and then Initial
			// are sent; otherwise only the flag is cleared.
			if (value == 0)
			{
				if (key.Pressed)
				{
					SendKeyEvent(gpioPin, CbCommon.KeyStatus.Released);
					SendKeyEvent(gpioPin, CbCommon.KeyStatus.Initial);
				}
				key.Pressed = false;
				return;
			}
			// RepeatKeyValue events change no pressed state. Only Up and Down act on them.
			if (value == RepeatKeyValue)
			{
				if (gpioPin == CbCommon.GpioList.Up || gpioPin == CbCommon.GpioList.Down)
				{
					// The counter starts at 0 after a press, so the first repeat sends. It is then
					// reset to 2, so the next send comes on the third repeat after that, and so
					// on.
					if (repeatIntervallCounter-- == 0)
					{
						repeatIntervallCounter = RepeatIntervallCount;
						DeviceControl.GetInstance().StartPiepsSignal(222000, 150);
						SendKeyEvent(gpioPin, CbCommon.KeyStatus.Initial);
					}
				}
				return;
			}
			// Any other value counts as a press. It is reported only once until a release clears
			// the flag. A press resets the repeat counter, beeps for every key except Tally, and
			// wakes WaitForKey.
			if (!key.Pressed)
			{
				repeatIntervallCounter = 0;
				if (gpioPin != CbCommon.GpioList.Tally)
				{
					DeviceControl.GetInstance().StartPiepsSignal(222000, 150);
				}
				SendKeyEvent(gpioPin, CbCommon.KeyStatus.Pressed);
				lastDetectedKey = gpioPin;
				autoResetEvent.Set();
			}
			key.Pressed = true;
		}

		/// <summary>
		/// Clears lastDetectedKey first, then waits on the event for whatever time remains. Any
		/// press wakes the wait, but it returns true only if the pressed key matches; otherwise it
		/// keeps waiting until the timeout runs out.
		/// </summary>
		public bool WaitForKey(CbCommon.GpioList key, int timeout)
		{
			Stopwatch stopwatch = new Stopwatch();
			lastDetectedKey = CbCommon.GpioList.NoGpio;
			stopwatch.Start();
			while (stopwatch.ElapsedMilliseconds < timeout)
			{
				int remainingMs = (int)(timeout - stopwatch.ElapsedMilliseconds);
				if (remainingMs <= 0 || !autoResetEvent.WaitOne(remainingMs))
				{
					break;
				}
				if (lastDetectedKey == key)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Has no effect while already enabled, so the pause is not restarted. For delay
		/// milliseconds after enabling, incoming events are ignored.
		/// </summary>
		public void Enable(int delay = 0)
		{
			if (!isEnabled)
			{
				pauseStopWatch.Restart();
				pauseTime = delay;
				isEnabled = true;
                Console.WriteLine($"{DateTime.Now: HH:mm:ss:ffffff}: Keyboard enable");
            }
		}

		public void Disable()
		{
			isEnabled = false;
            Console.WriteLine($"{DateTime.Now: HH:mm:ss:ffffff}: Keyboard disabled");
        }

		public void Init(bool isDebug)
		{
			_isDebug = isDebug;
			InputEventHandler.Instance.InputChanged += InputEventHandler_InputChanged;
			Enable();
		}

		private void InputEventHandler_InputChanged(object sender, InputEventArgs e)
		{
			try
			{
				if (!(e.Source == "gpio-keys") || !isEnabled)
				{
					return;
				}
				// Runs before the pause check, so events inside the pause window still count as
				// activity for standby.
				_standbyControl.KeepAlive();
				if (pauseStopWatch.ElapsedMilliseconds < pauseTime)
				{
					return;
				}
				// Stopping the stopwatch keeps its elapsed time at or above pauseTime. Every later
				// event then passes the check until Enable restarts the stopwatch.
				pauseStopWatch.Stop();
				switch (e.Code)
				{
				case KeyUpCode:
					OperateKey(_keyboard.Up, CbCommon.GpioList.Up, e.Value);
					break;
				case KeyDownCode:
					OperateKey(_keyboard.Down, CbCommon.GpioList.Down, e.Value);
					break;
				case KeyOkCode:
					OperateKey(_keyboard.Yes, CbCommon.GpioList.Yes, e.Value);
					break;
				case KeyNoCode:
					OperateKey(_keyboard.No, CbCommon.GpioList.No, e.Value);
					break;
				case KeyTransponderCode:
					OperateKey(_keyboard.Tally, CbCommon.GpioList.Tally, e.Value);
					break;
				}
			}
			catch (Exception ex)
			{
				CbLogger.Error(typeof(KeyboardControl), ex);
			}
		}
	}
}
