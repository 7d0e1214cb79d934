/*
 * Turns device operations into request/response exchanges with a listener reached over TCP. Public
 * methods pack any arguments into a TTKeyValueStr, call SendRequest with a REQ_DeviceControl code
 * and an optional read timeout, and read named entries from the reply. SendRequest holds a static
 * mutex for the whole exchange, creates the single shared Communicator on first use, and returns
 * the reply payload only when its checksum is valid. Failures there are logged and become null,
 * which most getters turn into a fallback such as false, 0, an empty string or NotSupported, while
 * setters discard the reply.
 */
using Checkbox20.LandeVo;
using Checkbox20_CommonTypes;
using NetMQ;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Checkbox20_CommonTypes.CbCommon;
using Syvetra.Communication.Protocol;
using Syvetra.Tools;

namespace Checkbox20
{
    class DeviceControl
    {
        /// <summary>
        /// Longest wait, in milliseconds, for the exchange lock in SendRequest. A caller that waits
        /// longer gets null; for example, while InstallLanguagePack holds the lock for up to 30000
        /// ms, a concurrent call gives up after 6000 ms.
        /// </summary>
        private const int MutexTimeout = 6000;

        /// <summary>
        /// Guards _communicator and the whole send/receive in SendRequest, so only one exchange
        /// runs at a time. A Mutex is owned by the thread that acquired it, so the release in
        /// SendRequest's finally runs on that same thread.
        /// </summary>
        private static Mutex _mutex = new Mutex();



        /// <summary>
        /// Created lazily inside the lock on the first request and reused for every later one.
        /// </summary>
        private static Communicator _communicator = null;


        /// <summary>
        /// Sends one request and waits up to readTimeout ms for the reply. Returns the reply
        /// payload parsed into key/value data, or null when the lock times out, the transfer throws
        /// or the checksum fails; exceptions from the exchange are logged here instead of
        /// propagating.
        /// </summary>
        static private TTKeyValueStr SendRequest(REQ_DeviceControl req, TTKeyValueStr data = null, int readTimeout = 2000)
        {
            try
            {
                // A false result (timeout) throws inside the outer try, so it is logged and ends
                // as null like any other failure.
                if (_mutex.WaitOne(MutexTimeout))
                {
                    try
                    {
                        // The check and the creation both happen while the lock is held, so
                        // concurrent first calls cannot create two instances.
                        if (_communicator == null)
                        {
                            // In development status the debug device address is used; otherwise
                            // the local host address is used, both on the device listener port.
                            if (CbCommon.Status == SystemStatus.systemstatus_development)
                            {
                                _communicator = new Communicator($">tcp://{CbCommon.DebugDeviceIpAddress}:{CbCommon.PortDeviceListener}");
                            }
                            else
                            {
                                _communicator = new Communicator($">tcp://{CbCommon.LocalHostIpAddress}:{CbCommon.PortDeviceListener}");
                            }
                        }

                        // The request code becomes the frame's command byte; without data the
                        // payload is null.
                        var frameToSend = new PrtclFrame((byte)req, data?.ToString());

                        // readTimeout is passed straight through; if this throws, finally releases
                        // the lock before the outer catch logs the exception.
                        var receivedFrame = _communicator.Transfer(frameToSend, readTimeout);


                        // A reply with a bad checksum is treated the same as no reply.
                        if (receivedFrame.IsChecksumValid)
                        {
                            return new TTKeyValueStr(receivedFrame.PayLoad);

                        }

                        return null;
                    }
                    finally
                    {
                        // Runs on every path out of the inner try, including the returns, so the
                        // lock is not left held after an exchange.
                        _mutex.ReleaseMutex();
                    }
                }
                else
                    throw new System.TimeoutException("Mutex-Timeout during DeviceControl-SendRequest occurred!");
            }
            catch (Exception ex)
            {
                // Logs the failure and falls through to return null.
                CbLogger.Error(typeof(DeviceControl), ex);
            }
            return null;
        }


        /// <summary>
        /// Serializes GPIO reads among themselves with its own 5000 ms wait; it is taken before
        /// SendRequest's lock, never while holding it.
        /// </summary>
        private static Mutex _getGpioMutex = new Mutex();
        /// <summary>
        /// Diese Funktion ermittelt den Zustand der Schalter und Sensoren
        /// </summary>
        public static GpioStatus GetGpioValue(GpioList gpioNr)
        {
            // Declared outside the try so the catch can include the reply in its log message.
            TTKeyValueStr receivedData = null;
            TTKeyValueStr data = new TTKeyValueStr
            {
                {  "ioNr", ((int)gpioNr).ToString() }
            };


            try
            {
                // If this lock is not obtained within 5000 ms, no request is sent and the method
                // returns NotSupported.
                if (_getGpioMutex.WaitOne(5000))
                {
                    try
                    {

                        receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_GPIO, data);

                        // SendRequest failed or the checksum was bad.
                        if (receivedData == null)
                            return GpioStatus.NotSupported;

                        // The data entry is compared with the enum names, so the device must
                        // answer with the text Closed or Opened; any other text falls through to
                        // NotSupported after the lock is released.
                        TTKvstValue value = receivedData["data"];
                        if (value == GpioStatus.Closed.ToString())
                            return GpioStatus.Closed;
                        else if (value == GpioStatus.Opened.ToString())
                            return GpioStatus.Opened;
                    }
                    finally
                    {
                        _getGpioMutex.ReleaseMutex();
                    }
                }
                return GpioStatus.NotSupported;
            }
            catch (Exception ex)
            {
                // Reached when reading or comparing the reply throws; this path reports Opened,
                // not NotSupported.
                CbLogger.Error(typeof(DeviceControl), String.Format("Recived invalid Gpio value ({0})", receivedData), ex);
                return GpioStatus.Opened;
            }
        }


        /// <summary>
        /// Both enum values are sent as their numeric values in text form. The reply is discarded,
        /// so a failed write shows only in the log.
        /// </summary>
        public static void SetGpioValue(GpioList gpioNr, GpioStatus status)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("ioNr", ((int)gpioNr).ToString());
            data.Add("ioValue", ((int)status).ToString());

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_GPIO, data);
        }


        /// <summary>
        /// Same pattern as SetGpioValue; the PWM value is sent as given.
        /// </summary>
        public static void SetPwmValue(PwmList pwmNr, int pwmValue)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("pwmNr", ((int)pwmNr).ToString());
            data.Add("pwmValue", pwmValue.ToString());

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_PWM, data);
        }


        /// <summary>
        /// The mode goes in as an int rather than as text, unlike the GPIO and PWM setters.
        /// </summary>
        public static void ChangeStandbyMode(StandbyMode standbyMode)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("mode", (int)standbyMode);

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_STANDBY_MODE, data);
        }


        /// <summary>
        /// Request without payload; the reply is discarded.
        /// </summary>
        public static void RefreshStandbyTimer()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_RESET_STANDBY_TIMER);
        }


        /// <summary>
        /// Returns the PWM value parsed from the data entry. A null reply is not checked here;
        /// indexing it throws, and the catch turns that into 0, so 0 also means the value could not
        /// be read.
        /// </summary>
        public static int GetPwmValue(PwmList pwmNr)
        {
            TTKeyValueStr receivedData = null;
            try
            {
                TTKeyValueStr data = new TTKeyValueStr();
                data.Add("pwmNr", ((int)pwmNr).ToString());

                receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_PWM, data);

                return Int32.Parse(receivedData["data"]);
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), String.Format("Recived invalid PWM value ({0})", receivedData), ex);
                return 0;
            }
        }


        /// <summary>
        /// Same as GetPwmValue but checks for a null reply first; a failed request and an
        /// unparsable value both yield 0.
        /// </summary>
        private static int GetAdcValue(AdcList adcNr)
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();

            try
            {
                TTKeyValueStr data = new TTKeyValueStr();
                data.Add("adcNr", ((int)adcNr).ToString());

                receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_ADC, data);

                if (receivedData == null)
                    return 0;

                return Int32.Parse(receivedData["data"]);
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), String.Format("Recived invalid ADC value ({0})", receivedData), ex);
                return 0;
            }
        }


        /// <summary>
        /// True only when a reply arrives and its USB entry equals 1; any other value or a failed
        /// request gives false.
        /// </summary>
        public static bool IsFirmwareUsbStickAvailable()
        {
            var receivedData = new TTKeyValueStr();
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_IS_FIRMWARE_USB_STICK_AVAILABLE);

            if (receivedData == null)
                return false;

            return receivedData["USB"] == 1;
        }


        /// <summary>
        /// Returns the VERSION entry, or an empty string when the request fails.
        /// </summary>
        public static string GetFirmwareVersion()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_FIRMWARE_VERSION);

            if (receivedData == null)
                return string.Empty;

            return receivedData["VERSION"];
        }


        /// <summary>
        /// Returns the PROGRESS entry as unparsed text, or an empty string when the request fails.
        /// </summary>
        public static string GetFirmwareProgress()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_FIRMWARE_PROGRESS);

            if (receivedData == null)
                return string.Empty;

            return receivedData["PROGRESS"];
        }


        /// <summary>
        /// Only sends the start request; the reply is discarded.
        /// </summary>
        public static void StartFirmwareUpdate()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_START_FIRMWARE_UPDATE);
        }


        /// <summary>
        /// True only when the DETECTED entry equals 1.
        /// </summary>
        public static bool IsLanguagePackUSBStickAvailable()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_IS_LANGUAGE_PACK_USB_STICK_AVAILABLE, readTimeout:3000); //  Wait max 3 sec for answer

            if (receivedData == null)
                return false;

            return receivedData["DETECTED"] == 1;
        }


        /// <summary>
        /// Returns the LANGUAGES entry unparsed, or an empty string on failure. Its 10000 ms read
        /// timeout exceeds MutexTimeout, so other callers can time out while it runs.
        /// </summary>
        public static string GetLanguagePackLanguageNames()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            // Wait max 10 sec for answer
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_LANGUAGE_PACK_LANGUAGE_NAMES,readTimeout:10000); 

            if (receivedData == null)
                return string.Empty;

            return receivedData["LANGUAGES"];
        }


        /// <summary>
        /// Uses the longest timeout in this class, 30000 ms. The reply is discarded, so a failed
        /// install shows only in the log.
        /// </summary>
        public static void InstallLanguagePack(string languageName)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("languageName", languageName);
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_INSTALL_LANGUAGE_PACK, data, readTimeout:30000);
        }


        /// <summary>
        /// Splits the TZN entry on '|': for example, A|B|C gives three names, and an empty entry
        /// gives one empty name. Returns null, not an empty array, when the request fails.
        /// </summary>
        public static string[] GetTimeZoneNames()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            // Wait max 10 sec for answer
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_TIME_ZONE_NAMES, readTimeout: 10000);

            if (receivedData == null)
                return null;

            return receivedData["TZN"].ToString().Split('|');
        }


        /// <summary>
        /// Returns the ID entry, or an empty string on failure.
        /// </summary>
        public static string GetCurrentTimezoneId()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_CURRENT_TIMEZONE_ID, readTimeout: 10000);

            if (receivedData == null)
                return string.Empty;

            return receivedData["ID"];
        }


        /// <summary>
        /// Sends the name as given with a 10000 ms read timeout; the reply is discarded.
        /// </summary>
        public static void SetTimeZone(string timezoneName)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("timezoneName", timezoneName);
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_TIMEZONE, data, readTimeout: 10000);
        }


        /// <summary>
        /// Sends the code as given with a 10000 ms read timeout; the reply is discarded.
        /// </summary>
        public static void SetCountryCode(string countryCode)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("countryCode", countryCode);
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_COUNTRY_CODE, data, readTimeout: 10000);
        }


        /// <summary>
        /// Sends the reboot request with the default 2000 ms timeout and discards the reply.
        /// </summary>
        public static void RebootCheckbox20()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_REBOOT_DEVICE);
        }


        /// <summary>
        /// Same as RebootCheckbox20, using the shut-down request code.
        /// </summary>
        public static void ShutDownCheckbox20()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SHUT_DOWN_DEVICE);
        }


        /// <summary>
        /// Starts barcode reading; IsBarcodeReady, GetBarcode and StopBarcodeReader are separate
        /// requests over the same locked channel.
        /// </summary>
        public static void StartBarcodeReader()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_START_READ_BARCODE);
        }


        public static bool IsBarcodeReady()
        {
            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_IS_BARCODE_READY);

            if (receivedData == null)
                return false;

            // Unlike the other flags here, READY is compared as the string 1 rather than as a
            // number.
            return (string)receivedData["READY"] == "1";
        }


        public static string GetBarcode()
        {
            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_BARCODE);

            if (receivedData == null)
                return string.Empty;

            // Returns the BARCODE entry as a string, or an empty string when the request fails.
            return (string)receivedData["BARCODE"];
        }


        public static void StopBarcodeReader()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_STOP_READ_BARCODE);
        }


        /// <summary>
        /// Parses the data entry as an int; a failed request and an unparsable value both give 0.
        /// </summary>
        public static int GetBatteryLevel()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            try
            {
                receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_BATTERY_LEVEL);

                if (receivedData == null)
                    return 0;

                return Int32.Parse(receivedData["data"]);
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), String.Format("Received invalid battery value ({0})", receivedData), ex);
                return 0;
            }
        }


        /// <summary>
        /// True only when the data entry parses to 1; a failure or bad data gives false.
        /// </summary>
        public static bool IsBatteryCharging()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            try
            {
                receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_BATTERY_CHARGING);

                if (receivedData == null)
                    return false;

                return Int32.Parse(receivedData["data"]) == 1;
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), String.Format("Received invalid battery charging state ({0})", receivedData), ex);
                return false;
            }
        }


        /// <summary>
        /// Same rule as IsBatteryCharging, applied to the warning flag.
        /// </summary>
        public static bool IsBatteryWarning()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            try
            {
                receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_BATTERY_WARNING);

                if (receivedData == null)
                    return false;

                return Int32.Parse(receivedData["data"]) == 1;
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), String.Format("Received invalid battery warning state ({0})", receivedData), ex);
                return false;
            }
        }


        /// <summary>
        /// Returns the usb, wps and aux input flags, each true only when its entry converts to 1.
        /// All start false; if a later entry throws, those already set keep their values, so for
        /// example usbIn true followed by a bad wpsIn gives (true, false, false).
        /// </summary>
        public static (bool usbIn, bool wpsIn, bool auxIn) GetPowerSupplyState()
        {
            var supplyInputAvails = (false, false, false);
            var receivedData = new TTKeyValueStr();
            try
            {
                receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_POWER_SUPPLY_STATE);

                if (receivedData != null)
                {
                    supplyInputAvails.Item1 = receivedData["usbIn"].ToInt() == 1;
                    supplyInputAvails.Item2 = receivedData["wpsIn"].ToInt() == 1;
                    supplyInputAvails.Item3 = receivedData["auxIn"].ToInt() == 1;
                }
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), string.Format("Received invalid power-supplied-state ({0})", receivedData), ex);
            }

            return supplyInputAvails;
        }


        /// <summary>
        /// Returns the RFID transponder, or null when none is read or its serial is empty. The
        /// finally sends EnablePiepsSignal after every attempt, including null results and
        /// exceptions.
        /// </summary>
        public static Transponder GetTransponder()
        {
            try
            {
                CbLogger.Debug(typeof(DeviceControl), "###### Read Transponder");
                var trp = GetRfidTransponder();
                CbLogger.Debug(typeof(DeviceControl), "###### Got Transponder");

                if (trp == null || trp.Serial.Length == 0)
                    return null;

                // With tally support enabled, the name must also start with six characters that
                // parse as an int; for example, 123456AB passes and 12A456 does not. The parsed
                // number itself is discarded.
                if (CbParameters.GetInstance().BOS_TALLY_SUPPORT.Value > 0)
                {
                    var plant = 0;
                    // A name shorter than six characters has no such number either.
                    if (trp.Name.Length < 6 || int.TryParse(trp.Name.Substring(0, 6), out plant) == false)
                        return null;
                }

                return trp;
            }
            finally
            {
                EnablePiepsSignal();
            }
        }


        /// <summary>
        /// Returns null unless the reply exists and has a non-zero isvalid entry. The expire entry
        /// is split on '.' and read as day, month, year, giving midnight with zero offset; fewer
        /// than three parts or non-numeric parts throw, and the catch turns that into null.
        /// </summary>
        private static TransponderRfid GetRfidTransponder()
        {
            var receivedData = new TTKeyValueStr();
            receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_RFID_TRANSPONDER);

            if (receivedData == null || receivedData.ContainsKey("isvalid") == false || (int)receivedData["isvalid"] == 0)
                return null;

            try
            {
                TransponderRfid trp = new TransponderRfid();
                trp.Serial = receivedData["serial"];
                trp.Uid = receivedData["uid"];
                trp.Name = receivedData["name"];

                var strings = ((string)receivedData["expire"]).Split('.');
                trp.ExpiryDate = new DateTimeOffset(Int32.Parse(strings[2]), Int32.Parse(strings[1]), Int32.Parse(strings[0]), 0, 0, 0, TimeSpan.Zero);
                return trp;
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), String.Format("Invalid RFID Transponder data recived! ('{0}')", receivedData), ex);
                return null;   // parse error
            }
        }

        /// <summary>
        /// Uses the same expiry parsing as GetRfidTransponder, but has no isvalid check and does
        /// not read uid; any error is logged and gives null.
        /// </summary>
        private static TransponderNfc GetNfcTransponder()
        {
            TTKeyValueStr receivedData = new TTKeyValueStr();
            try
            {
                receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_NFC_TRANSPONDER);
                if (receivedData == null)
                    return null;

                TransponderNfc trp = new TransponderNfc();
                trp.Name = receivedData["name"];
                trp.Serial = receivedData["serial"];
                var strings = ((string)receivedData["expire"]).Split('.');
                trp.ExpiryDate = new DateTimeOffset(Int32.Parse(strings[2]), Int32.Parse(strings[1]), Int32.Parse(strings[0]), 0, 0, 0, TimeSpan.Zero);
                return trp;
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(DeviceControl), String.Format("Invalid NFC Transponder data recived! ('{0}')", receivedData), ex);
                return null;   // parse error
            }
        }


        /// <summary>
        /// Sends the command's numeric value as text; the reply is discarded.
        /// </summary>
        public static void SetWifiCmd(WifiCmd cmd)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("cmd", ((int)cmd).ToString());

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_WIFI_CMD, data);
        }


        /// <summary>
        /// Returns CONN_INFO, or an empty string when the request fails or the key is absent.
        /// </summary>
        public static string GetWifiConnectionInfo()
        {
            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_WIFI_CONNECTION_INFO);

            if (receivedData == null)
                return string.Empty;

            if (receivedData.ContainsKey("CONN_INFO"))
                return receivedData["CONN_INFO"];

            return string.Empty;
        }


        /// <summary>
        /// The flag is sent as the int 1 or 0.
        /// </summary>
        public static void SetWifiAp(bool enable)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("enable", enable ? 1 : 0);
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_WIFI_AP, data);
        }


        /// <summary>
        /// Waits up to 20000 ms. A missing reply or metric key gives NotAvailable; otherwise
        /// Enum.Parse reads the entry as a WifiMetric name or number, and text it cannot parse
        /// throws to the caller.
        /// </summary>
        public static WifiMetric GetWifiMetric()
        {
            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_WIFI_METRIC, readTimeout: 20000);

            if (receivedData == null)
                return WifiMetric.NotAvailable;

            if (receivedData.ContainsKey("metric") == false)
                return WifiMetric.NotAvailable;

            return (WifiMetric)Enum.Parse(typeof(WifiMetric), receivedData["metric"]);
        }


        /// <summary>
        /// A null arg1 is sent as an empty string, otherwise as its ToString text; the reply is
        /// discarded.
        /// </summary>
        public static void SetBluetoothCmd(BluetoothCmd cmd, Object arg1 = null)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("cmd", ((int)cmd).ToString());
            if (arg1 == null)
                data.Add("arg1", string.Empty);
            else
                data.Add("arg1", arg1.ToString());

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_BLUETOOTH_CMD, data, readTimeout: 10000);
        }


        /// <summary>
        /// Returns the first listed device marked connected, or null when none is connected or the
        /// list request fails.
        /// </summary>
        public static CbBluetoothDevice GetConnectedBluetoothDevice()
        {
            return GetBluetoothDevices().FirstOrDefault(f => f.IsConnected);
        }


        /// <summary>
        /// Builds one CbBluetoothDevice per nested entry of DEVICES from its NAME, MAC, PAIRED and
        /// CONNECTED values. A failed request gives an empty list; conversion errors are not caught
        /// here and reach the caller.
        /// </summary>
        public static List<CbBluetoothDevice> GetBluetoothDevices()
        {
            var deviceList = new List<CbBluetoothDevice>();

            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_BLUETOOTH_DEVICE_LIST);
            if (receivedData == null)
                return deviceList;

            var devicesKvst = receivedData["DEVICES"].ToKeyValueStrArray();

            foreach (TTKeyValueStr device in devicesKvst)
            {
                deviceList.Add(new CbBluetoothDevice((string)device["NAME"], (string)device["MAC"], (bool)device["PAIRED"], (bool)device["CONNECTED"]));
            }

            return deviceList;
        }


        /// <summary>
        /// Sends enable as the text true; DisableAlarmSignal sends false with the same request
        /// code.
        /// </summary>
        public static void EnableAlarmSignal()
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("enable", "true");

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_ALARM, data);
        }


        public static void DisableAlarmSignal()
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("enable", "false");

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_SET_ALARM, data);
        }


        /// <summary>
        /// This and the following alarm and pieps methods send a bare request with no payload and
        /// discard the reply.
        /// </summary>
        public static void DisableAlarmPieps()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_DISABLE_ALARM_PIEPS);
        }


        public static void EnableInactivityAlarm()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_ENABLE_INACTIVITY_ALARM);
        }


        public static void DisableInactivityAlarm()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_DISABLE_INACTIVITY_ALARM);
        }


        public static void EnablePiepsSignal()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_ENABLE_PIEPS);
        }


        public static void EnableOperationEndPiepsSignal()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_ENABLE_OPERATION_END_PIEPS);
        }


        public static void EnableWarnPiepsSignal()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_ENABLE_WARN_PIEPS);
        }


        /// <summary>
        /// Duration and count are formatted with the invariant culture, so the text does not depend
        /// on the current locale.
        /// </summary>
        public static void BlinkGreenLed(int duration_ms, int count)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("duration", duration_ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
            data.Add("count", count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_BLINK_GREEN_LED, data);
        }


        public static void BlinkBlueLed(int duration_ms, int count)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("duration", duration_ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
            data.Add("count", count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_BLINK_BLUE_LED, data);
        }


        public static void BlinkRedLed(int duration_ms, int count)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("duration", duration_ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
            data.Add("count", count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_BLINK_RED_LED, data);
        }


        /// <summary>
        /// Works like the single-colour methods, with an added cycle entry.
        /// </summary>
        public static void BlinkAllLed(int duration_ms, int count, int cycleCount)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("duration", duration_ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
            data.Add("count", count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            data.Add("cycle", cycleCount.ToString(System.Globalization.CultureInfo.InvariantCulture));

            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_BLINK_ALL_LED, data);
        }


        /// <summary>
        /// Starts a speech sequence and returns the id from the reply, or -1 when the request
        /// fails. The -1 defaults for troopId and alarmId are sent unchanged.
        /// </summary>
        public static int PlaySpeechSequence(SpeechCommand command, int troopId = -1, int alarmId = -1, int retryCount = 0, int retryPause = 0)
        {
            TTKeyValueStr data = new TTKeyValueStr();
            data.Add("speechCmd", (int)command);
            data.Add("troopId", troopId);
            data.Add("alarmId", alarmId);
            data.Add("retryCount", retryCount);
            data.Add("retryPause", retryPause);

            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_PLAY_SPEECH_SEQUENCE, data);
            if (receivedData == null)
                return -1;

            return (int)(receivedData?["id"].ToUInt());
        }


        /// <summary>
        /// Skips the request for id -1, so a failed PlaySpeechSequence result can be passed here
        /// unchanged.
        /// </summary>
        public static void StopSpeechSequence(int id)
        {
            if (id != -1)
            {
                TTKeyValueStr data = new TTKeyValueStr();
                data.Add("id", id);

                SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_STOP_SPEECH_SEQUENCE, data);
            }
        }


        /// <summary>
        /// True only when the remoteConnected entry converts to 1; a failed request or missing key
        /// gives false.
        /// </summary>
        public static bool IsRemoteConnected()
        {
            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_REMOTE_CONNECTION_STATE);

            if (receivedData == null)
                return false;

            if (receivedData.ContainsKey("remoteConnected") == false)
                return false;

            return receivedData["remoteConnected"].ToUInt() == 1;
        }


        /// <summary>
        /// Falls back to 5 when the request fails or the value key is absent.
        /// </summary>
        public static int GetDisplayBrightness()
        {
            var receivedData = SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_GET_DISPLAY_BRIGHTNESS);

            if (receivedData == null)
                return 5;

            if (receivedData.ContainsKey("value") == false)
                return 5;

            return (int)receivedData["value"].ToUInt();
        }


        /// <summary>
        /// EnableRemote and DisableRemote send the barcode-server request codes.
        /// </summary>
        public static void EnableRemote()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_ENABLE_BARCODE_SERVER);
        }


        public static void DisableRemote()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_DISABLE_BARCODE_SERVER);
        }


        /// <summary>
        /// Bare request; the reply is discarded.
        /// </summary>
        public static void ForceReloadingParameter()
        {
            SendRequest(REQ_DeviceControl.REQ_DEVICECONTROL_FORCE_RELOAD_PARAMETER);
        }

    }
}
