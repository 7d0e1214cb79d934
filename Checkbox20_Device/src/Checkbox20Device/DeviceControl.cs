/*
 * Drives the board's hardware through Linux sysfs files and a serial port. Init exports and
 * configures the GPIO pins and PWM channels that the other methods then read and write by path,
 * and it opens the UART that carries STX/ETX framed requests. A background thread appends every
 * received UART byte to a shared buffer; SendUartRequest clears that buffer, writes its request
 * and then scans the buffer under the same lock. The two alarm loops and the one-shot tones all
 * take _piepsSyncRoot, so they take turns on the buzzer, while shared flags start, mute and stop
 * them between steps. Init is expected to run first, since it opens the serial stream and exports
 * the pins and channels.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Checkbox20_CommonTypes;
using Checkbox20_Device;

namespace Checkbox20Device
{
    internal class DeviceControl
    {
        /// <summary>
        /// Serial device that InitUart2 configures with stty and then opens.
        /// </summary>
        private string _uartPath = "/dev/ttymxc1";
        /// <summary>
        /// Period in nanoseconds for the display channel (1000000 ns = 1 ms). SetPwmValue and
        /// GetPwmValue convert percentages against this value.
        /// </summary>
        private int _pwmPeriod = 1000000;

        /// <summary>
        /// The receive thread fills this byte by byte and SendUartRequest reads it; every access
        /// locks on the builder itself.
        /// </summary>
        private StringBuilder _uartBuffer = new StringBuilder();
        private FileStream? _uartFs;
        private static DeviceControl? _instance;
        private CbRemoteUsb _remoteUsb = new CbRemoteUsb();

        /// <summary>
        /// StopPiepsSignal clears this flag. The one-shot tone methods check it before and between
        /// steps, so a stop ends them early or keeps queued ones from sounding.
        /// </summary>
        private bool _isPiepsActive = false;
        private Thread? _alarmThread = null;
        /// <summary>
        /// Run flags for the two alarm loops. Each loop runs while its flag is true and is started
        /// only when the flag was false, so repeated starts don't create a second thread.
        /// </summary>
        private static bool _runAlarm = false;
        private static bool _runInactivityAlarm = false;
        /// <summary>
        /// Mutes the buzzer in both alarm loops without stopping the LED pattern. While it is on,
        /// StartPiepsSignal, StartOperationEndSignal and StartWarningSignal return without
        /// sounding.
        /// </summary>
        private static bool _isAlarmPiepsEnabled = false;
        /// <summary>
        /// Checked by the receive thread and by SendUartRequest.
        /// </summary>
        private bool isUartReceivingEnabled = true;
        
        private object syncRoot = new();
        /// <summary>
        /// Held for the whole run of each alarm loop and each one-shot tone, so sounds queue behind
        /// one another instead of overlapping on the buzzer.
        /// </summary>
        private object _piepsSyncRoot = new();

        /// <summary>
        /// Gibt eine Instanz von DeviceControl.
        /// Das Singleton-Pattern wird hier verwendet, um sicherzustellen, dass nur eine Instanz
        /// der DeviceControl während der Ausführung des Programms vorhanden ist.
        /// </summary>
        public static DeviceControl GetInstance()
        {
            // Created lazily on the first call. The constructor touches no hardware, so Init has
            // to be called separately.
            if (_instance == null)
            {
                _instance = new DeviceControl();
            }
            return _instance;
        }

        #region Init

        /// <summary>
        /// Konfiguriert die Hardware.
        /// </summary>
        public void Init()
        {
            // Opens the serial port and starts the receive thread. _uartFs stays null until this
            // has run, so SendUartRequest depends on Init.
            InitUart2();
            InitGpio(CbCommon.GpioList.JackPowerEnable, CbCommon.GpioDirection.IN);
            InitGpio(CbCommon.GpioList.TestButton, CbCommon.GpioDirection.IN);
            InitGpio(CbCommon.GpioList.USB_VBUS_DETECT, CbCommon.GpioDirection.IN);

            InitGpio(CbCommon.GpioList.PowerEnableLedWhite, CbCommon.GpioDirection.OUT);

            InitGpio(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioDirection.OUT);

            InitGpio(CbCommon.GpioList.LineGreenLed, CbCommon.GpioDirection.OUT);
            InitGpio(CbCommon.GpioList.ButtonGreenLed, CbCommon.GpioDirection.OUT);
            InitGpio(CbCommon.GpioList.AlarmLed, CbCommon.GpioDirection.OUT);
            InitGpio(CbCommon.GpioList.UsbGreenLed, CbCommon.GpioDirection.OUT);
            InitGpio(CbCommon.GpioList.UsbRedLed, CbCommon.GpioDirection.OUT);
            InitGpio(CbCommon.GpioList.AlarmDisable, CbCommon.GpioDirection.OUT);

            // The display channel runs at the 1 ms period with half of it as duty, i.e. 50 %.
            InitPwm(CbCommon.PwmList.Display, _pwmPeriod, _pwmPeriod / 2);
            // On the buzzer tone channel the period sets the pitch (333000 ns is about 3 kHz, as
            // the alarm loops note) and the duty stays at 62500 ns. The sound is switched on and
            // off through the BuzzerEnable pin.
            InitPwm(CbCommon.PwmList.BuzzerFrequency, 333000, 62500);

            _remoteUsb.Init();
        }

        /// <summary>
        /// Runs forever on the background thread started by InitUart2 and appends each byte read to
        /// _uartBuffer. ReadByte blocks until data arrives, so a change of isUartReceivingEnabled
        /// takes effect only after the next byte. While receiving is disabled, the loop checks the
        /// flag once per second.
        /// </summary>
        private void ReciveUartThread()
        {
            while (true)
            {
                if (isUartReceivingEnabled)
                {
                    char c = (char)_uartFs.ReadByte();
                    lock (_uartBuffer) _uartBuffer.Append(c);
                }
                else
                {
                    Thread.Sleep(1000);
                    continue;
                }
            }
        }

        #endregion

        #region UART

        /// <summary>
        /// Builds one framed request: STX, the request number as at least two uppercase hex digits,
        /// ';', optional data, ';', the checksum as two hex digits with ';', then ETX. For reqNr 10
        /// and data "AB", the text before the checksum is STX + "0A;AB;". Null or empty data leaves
        /// the field empty between the separators.
        /// </summary>
        public static string CreateRequest(int reqNr, string? data = null)
        {
            StringBuilder request = new StringBuilder();

            request.Append((char)CbCommon.Remote.STX);
            request.Append(string.Format("{0:X2}", reqNr));
            request.Append(";");
            if (!string.IsNullOrEmpty(data))
            {
                request.Append(data);
            }
            request.Append(";");
            // The checksum covers everything appended so far, including STX and both separators,
            // but not itself, its ';' or ETX.
            byte cs = CbCommon.GetChecksum(request);
            request.Append(string.Format("{0:X2};", cs));
            request.Append((char)CbCommon.Remote.ETX);

            return request.ToString();
        }

        /// <summary>
        /// Sends a request and blocks until a complete STX…ETX frame has arrived, then returns that
        /// frame with both markers. Characters before the first STX are dropped. While receiving is
        /// disabled, it returns an empty string without sending anything.
        /// </summary>
        public string SendUartRequest(string req)
        {
            if (isUartReceivingEnabled)
            {
                CbLogger.Debug(typeof(DeviceControl), $"SendUartRequest Send: {req}");
                StringBuilder response = new StringBuilder();
                // Clearing before the write discards stale bytes, so the scan below starts at the
                // reply to this request.
                lock (_uartBuffer) _uartBuffer.Clear();
                _uartFs.Write(Encoding.ASCII.GetBytes(req));
                _uartFs.Flush();
                // evalIndex walks the shared buffer in place. The receive thread only appends, so
                // positions already read stay valid until the buffer is cleared again.
                int evalIndex = 0;
                // The counter drops only on a poll that finds no new byte, and each such poll
                // sleeps 100 ms, so 20 idle polls make the two seconds. It is not reset when data
                // arrives, so the limit is 2 s of accumulated idle waiting, not of total time.
                int timeout = 20; //2 second timeout
                bool startRecived = false;
                while (true)
                {
                    int next;
                    lock (_uartBuffer) next = _uartBuffer.Length == evalIndex ? -1 : _uartBuffer[evalIndex];
                    if (next == -1)
                    {
                        timeout--;
                        if (timeout == 0)
                        {
                            // The message carries whatever part of the frame had been collected.
                            throw new TimeoutException($"UART Timeout (Req: {response.ToString()})");
                        }
                        Thread.Sleep(100);
                        continue;
                    }
                    char c = (char)next;
                    if (c == (char)CbCommon.Remote.STX)
                    {
                        startRecived = true;
                    }
                    if (startRecived)
                    {
                        response.Append(c);
                    }
                    // An ETX seen before any STX also ends the loop, which leaves the response
                    // empty.
                    if (c == (char)CbCommon.Remote.ETX)
                    {
                        break;
                    }
                    evalIndex++;
                }
                CbLogger.Debug(typeof(DeviceControl), $"SendUartRequest Recived: {response.ToString()}");
                lock (_uartBuffer) _uartBuffer.Clear();
                return response.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        public void EnableUart()
        {
            isUartReceivingEnabled = true;
        }

        /// <summary>
        /// The stream stays open and the receive thread keeps running but stops appending.
        /// Meanwhile SendUartRequest returns an empty string.
        /// </summary>
        public void DisableUart()
        {
            isUartReceivingEnabled = false;
        }

        #endregion

        #region USB

        /// <summary>
        /// The USB device controller reports its state as text in this sysfs file. Only a state
        /// containing "configured" counts as plugged in, and a missing file means not plugged in.
        /// </summary>
        public bool IsUsbPlugedIn()
        {
            string path = @"/sys/class/udc/ci_hdrc.1/state";

            if (!File.Exists(path))
            {
                return false;
            }
            return File.ReadAllText(path).Contains("configured");
        }

        #endregion

        #region GPIO

        /// <summary>
        /// int.Parse accepts the trailing newline in sysfs values. An unexported pin, or any value
        /// other than 0 or 1, gives READ_ERROR, and non-numeric content throws FormatException.
        /// </summary>
        public CbCommon.GpioStatus GetIoValue(CbCommon.GpioList gpioNr)
        {
            string path = $"/sys/class/gpio/gpio{(int)gpioNr}/value";

            if (!File.Exists(path))
            {
                return CbCommon.GpioStatus.READ_ERROR;
            }
            int value = int.Parse(File.ReadAllText(path));
            switch (value)
            {
                case 0:
                    return CbCommon.GpioStatus.LOW;
                case 1:
                    return CbCommon.GpioStatus.HIGH;
            }
            return CbCommon.GpioStatus.READ_ERROR;
        }

        /// <summary>
        /// A pin that isn't exported is skipped silently, and statuses other than LOW and HIGH
        /// write nothing.
        /// </summary>
        public void SetIoValue(CbCommon.GpioList gpioNr, CbCommon.GpioStatus status)
        {
            string path = $"/sys/class/gpio/gpio{(int)gpioNr}/value";

            if (!File.Exists(path))
            {
                return;
            }
            switch (status)
            {
                case CbCommon.GpioStatus.LOW:
                    File.WriteAllText(path, "0");
                    break;
                case CbCommon.GpioStatus.HIGH:
                    File.WriteAllText(path, "1");
                    break;
            }
        }

        #endregion

        #region Hardware Specific

        /// <summary>
        /// Gibt den Wert des Adc an
        /// </summary>
        /// <param name="adcNr">Der Adc</param>
        /// <returns>Der Adc-Wert</returns>
        /// <exception cref="FileNotFoundException">Die Adc-Nr ist ungültig</exception>
        public int GetAdcValue(int adcNr)
        {
            // Raw IIO reading of that channel; for example, GetTemperatur reads in_voltage8_raw.
            string path = $"/sys/bus/iio/devices/iio:device0/in_voltage{adcNr}_raw";

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Adc file not found! {0})", path);
            }
            return int.Parse(File.ReadAllText(path));
        }

        /// <summary>
        /// Gibt die Temperatur in Grad Celsius 
        /// </summary>
        /// <returns>Die Temperatur in Grad Celsius</returns>
        public double GetTemperatur()
        {
            // Constants for the B-parameter thermistor equation T = B·T0 / (B + T0·ln(R/R0)),
            // where R0 is the resistance at T0 = 298 K.
            int R0 = 4700; /* @ 25 Grad Celsius */
            int T0 = 273 + 25;
            int U0 = 2200;
            int B = 3650;
            int AdcVal = GetAdcValue(8);

            // Turns the ADC reading into the value compared with R0. U0 * 4095 / AdcVal is integer
            // arithmetic and truncates before the float cast, and an AdcVal of 0 throws
            // DivideByZeroException. Example: AdcVal 2048 gives 9009000 / 2048 = 4398, so val =
            // 2198.
            float val = (float)(U0 * 4095 / AdcVal) - U0;
            // Continuing the example: ln(2198 / 4700) ≈ -0.760, so 3650·298 / (3650 - 226.5) ≈
            // 317.7 K, which the next step turns into about 44.7 °C.
            double tempKelvin = B * T0 / (B + Math.Log(val / R0) * T0);
            double tempCelsius = tempKelvin - 273;
            return tempCelsius;
        }

        /// <summary>
        /// Returns the duty cycle as a truncated whole percentage of _pwmPeriod, so 500000 ns reads
        /// as 50. The file is read without an existence check, so an unexported channel throws.
        /// </summary>
        public int GetPwmValue(CbCommon.PwmList pwmNr)
        {
            int val = int.Parse(File.ReadAllText($"/sys/class/pwm/pwmchip{(int)pwmNr}/pwm0/duty_cycle"));
            return (val * 100) / _pwmPeriod;
        }

        /// <summary>
        /// Takes a percentage of _pwmPeriod, clamped to 0–100.
        /// </summary>
        public void SetPwmValue(CbCommon.PwmList pwmNr, int pwmValue)
        {
            string path = $"/sys/class/pwm/pwmchip{(int)pwmNr}/pwm0/enable";

            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }

            if (pwmValue > 100)
            {
                pwmValue = 100;
            }
            if (pwmValue < 0)
            {
                pwmValue = 0;
            }

            // Zero turns the channel off instead of writing a zero duty, which leaves the old duty
            // in place for the next enable.
            if (pwmValue == 0)
            {
                File.WriteAllText(path, "0");
                return;
            }

            // For example, 37 % gives 37 * 1000000 / 100 = 370000 ns; the product is at most
            // 100000000, well within int. The duty is written before enabling, so the channel
            // comes on with the new value.
            int duty = (pwmValue * _pwmPeriod) / 100;
            File.WriteAllText($"/sys/class/pwm/pwmchip{(int)pwmNr}/pwm0/duty_cycle", duty.ToString());
            File.WriteAllText(path, "1");
        }

        /// <summary>
        /// Only ON and OFF are handled; any other command returns false without touching the Wi-Fi
        /// object.
        /// </summary>
        public bool SetWifiCmd(CbCommon.WifiCmd cmd)
        {
            switch(cmd)
            {
                case CbCommon.WifiCmd.ON:
                    return CbWifi.GetInstance().Enable();
                case CbCommon.WifiCmd.OFF:
                    return CbWifi.GetInstance().Disable();
            }
            return false;
        }

        /// <summary>
        /// For PLAY_AUDIO, arg1 is passed on through ToString and must not be null, and that
        /// command reports true. Commands not listed return false.
        /// </summary>
        public bool SetBluetoothCmd(CbCommon.BluetoothCmd cmd, object arg1 = null)
        {
            switch(cmd)
            {
                case CbCommon.BluetoothCmd.ON:
                    return CbBluetooth.GetInstance().Enable();
                case CbCommon.BluetoothCmd.OFF:
                    return CbBluetooth.GetInstance().Disable();
                case CbCommon.BluetoothCmd.SCAN_ON:
                    throw new NotImplementedException();
                case CbCommon.BluetoothCmd.SCAN_OFF:
                    throw new NotImplementedException();
                case CbCommon.BluetoothCmd.PLAY_AUDIO:
                    CbBluetooth.GetInstance().PlayAudioFile(arg1.ToString());
                    return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Initialisiert einen PWM-Ausgang
        /// </summary>
        /// <param name="pwmNr">Die PWM-Nr.</param>
        /// <param name="period_ns">Periode in Nanosekunden</param>
        /// <param name="dutyCycle_ns">Schaltzeit in Nanosekunden</param>
        /// <exception cref="FileNotFoundException">Die PWM-Nr ist ungültig</exception>
        private void InitPwm(CbCommon.PwmList pwmNr, int period_ns, int dutyCycle_ns)
        {
            // The pwm0 directory exists only once channel 0 of the chip has been exported, so it
            // is exported here first.
            if (!Directory.Exists($"/sys/class/pwm/pwmchip{(int)pwmNr}/pwm0"))
            {
                File.WriteAllText($"/sys/class/pwm/pwmchip{(int)pwmNr}/export", "0");
            }
            string path = $"/sys/class/pwm/pwmchip{(int)pwmNr}/pwm0/period";
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }
            // The period is written before the duty cycle because the kernel rejects a duty longer
            // than the current period. Swapping the steps could fail whenever the new duty exceeds
            // the old period.
            File.WriteAllText(path, period_ns.ToString());

            path = $"/sys/class/pwm/pwmchip{(int)pwmNr}/pwm0/duty_cycle";
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }
            File.WriteAllText(path, dutyCycle_ns.ToString());

            path = $"/sys/class/pwm/pwmchip{(int)pwmNr}/pwm0/enable";
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }
            File.WriteAllText(path, "1");
        }

        /// <summary>
        /// Initialisiert die Uart 2 Schnittstelle
        /// </summary>
        private void InitUart2()
        {
            // Sets the port to 9600 baud in raw mode, so bytes arrive unmodified and without line
            // buffering, before the stream is opened.
            CbCommon.Bash($"stty -F {_uartPath} 9600 raw", true, 9000);
            _uartFs = new FileStream(_uartPath, FileMode.Open);
            Thread t = new Thread(new ThreadStart(ReciveUartThread));
            t.Name = "UartReceiveThread";
            // As a background thread it does not keep the process alive; nothing stops it.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Initialisiert einen digitalen Ein- oder Ausgang
        /// </summary>
        /// <param name="gpioNr">Die GPIO-Nummer</param>
        /// <param name="direction">Bestimmt die Richtung des I/O </param>
        /// <exception cref="FileNotFoundException">Wenn die GPIO-Nr ungültig ist</exception>
        private void InitGpio(CbCommon.GpioList gpioNr, CbCommon.GpioDirection direction)
        {
            // Writing the pin number to the export file creates the gpioN directory, and only then
            // does its direction file exist.
            string dir = $"/sys/class/gpio/gpio{(int)gpioNr}";
            if (!Directory.Exists(dir))
            {
                File.WriteAllText("/sys/class/gpio/export", ((int)gpioNr).ToString());
            }
            dir = $"/sys/class/gpio/gpio{(int)gpioNr}/direction";
            if (!File.Exists(dir))
            {
                throw new FileNotFoundException(dir);
            }
            if (direction == CbCommon.GpioDirection.IN)
            {
                File.WriteAllText(dir, "in");
            }
            else
            {
                File.WriteAllText(dir, "out");
            }
        }

        /// <summary>
        /// Startet ein kurzes Summertonsignal (Danger)
        /// </summary>
        public void StartAlarmSignal()
        {
            // The buzzer flag is set even when the loop is already running, so a second call
            // unmutes a muted alarm.
            _isAlarmPiepsEnabled = true;
            if (!_runAlarm)
            {
                _runAlarm = true;
                _alarmThread = new Thread(RunAlarmSignal);
                _alarmThread.Name = "AlarmThread";
                _alarmThread.IsBackground = true;
                _alarmThread.Start();
            }
        }

        /// <summary>
        /// Stoppt das Audiosignal
        /// </summary>
        public void DisableAlarmPieps()
        {
            _isAlarmPiepsEnabled = false;
        }

        /// <summary>
        /// Reports the danger loop's run flag, _runAlarm.
        /// </summary>
        public bool IsAlarmPiepsEnabled()
        {
            return _runAlarm;
        }

        public void StopAlarmSignal()
        {
            // The buzzer flag is shared: a running inactivity alarm keeps sounding.
            if (!_runInactivityAlarm) DisableAlarmPieps();
            _runAlarm = false;
        }

        /// <summary>
        /// Same as StartAlarmSignal but for the inactivity loop; this also switches the buzzer flag
        /// on.
        /// </summary>
        public void EnableInactivityAlarm()
        {
            _isAlarmPiepsEnabled = true;
            if (!_runInactivityAlarm)
            {
                _runInactivityAlarm = true;
                _alarmThread = new Thread(RunInactivityAlarmSignal);
                _alarmThread.Name = "InactivityAlarmThread";
                _alarmThread.IsBackground = true;
                _alarmThread.Start();
            }
        }

        public void DisableInactivityAlarm()
        {
            // The buzzer flag is shared: a running danger alarm keeps sounding.
            if (!_runAlarm) DisableAlarmPieps();
            _runInactivityAlarm = false;
        }

        public bool IsRemoteConnected()
        {
            return _remoteUsb.IsConnected;
        }

        public void EnableRemote()
        {
            _remoteUsb.Enable();
        }

        public void DisableRemote()
        {
            _remoteUsb.Disable();
        }

        /// <summary>
        /// Diese Methode ist für das Audiosignal im Alarmfall verantwortlich.
        /// </summary>
        private void RunAlarmSignal()
        {
            // Holds the buzzer lock for the whole alarm, so one-shot tones started meanwhile wait
            // until it ends. If the inactivity loop is running, this thread blocks here until that
            // loop releases the lock in Monitor.Wait.
            lock (_piepsSyncRoot)
            {
                int highFrequency = 333000; // ~3kHz
                bool isHighPitched = false;
                string periodPath = $"/sys/class/pwm/pwmchip{(int)CbCommon.PwmList.BuzzerFrequency}/pwm0/period";

                // The display channel stays at 100 % for the length of the alarm and is set to 0
                // once the loop ends.
                SetPwmValue(CbCommon.PwmList.Display, 100);

                // Each pass flashes the alarm LED twice, 250 ms on with a 100 ms gap, then pauses
                // 1000 ms: 1.6 s per cycle. A stop is noticed only at the start of the next pass.
                while (_runAlarm)
                {
                    // Pfeifen aus? -> stumm schalten 
                    if (!_isAlarmPiepsEnabled)
                    {
                        isHighPitched = false;
                        SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    }
                    // Pfeifen frisch eingeschaltet -> einmalig Frequenz setzen
                    else if (!isHighPitched)
                    {
                        isHighPitched = true;
                        // The period is rewritten here instead of relying on Init, because the
                        // one-shot tones leave other periods in the same file.
                        File.WriteAllText(periodPath, highFrequency.ToString());
                    }

                    SetIoValue(CbCommon.GpioList.AlarmLed, CbCommon.GpioStatus.HIGH);
                    if (isHighPitched) SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(250);
                    SetIoValue(CbCommon.GpioList.AlarmLed, CbCommon.GpioStatus.LOW);
                    if (isHighPitched) SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    Thread.Sleep(100);

                    SetIoValue(CbCommon.GpioList.AlarmLed, CbCommon.GpioStatus.HIGH);
                    if (isHighPitched) SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(250);
                    SetIoValue(CbCommon.GpioList.AlarmLed, CbCommon.GpioStatus.LOW);
                    if (isHighPitched) SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    Thread.Sleep(1000);
                }

                SetPwmValue(CbCommon.PwmList.Display, 0);
                _alarmThread = null;
            }
        }

        /// <summary>
        /// Diese Methode ist für das Audiosignal im Alarmfall verantwortlich.
        /// </summary>
        private void RunInactivityAlarmSignal()
        {
            // Same lock as the danger loop. Calling Monitor.Wait inside the loop is valid only
            // because this thread holds it.
            lock (_piepsSyncRoot)
            {
                int highFrequency = 333000; // ~3kHz
                bool isHighPitched = false;
                string periodPath = $"/sys/class/pwm/pwmchip{(int)CbCommon.PwmList.BuzzerFrequency}/pwm0/period";

                SetPwmValue(CbCommon.PwmList.Display, 100);

                // One pass is 100 ms on and 900 ms off, one flash per second.
                while (_runInactivityAlarm)
                {
                    // A danger alarm goes first: waiting hands the lock to its loop, and this loop
                    // goes on once that one has ended.
                    if (_runAlarm)
                    {
                        Monitor.Wait(_piepsSyncRoot, 100);
                        continue;
                    }

                    // Pfeifen aus? -> stumm schalten 
                    if (!_isAlarmPiepsEnabled)
                    {
                        isHighPitched = false;
                        SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    }
                    // Pfeifen frisch eingeschaltet -> einmalig Frequenz setzen
                    else if (!isHighPitched)
                    {
                        isHighPitched = true;
                        File.WriteAllText(periodPath, highFrequency.ToString());
                    }

                    SetIoValue(CbCommon.GpioList.AlarmLed, CbCommon.GpioStatus.HIGH);
                    if (isHighPitched) SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(100);
                    SetIoValue(CbCommon.GpioList.AlarmLed, CbCommon.GpioStatus.LOW);
                    if (isHighPitched) SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    Thread.Sleep(900);
                }

                SetPwmValue(CbCommon.PwmList.Display, 0);
                _alarmThread = null;
            }
        }

        /// <summary>
        /// Startet ein Piepsignal
        /// </summary>
        /// <param name="frequency">Frequency (Nanosekunden)</param>
        /// <param name="duration">Pieps Dauer (Millisekunden)</param>
        /// <param name="followingFrequencies">Folgende Frequenzen (Nanosekunden)</param>
        public void StartPiepsSignal(int frequency = 222000, int duration = 150, params int[] followingFrequencies)
        {
            // Ignored while the alarm buzzer flag is on. Otherwise it hands the tone to the thread
            // pool and returns at once. Setting _isPiepsActive also re-arms any tones still
            // waiting for the lock, so they play too.
            if(_isAlarmPiepsEnabled)
            {
                return;
            }
            _isPiepsActive = true;
            Task t = Task.Run(() => RunPiepsSignal(frequency, duration, followingFrequencies));
        }

        /// <summary>
        /// Diese Methode wird als Thread aufgerufen.
        /// </summary>
        private void RunPiepsSignal(int frequency, int duration, params int[] followingFrequencies)
        {
            // Waits until any alarm loop or earlier tone releases the lock, then checks the stop
            // flag before sounding.
            lock (_piepsSyncRoot)
            {
                try
                {
                    // An early return still runs the finally block, which switches the buzzer off.
                    if (!_isPiepsActive) return;

                    // Frequenz setzen
                    string periodPath = $"/sys/class/pwm/pwmchip{(int)CbCommon.PwmList.BuzzerFrequency}/pwm0/period";
                    File.WriteAllText(periodPath, frequency.ToString());

                    // Summer AN
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    // The buzzer stays on from here until the finally block, and the following
                    // periods only change the pitch. Example: StartPiepsSignal(222000, 150,
                    // 300000) sounds 150 ms at period 222000 ns, then 150 ms at 300000 ns, about
                    // 300 ms in all.
                    Thread.Sleep(duration);

                    if (!_isPiepsActive) return;

                    // Folgefrequenzen
                    if (followingFrequencies != null)
                    {
                        foreach (int frq in followingFrequencies)
                        {
                            if (!_isPiepsActive) return;
                            File.WriteAllText(periodPath, frq.ToString());
                            Thread.Sleep(duration);
                        }
                    }
                }
                finally
                {
                    // Summer AUS
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                }
            }
        }

        /// <summary>
        /// Startet den Beendigungston
        /// </summary>
        public void StartOperationEndSignal()
        {
            if (_isAlarmPiepsEnabled)
            {
                return;
            }
            _isPiepsActive = true;
            Task t = Task.Run(() => RunOperationEndSignal());
        }

        /// <summary>
        /// Diese Methode wird als Thread aufgerufen.
        /// </summary>
        private void RunOperationEndSignal()
        {
            lock (_piepsSyncRoot)
            {
                try
                {
                    // Here the stop flag is checked only before starting. Once sounding, the 300
                    // ms tone at period 440000 ns and the 800 ms tone at 400000 ns play out.
                    if (!_isPiepsActive) return;

                    string periodPath = $"/sys/class/pwm/pwmchip{(int)CbCommon.PwmList.BuzzerFrequency}/pwm0/period";
                    File.WriteAllText(periodPath, "440000");

                    // Summer AN
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(300);

                    File.WriteAllText(periodPath, "400000");
                    Thread.Sleep(800);
                }
                finally
                {
                    // Summer AUS
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                }
            }
        }

        /// <summary>
        /// Startet den Warnton
        /// </summary>
        public void StartWarningSignal()
        {
            if (_isAlarmPiepsEnabled)
            {
                return;
            }
            _isPiepsActive = true;
            Task t = Task.Run(() => RunWarningSignal());
        }

        /// <summary>
        /// Diese Methode wird als Thread aufgerufen.
        /// </summary>
        private void RunWarningSignal()
        {
            lock (_piepsSyncRoot)
            {
                try
                {
                    // The stop flag is checked only before starting. The sequence is three 280 ms
                    // tones at period 400000 ns with 80 ms gaps, a 150 ms pause, then 900 ms at
                    // 440000 ns, 2050 ms in total.
                    if (!_isPiepsActive) return;

                    string periodPath = $"/sys/class/pwm/pwmchip{(int)CbCommon.PwmList.BuzzerFrequency}/pwm0/period";
                    File.WriteAllText(periodPath, "400000");

                    // Ton 1
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(280);
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    Thread.Sleep(80);
                    // Ton 2
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(280);
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    Thread.Sleep(80);
                    // Ton 3
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(280);
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                    Thread.Sleep(150);

                    File.WriteAllText(periodPath, "440000");

                    // Ton 4
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.HIGH);
                    Thread.Sleep(900);
                }
                finally
                {
                    // Switches the buzzer off on every exit, including an early return.
                    SetIoValue(CbCommon.GpioList.BuzzerEnable, CbCommon.GpioStatus.LOW);
                }
            }
        }

        /// <summary>
        /// Triggert die Beendigung der Piepsignal-Wiedergabe
        /// </summary>
        public void StopPiepsSignal()
        {
            // Only sets a flag. A tone already sounding stops at its next check, and tones still
            // waiting on the lock return without sounding unless another Start call sets the flag
            // again first.
            _isPiepsActive = false;
        }

        /// <summary>
        /// Lässt eine LED blinken
        /// </summary>
        /// <param name="led">Die LED</param>
        /// <param name="duration_ms">Blinkdauer in Millisekunden</param>
        /// <param name="count">Anzahl Blinker</param>
        public void BlinkLed(CbCommon.GpioList led, int duration_ms, int count)
        {
            // Blocks the caller for 2 × duration_ms × count; for example, 200 ms and 3 give 1.2 s.
            // The display channel lights at 10 % with the LED and goes off with it, so it ends at
            // 0 whatever its level was before.
            for (int i = 0; i < count; i++)
            {
                SetPwmValue(CbCommon.PwmList.Display, 10);
                SetIoValue(led, CbCommon.GpioStatus.HIGH);
                Thread.Sleep(duration_ms);
                SetPwmValue(CbCommon.PwmList.Display, 0);
                SetIoValue(led, CbCommon.GpioStatus.LOW);
                Thread.Sleep(duration_ms);
            }
        }



        public void BlinkAllLed(int duration_ms, int count, int cycleCount)
        {
            for (int i = 0; i < cycleCount; i++)
            {
                // Blinks the three LEDs one after another, not together: duration 100, count 2 and
                // cycleCount 1 take 3 × 2 × 200 = 1200 ms.
                BlinkLed(CbCommon.GpioList.AlarmLed, duration_ms, count);
                BlinkLed(CbCommon.GpioList.ButtonGreenLed, duration_ms, count);
                BlinkLed(CbCommon.GpioList.LineGreenLed, duration_ms, count);
            }
        }

        /// <summary>
        /// Setzt alle Parameter zurück und löscht alle externe Daten wie Wav-File-Sets.
        /// </summary>
        public void RestoreFactoryDefaults()
        {
            // The deletions are guarded, so a missing file is not an error.
            if (File.Exists(CbCommon.LocationSetFile))
            {
                File.Delete(CbCommon.LocationSetFile);
            }
            if (File.Exists(CbCommon.DataBaseFilename))
            {
                File.Delete(CbCommon.DataBaseFilename);
            }
            // The serial number is read before SetToDefault and written back after it, so it
            // survives the reset, and UpdateParameters is called only once it is back in place.
            ushort sn = CbParameters.GetInstance().SerialNumber.Value;
            CbParameters.GetInstance().SetToDefault();
            CbParameters.GetInstance().SerialNumber.Value = sn;
            CbParameters.GetInstance().UpdateParameters();
            CbWifi.GetInstance().ForgetAll();
            CbLogger.Info(typeof(CbCommon), $"Factory defaults restored");
            // The reboot comes last, after the parameters and saved Wi-Fi networks have been
            // cleared.
            CbCommon.Bash("reboot", true, 9000);
        }

        /// <summary>
        /// Startet das Gerät neu.
        /// </summary>
        public void Restart()
        {
            // Stops any tone and blanks the screen before rebooting. wpa_supplicant is stopped
            // only when the EnableWifi parameter is 1.
            CbLogger.Info(typeof(CbRemoteApp), "Reboot-Request received");
            StopPiepsSignal();
            CbUserInterface.ShowBlankScreen();
            if (CbParameters.GetInstance().EnableWifi.Value == 1)
            {
                CbWifi.GetInstance().StopWpaSupplicant();
            }
            CbCommon.Bash("reboot", true, 9000);
            Environment.Exit(0);
        }

        /// <summary>
        /// Fährt das Gerät herunter.
        /// </summary>
        public void ShutDown()
        {
            CbLogger.Info(typeof(CbRemoteApp), "Shutdown-Request received");
            StopPiepsSignal();
            // Unlike Restart, this stops input handling and removes the gpio_keys module before
            // powering off.
            InputEventHandler.Instance.Stop();
            CbUserInterface.ShowBlankScreen();
            if (CbParameters.GetInstance().EnableWifi.Value == 1)
            {
                CbWifi.GetInstance().StopWpaSupplicant();
            }

            CbCommon.Bash("modprobe gpio_keys -r", true, 9000);
            CbCommon.Bash("poweroff", true, 9000);
            Environment.Exit(0);
        }
    }
}
