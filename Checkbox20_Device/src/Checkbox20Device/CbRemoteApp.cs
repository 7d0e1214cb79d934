/*
 * Runs a request/response server on a NetMQ ResponseSocket and turns each request code into a call
 * on the device, battery, WiFi, Bluetooth, firmware, language pack, timezone, barcode, speech or
 * standby subsystems. The listener thread reassembles a multipart message into a PrtclFrame and
 * passes the request code and key/value payload to ProcessRequest. It replies with a frame that
 * carries either the response payload or only the echoed request code. Only frames with a valid
 * checksum are processed and answered. The RFID and NFC transponder methods send UART requests
 * built by DeviceControl.CreateRequest and decode the semicolon-delimited replies, either with
 * ParseLpcRequest or by cutting out the data block directly.
 */
using NetMQ;
using Syvetra.Communication.Protocol;
using Syvetra.Tools;
using Checkbox20_CommonTypes;
using System.Linq;
using Checkbox20_Device;
using static Checkbox20_CommonTypes.CbCommon;
using NetMQ.Sockets;

namespace Checkbox20Device
{
    /// <summary>
    /// Holds one lazily created instance, a standby control and the shared DeviceControl;
    /// constructing it starts the network listener.
    /// </summary>
    class CbRemoteApp
    {
        private const Int32 RemoteThreadSleepTime = 50;

        /// <summary>
        /// Acquired once in the constructor under the name "RemoteApp"; only the STANDBY_MODE and
        /// STANDBY_ALIVE requests use it.
        /// </summary>
        private readonly CbStandbyControl _standbyControl;

        private static CbRemoteApp _instance = null;

        /// <summary>
        /// The instance is created on first access, and because the constructor starts the listener
        /// thread, that first access also starts serving requests.
        /// </summary>
        public static CbRemoteApp Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CbRemoteApp();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the device control is already set
        /// when the listener thread starts and dispatches requests.
        /// </summary>
        private DeviceControl _deviceControl = DeviceControl.GetInstance();

        /// <summary>
        /// Constructor
        /// </summary>
        public CbRemoteApp()
        {
            // The standby control is assigned before the thread starts, so STANDBY requests
            // handled on that thread find it set.
            _standbyControl = CbStandbyManager.AcquireStandbyControl("RemoteApp");

            // The thread is not marked as background, and its loop never ends, so it keeps running
            // for the life of the process.
            Thread listenerThread = new Thread(ListeningThread) { Name = "TcpListenerThread" };
            listenerThread.Start();

        }


        /// <summary>
        /// The outer loop rebinds the socket after any exception, and the inner loop handles one
        /// request and its reply per pass. A ResponseSocket must alternate strictly between receive
        /// and send.
        /// </summary>
        public void ListeningThread()
        {
            CbLogger.Info(typeof(CbRemoteApp), $"Start Listener CbRemoteApp {CbCommon.Localhost}:{CbCommon.RemoteAppInterfacePort}");
            while (true)
            {
                try
                {
                    // In NetMQ the "@" prefix makes the socket bind to the address rather than
                    // connect to it; the using block closes the socket when an exception leaves
                    // the inner loop.
                    using (ResponseSocket requestSocket = new ResponseSocket($"@tcp://{CbCommon.LocalHostIpAddress}:{CbCommon.RemoteAppInterfacePort}"))
                    {
                        while (true)
                        {
                            // A fresh frame for each request; the parts of a multipart message are
                            // appended in arrival order until ReceiveFrameBytes reports no more
                            // parts.
                            PrtclFrame rxFrame = new PrtclFrame();
                            bool moreFrames = true;
                            while (moreFrames)
                            {
                                rxFrame.AddBytes(requestSocket.ReceiveFrameBytes(out moreFrames));
                            }

                            if (rxFrame.IsChecksumValid == true)
                            {
                                PrtclFrame txFrame = null;

                                // The numeric request code is cast to the REQ_DeviceControl enum
                                // without range checking. Parse errors or missing keys inside
                                // ProcessRequest throw out to the catch below.
                                TTKeyValueStr plReq = ProcessRequest((CbCommon.REQ_DeviceControl)rxFrame.RequestCode, new TTKeyValueStr(rxFrame.PayLoad));
                                // A null result means there is nothing to report, so the reply
                                // frame carries only the echoed request code and no payload.
                                if (plReq == null)
                                {
                                    txFrame = new PrtclFrame(rxFrame.RequestCode);
                                }
                                else
                                {
                                    txFrame = new PrtclFrame(rxFrame.RequestCode, plReq.ToString());
                                }

                                // Sending the reply completes the receive/send cycle, and the
                                // socket can then accept the next request.
                                requestSocket.SendFrame(txFrame.FrameBytes);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // The exception is logged, the using block disposes the socket, and the outer
                    // loop creates and binds a new one straight away.
                    CbLogger.Error(typeof(CbRemoteApp), ex);
                }
            }
        }

        /// <summary>
        /// Splits "k1=v1;k2=v2" into a dictionary. A segment without '=' such as "flag" becomes key
        /// "flag" with value "flag", "a=b=c" gives key "a" and value "c", and a repeated key makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private Dictionary<String, String> ParseRequest(String request)
        {
            Dictionary<String, String> responseData = new Dictionary<string, string>();

            String[] segmentList = request.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach(String segment in segmentList)
            {
                String[] keyValueStr = segment.Split('=', StringSplitOptions.RemoveEmptyEntries);
                responseData.Add(keyValueStr.First(), keyValueStr.Last());
            }
            return responseData;
        }

        /// <summary>
        /// Expects a reply of exactly three non-empty ';' segments and reads only the middle one as
        /// comma-separated key=value pairs. "H;SERIAL=12,NAME=AB;T" yields {SERIAL:12, NAME:AB}.
        /// Any other segment count logs a warning and returns null.
        /// </summary>
        private Dictionary<String, String> ParseLpcRequest(String request)
        {
            Dictionary<String, String>        responseData = new Dictionary<string, string>();

            String[] mainSegmentList = request.Split(';', StringSplitOptions.RemoveEmptyEntries);
            if (mainSegmentList.Count() != 3)
            {
                CbLogger.Warning(typeof(CbRemoteApp), string.Format("Invalid request recived: {0}", request));
                return null;
            }

            String[] dataSegmentList = mainSegmentList[1].Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (String segment in dataSegmentList)
            {
                CbLogger.Debug(typeof(CbRemoteApp), string.Format("ParseLpcRequest data segment: " + segment));
                // The split keeps empty entries, so "NAME=" yields key "NAME" with an empty value;
                // a segment with no '=' maps the whole text to itself, and a duplicate key throws.
                String[] keyValueStr = segment.Split('=');
                responseData.Add(keyValueStr.First(), keyValueStr.Last());
            }
            return responseData;
        }

        /// <summary>
        /// Query requests return a filled payload. Command requests break to the final return null,
        /// and unknown codes return null directly. A null result makes the listener send a frame
        /// with no payload.
        /// </summary>
        private TTKeyValueStr ProcessRequest(CbCommon.REQ_DeviceControl reqId, TTKeyValueStr payload)
        {
            TTKeyValueStr plRsp = new TTKeyValueStr();

            switch (reqId)
            {
                case REQ_DeviceControl.GET_IO:
                {
                        // The "ioNr" value is parsed as a decimal integer and cast to GpioList;
                        // the cast does not check that the number names a defined member.
                        CbCommon.GpioStatus ioStatus = _deviceControl.GetIoValue((CbCommon.GpioList)Int32.Parse((string)payload["ioNr"]));
                        plRsp.Add("data", ioStatus.ToString());
                        return plRsp;
                    }

                case REQ_DeviceControl.SET_IO:
                    // Both the IO number and the new value are decimal integers cast to enums; the
                    // command sends no data back.
                    _deviceControl.SetIoValue((CbCommon.GpioList)Int32.Parse((string)payload["ioNr"]), (CbCommon.GpioStatus)Int32.Parse((string)payload["ioValue"]));
                    break;

                case REQ_DeviceControl.GET_ADC:
                    {
                        Int32 value = _deviceControl.GetAdcValue(Int32.Parse((string)payload["adcNr"]));
                        plRsp.Add("data", value.ToString());
                        return plRsp;
                    }

                case REQ_DeviceControl.SET_PWM:
                    _deviceControl.SetPwmValue((CbCommon.PwmList)Int32.Parse((string)payload["pwmNr"]), Int32.Parse((string)payload["pwmValue"]));
                    break;

                case REQ_DeviceControl.GET_PWM:
                    {
                        Int32 value = _deviceControl.GetPwmValue((CbCommon.PwmList)Int32.Parse((string)payload["pwmNr"]));
                        plRsp.Add("data", value.ToString());
                        return plRsp;
                    }

                // A caught IOException turns into "isvalid"=0 alone, without the other keys. Any
                // other exception type leaves ProcessRequest and is handled by the listener.
                case REQ_DeviceControl.READ_RFID_TRANSPONDER:
                    {

                        try
                        {
                            TransponderRfid transponder = ReadRfidTransponder();

                            // Flags are sent as 1/0, null strings are replaced by empty strings,
                            // and the expiry date is formatted as dd.MM.yyyy.
                            plRsp.Add("isvalid", transponder.IsValid == true ? 1 : 0);
                            plRsp.Add("serial", transponder.Serial == null ? string.Empty : transponder.Serial);
                            plRsp.Add("uid", transponder.Uid == null ? string.Empty : transponder.Uid);
                            plRsp.Add("name", transponder.Name == null ? string.Empty : transponder.Name);
                            plRsp.Add("expire", String.Format("{0:dd.MM.yyyy}", transponder.ExpiryDate));

                        }
                        catch (IOException)
                        {
                            plRsp.Add("isvalid", 0);
                        }
                        return plRsp;
                    }
                // Makes a single read attempt with request code 2, whereas ReadNfcTransponder
                // retries up to three times. A malformed reply or one without SERIAL returns null,
                // so the client gets an empty reply.
                case REQ_DeviceControl.READ_NFC_TRANSPONDER:
                    {
                        string request = DeviceControl.CreateRequest(2, null);
                        string response = _deviceControl.SendUartRequest(request);

                        var responseData = ParseLpcRequest(response);
                        if (responseData == null)
                        {
                            return null;
                        }
                        if (!responseData.ContainsKey("SERIAL"))
                        {
                            return null;
                        }
                        // Once SERIAL is present, NAME and EXPIRY are read with the indexer, so a
                        // reply that lacks either of them throws KeyNotFoundException.
                        plRsp.Add("serial", responseData["SERIAL"]);
                        plRsp.Add("name", responseData["NAME"]);
                        plRsp.Add("expire", responseData["EXPIRY"]);
                        return plRsp;
                    }

                case REQ_DeviceControl.SET_BLUETOOTH_CMD:
                    {
                        // The command number is parsed and cast to BluetoothCmd, and "arg1" is
                        // passed on unchanged; "status" is bool.ToString(), that is "True" or
                        // "False".
                        bool success = _deviceControl.SetBluetoothCmd((BluetoothCmd)Int32.Parse((String)payload["cmd"]), payload["arg1"]);
                        plRsp.Add("status", success.ToString());
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_BLUETOOTH_DEVICESTATS:
                    {
                        // Each device becomes a nested key/value entry with 1/0 flags, and the
                        // list goes under the single key "DEVICES"; an empty device list still
                        // produces that key.
                        List<CbBluetoothDevice> devs = CbBluetooth.GetInstance().GetDeviceList();
                        List<TTKeyValueStr> plDevList = new List<TTKeyValueStr>();

                        foreach (var dev in devs)
                        {
                            TTKeyValueStr entry = new TTKeyValueStr();
                            entry.Add("NAME", dev.Name);
                            entry.Add("MAC", dev.MAC);
                            entry.Add("CONNECTED", dev.IsConnected == true ? 1 : 0);
                            entry.Add("PAIRED", dev.IsPaired == true ? 1 : 0);
                            plDevList.Add(entry);
                        }

                        plRsp.Add("DEVICES", plDevList);
                        return plRsp;
                    }


                case REQ_DeviceControl.SET_WIFI_CMD:
                    {
                        bool success = _deviceControl.SetWifiCmd((WifiCmd)Int32.Parse((String)payload["cmd"]));
                        plRsp.Add("status", success.ToString());
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_WIFI_CONNECTION_INFO:
                    {
                        // The access point info comes first, then a newline, then the WiFi client
                        // info, all in one string.
                        string info = CbHostApdManager.GetConnectionInfo() + "\n";
                        info += CbWifi.GetInstance().GetConnectionInfo();
                        plRsp.Add("CONN_INFO", info);
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_WIFI_SIGNAL_METRIC:
                    {
                        WifiMetric metric = CbWifi.GetInstance().GetActualWifiSignalMetric();
                        plRsp.Add("metric", metric.ToString());
                        return plRsp;
                    }

                case REQ_DeviceControl.WIFI_ACCESSPOINT_ENABLE:
                    {
                        // Only a value of exactly 1 starts the access point; any other value stops
                        // it.
                        Int32 enable = (Int32)payload["enable"];
                        if (enable == 1)
                        {
                            CbHostApdManager.Start();
                        }
                        else
                        {
                            CbHostApdManager.Stop();
                        }
                    }
                    break;

                case REQ_DeviceControl.START_ALARM_SIGNAL:
                    {
                        // Boolean.Parse accepts "true" or "false" in any letter case and throws
                        // FormatException for anything else, which ends up in the listener's
                        // catch.
                        if (Boolean.Parse((String)payload["enable"]) == true)
                        {
                            _deviceControl.StartAlarmSignal();
                        }
                        else
                        {
                            _deviceControl.StopAlarmSignal();
                        }
                    }
                    break;

                case REQ_DeviceControl.ENABLE_INACTIVITY_ALARM:
                    {
                        _deviceControl.EnableInactivityAlarm();
                        break;
                    }
                case REQ_DeviceControl.DISABLE_INACTIVITY_ALARM:
                    {
                        _deviceControl.DisableInactivityAlarm();
                        break;
                    }

                case REQ_DeviceControl.DISABLE_ALARMPIEPS:
                    _deviceControl.DisableAlarmPieps();
                    break;

                case REQ_DeviceControl.START_PIEPS_SIGNAL:
                    _deviceControl.StartPiepsSignal(222000, 150);
                    break;

                case REQ_DeviceControl.START_OPERATION_END_SIGNAL:
                    _deviceControl.StartOperationEndSignal();
                    break;

                case REQ_DeviceControl.START_WARNING_SIGNAL:
                    _deviceControl.StartWarningSignal();
                    break;

                case REQ_DeviceControl.STANDBY_MODE:
                    // The mode is converted with ToUInt and then cast to StandbyMode; no range
                    // check takes place here.
                    _standbyControl.ChangeMode((StandbyMode)payload["mode"].ToUInt());
                    break;

                case REQ_DeviceControl.STANDBY_ALIVE:
                    // Refreshes the standby control's keep-alive; the request carries no payload.
                    _standbyControl.KeepAlive();
                    break;

                case REQ_DeviceControl.GET_FIRMWARE_UPDATE_AVAILABILITY:
                    // USB stick availability is reported as 1/0 under "USB".
                    plRsp.Add("USB", CbFirmwareUpdate.GetInstance().IsFirmwareUsbStickAvailable == true ? 1 : 0);
                    return plRsp;

                case REQ_DeviceControl.GET_FIRMWARE_VERSION:
                    plRsp.Add("VERSION", CbFirmwareUpdate.GetInstance().GetFirmwareVersion());
                    return plRsp;

                case REQ_DeviceControl.GET_PROGRESS_MESSAGE:
                    plRsp.Add("PROGRESS", CbFirmwareUpdate.GetInstance().GetProgressMessage());
                    return plRsp;

                case REQ_DeviceControl.START_FIRMWARE_UPDATE:
                    CbFirmwareUpdate.GetInstance().StartFirmwareUpdate();
                    break;

                case REQ_DeviceControl.GET_LANGUAGE_PACK_UPDATE_AVAILABILITY:
                    plRsp.Add("DETECTED", CbLanguagePackInstaller.GetInstance().IsLanguagePackUsbStickAvailable() == true ? 1 : 0);
                    return plRsp;

                case REQ_DeviceControl.GET_LANGUAGE_PACK_LANGUAGES:
                    plRsp.Add("LANGUAGES", CbLanguagePackInstaller.GetInstance().GetLanguagePackLanguageNames());
                    return plRsp;

                // Returns null explicitly, so the client gets only an acknowledgement and no
                // status for the installation.
                case REQ_DeviceControl.INSTALL_LANGUAGE_PACK:
                    {
                        string languageName = (string)payload["languageName"];
                        CbLanguagePackInstaller.GetInstance().InstallLanguagePack(languageName);
                        return null;
                    }

                case REQ_DeviceControl.GET_TIMEZONE_NAMES:
                    {
                        string[] timezones = CbTimeDateManager.GetTimezonesStrings();
                        // Names are joined with '|', so ["A","B"] becomes "A|B"; the client must
                        // split on the same character.
                        plRsp.Add("TZN", String.Join('|', timezones));
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_CURRENT_TIMEZONE:
                    plRsp.Add("ID", CbTimeDateManager.GetCurrentTimezoneId());
                    return plRsp;

                // The timezone name is passed on as received, and the reply carries no payload.
                case REQ_DeviceControl.SET_TIMEZONE:
                    CbTimeDateManager.SetTimezone((string)payload["timezoneName"]);
                    return null;

                case REQ_DeviceControl.SET_COUNTRY_CODE:
                    {
                        CbHostApdManager.SetCountry((String)payload["countryCode"]);
                        break;
                    }

                case REQ_DeviceControl.RESTART:
                    _deviceControl.Restart();
                    break;

                case REQ_DeviceControl.SHUTDOWN:
                    _deviceControl.ShutDown();
                    break;

                // "duration" and "count" are parsed as decimal integers; each SIGNAL_LED case
                // differs only in the GPIO it blinks.
                case REQ_DeviceControl.SIGNAL_LED_BL1:
                    _deviceControl.BlinkLed(CbCommon.GpioList.BL1_LED_1, Int32.Parse((string)payload["duration"]), Int32.Parse((string)payload["count"]));
                    break;

                case REQ_DeviceControl.SIGNAL_LED_IC:
                    _deviceControl.BlinkLed(CbCommon.GpioList.CHARGING_REQUEST, Int32.Parse((string)payload["duration"]), Int32.Parse((string)payload["count"]));
                    break;

                case REQ_DeviceControl.SIGNAL_LED_CAU_VAM:
                    _deviceControl.BlinkLed(CbCommon.GpioList.LED_1, Int32.Parse((string)payload["duration"]), Int32.Parse((string)payload["count"]));
                    break;

                case REQ_DeviceControl.SIGNAL_LED_ALL:
                    // Blinking all LEDs takes an extra "cycle" value on top of duration and count.
                    _deviceControl.BlinkAllLed(Int32.Parse((string)payload["duration"]), Int32.Parse((string)payload["count"]), Int32.Parse((string)payload["cycle"]));
                    break;

                case REQ_DeviceControl.GET_BAR_CODE_SCANNER_VALUE:

                    plRsp.Add("BARCODE", CbBarcode.GetInstance().GetBarcode());
                    return plRsp;

                // Returns an empty payload rather than null, so the reply is built through the
                // payload constructor from an empty key/value string.
                case REQ_DeviceControl.RUN_BAR_CODE_SCANNER:
                    CbBarcode.GetInstance().RunBarcodeScanner();
                    return plRsp;

                case REQ_DeviceControl.STOP_BAR_CODE_SCANNER:
                    CbBarcode.GetInstance().StopBarcodeReader();
                    break;

                case REQ_DeviceControl.IS_BAR_CODE_SCANNER_READY:
                    // Readiness is sent as the strings "1"/"0", whereas most other flags in this
                    // switch are added as integers.
                    if (CbBarcode.GetInstance().IsBarcodeReady())
                    {
                        plRsp.Add("READY", "1");
                    }
                    else
                    {
                        plRsp.Add("READY", "0");
                    }
                    return plRsp;

                case REQ_DeviceControl.SPEECH_PLAY_FILE:
                    {
                        // The whole request payload is handed to the player; the returned "id" is
                        // what a later SPEECH_STOP_FILE request must send back to stop this
                        // playback.
                        Int32 playInstance = CbSpeechPlayer.Instance.Play(payload);
                        plRsp.Add("id", playInstance);

                        return plRsp;
                    }

                case REQ_DeviceControl.SPEECH_STOP_FILE:
                    // The id is read through ToUInt and cast to int to match the value that Play
                    // returned.
                    CbSpeechPlayer.Instance.Stop((int)payload["id"].ToUInt());
                    break;

                case REQ_DeviceControl.GET_BATTERY_LEVEL:
                    {
                        Int32 level = CbBattery.GetInstance().GetBatteryLevel();
                        plRsp.Add("data", level.ToString());
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_CHARGING_STATE:
                    {
                        Boolean charging = CbBattery.GetInstance().IsChargingActive();
                        plRsp.Add("data", charging == true ? 1 : 0);
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_BATTERY_SAFETY_OFF_FLAG:
                    {
                        Boolean warnBattery = CbBattery.GetInstance().IsWarnBattery();
                        plRsp.Add("data", warnBattery == true ? 1 : 0);
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_POWER_SUPPLY_STATE:
                    {
                        // "wpsIn" uses the debounced WPS state, and "auxIn" reports HomeState;
                        // each flag is sent as 1/0.
                        var state = CbBattery.GetInstance().PowerSupplyState;
                        plRsp.Add("usbIn", state.UsbInState == true ? 1 : 0);
                        plRsp.Add("wpsIn", state.WpsInStateDebounced == true ? 1 : 0);
                        plRsp.Add("auxIn", state.HomeState == true ? 1 : 0);
                        return plRsp;
                    }

                case REQ_DeviceControl.GET_REMOTE_STATUS:
                    {
                        // Remote connection state is reported as 1/0 under "remoteConnected".
                        plRsp.Add("remoteConnected", _deviceControl.IsRemoteConnected() == true ? 1 : 0);
                        return plRsp;
                    }

                case REQ_DeviceControl.ENABLE_REMOTE:
                    {
                        DeviceControl.GetInstance().EnableRemote();
                        break;
                    }

                case REQ_DeviceControl.DISABLE_REMOTE:
                    {
                        DeviceControl.GetInstance().DisableRemote();
                        break;
                    }
                case REQ_DeviceControl.RELOAD_PARAMETER:
                    {
                        CbParameters.GetInstance().ReloadParameter();
                        break;
                    }

                case REQ_DeviceControl.GET_DISPLAY_BRIGHTNESS:
                    {
                        plRsp.Add("value", DisplayManager.GetInstance().ActBrightnessValue);
                        return plRsp;
                    }

                // Unknown request codes are answered with an empty frame instead of an error.
                default:
                    return null;
            }

           // Reached by every command case that ends with break.
           return null;
        }

        /// <summary>
        /// Sends NAME and a dd.MM.yyyy EXPIRY with request code 4. Success is judged only by
        /// whether the reply has three ';' segments; its keys are not examined.
        /// </summary>
        public bool WriteNfcTransponder(TransponderNfc transponderNfc)
        {
            TTKeyValueStr payload = new TTKeyValueStr();
            payload.Add("NAME",   transponderNfc.Name);
            payload.Add("EXPIRY", string.Format("{0:dd.MM.yyyy}", transponderNfc.ExpiryDate));
            string payloadString = payload.ToString();
            
            string request = DeviceControl.CreateRequest(4, payloadString);
            string response = _deviceControl.SendUartRequest(request);
            var responseData = ParseLpcRequest(response);
            if (responseData == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends request code 2 up to three times and stops at the first reply that contains
        /// SERIAL. A reply with the wrong segment count returns null at once.
        /// </summary>
        public TransponderNfc ReadNfcTransponder()
        {
            int readAttempts = 3;
            string request = DeviceControl.CreateRequest(2, null);
            Dictionary<String, String> responseData = null;
            for (; readAttempts > 0; readAttempts--)
            {
                string response = _deviceControl.SendUartRequest(request);

                // If all three replies parse but lack SERIAL, the loop ends and the NAME lookup
                // below throws KeyNotFoundException.
                responseData = ParseLpcRequest(response);
                if (responseData == null)
                {
                    return null;
                }
                if (responseData.ContainsKey("SERIAL"))
                {
                    // successfull read, no explicit code handling needed
                    break;
                }
            }
            TransponderNfc result = new TransponderNfc();
            result.Name = responseData["NAME"];
            result.Serial = responseData["SERIAL"];
            // EXPIRY is expected as dd.MM.yyyy, so after splitting on '.', fragment 2 is the year,
            // 1 the month and 0 the day; the result is midnight with a zero offset.
            string[] dateFragments = responseData["EXPIRY"].Split('.');
            result.ExpiryDate = new DateTimeOffset(Int32.Parse(dateFragments[2]), Int32.Parse(dateFragments[1]), Int32.Parse(dateFragments[0]), 0, 0, 0, TimeSpan.Zero);
            return result;
        }


        /// <summary>
        /// the payload data explained:
        /// - "name":   transponder name in upper case
        /// - "expire": 6 character string in hex encoding, calculated from:
        ///      char 0+1:  Expiry Year - 2000
        ///      char 2+3:  Expiry Month encoded in 2 chars
        ///      char 4+5:  Expiry Day encoded in 2 chars
        ///      "636363" if the transponder has no expiry date (01.01.1900)
        /// - "torvedex_mst": Enable or Disable TORVEDEX-Master Programm (0 = Disable, 1 = Enable)
        /// </summary>
        public bool WriteRfidTransponder(TransponderRfid transponderRfid, bool torvedexMasterProg)
        {
            // A date of 1 January 1900 marks "no expiry" and is written as the fixed code
            // "636363"; ReadRfidTransponder turns a decoded year of 2099 or an invalid date back
            // into this marker.
            string codedExpireDate;
            if ((transponderRfid.ExpiryDate.Year == 1900) && (transponderRfid.ExpiryDate.Month == 1) && (transponderRfid.ExpiryDate.Day == 1))
                codedExpireDate = "636363";
            else
            {
                // Each part becomes two uppercase hex digits: a year offset of 30 gives "1E",
                // month 12 gives "0C", day 5 gives "05", which together make "1E0C05". Only years
                // 2000 to 2255 fit in two digits; others produce longer strings.
                codedExpireDate = (transponderRfid.ExpiryDate.Year - 2000).ToString("X2");
                codedExpireDate += transponderRfid.ExpiryDate.Month.ToString("X2");
                codedExpireDate += transponderRfid.ExpiryDate.Day.ToString("X2");
            }

            // The name is upper-cased, the master program flag is 1/0, and the payload ends with a
            // trailing comma after the last pair.
            string payload = string.Format("name={0},expire={1},torvedex_mst={2},",
                transponderRfid.Name.ToUpper(), codedExpireDate, (torvedexMasterProg == true ? 1 : 0));

            // Request code 3 writes the RFID transponder; the reply is expected in the
            // three-segment form that ParseLpcRequest accepts.
            string request = DeviceControl.CreateRequest(3, payload);
            string response = _deviceControl.SendUartRequest(request);

            // This method never returns false. "write error" in the status throws IOException,
            // "TAG_OK" returns true, and any other status or an unparseable reply also throws
            // IOException. A reply without a "status" key throws KeyNotFoundException.
            Dictionary<String, String> responseData = ParseLpcRequest(response);
            if (responseData != null)
            {
                if (responseData["status"].Contains("write error"))
                {
                    throw new IOException("An error has occurred during transponder writing. Data:" + payload);
                }
                if (responseData["status"].Contains("TAG_OK"))
                {
                    return true;
                }
                throw new IOException("An unknown error has occurred during transponder writing. Data:" + payload);
            }

            throw new IOException("An unknown error has occurred during transponder writing. Data:" + payload);
        }

        /// <summary>
        /// Checks year and month before calling DaysInMonth, which itself throws
        /// ArgumentOutOfRangeException for an out-of-range year or month. Month 2 in a leap year
        /// allows day 29.
        /// </summary>
        private static bool IsValidDate(Int32 year, Int32 month, Int32 day)
        {
			if (year < DateTime.MinValue.Year || year > DateTime.MaxValue.Year)
				return false;
			if (month < 1 || month > 12)
				return false;
			if (day < 1 || day > DateTime.DaysInMonth(year, month))
				return false;
			return true;
		}

		/// <summary>
		/// Sends request code 5 and decodes the data between the first and last ';'. If that block
		/// is too short, the transponder is returned as constructed, with IsValid and the other
		/// fields left unset here.
		/// </summary>
		public TransponderRfid ReadRfidTransponder()
        {
            TransponderRfid transponderRfid = new TransponderRfid();

            // read transponder information
            string request = DeviceControl.CreateRequest(5, null);
            string response = _deviceControl.SendUartRequest(request);

            // With no ';' both indices are -1, the difference is 0, and the check below fails.
            int startIndex = response.IndexOf(';');
            int endIndex   = response.LastIndexOf(";");

            // The check needs more than 10 characters between the first and last ';'. For
            // "R;abcdefghijkl;" the indices are 1 and 14, the difference is 13, and Substring(2,
            // 12) yields "abcdefghijkl".
            if (((startIndex + 1) < response.Length) && ((endIndex - startIndex) > 10))
            {
                string dataBlock = response.Substring(startIndex + 1, (endIndex - startIndex) - 1);

                // The block is read as key=value pairs separated by ',' and '=', which is the same
                // layout that WriteRfidTransponder sends.
                TTKeyValueStr payload = new TTKeyValueStr(',', '=', dataBlock);

                string expireDate = (string)payload["expire"];
                // Reverses the writer's encoding: "1E0C05" decodes to a year of 2000+30, month 12
                // and day 5. Non-hex text makes Int32.Parse throw FormatException, and an "expire"
                // value shorter than six characters makes Substring throw.
                Int32 year  = 2000 + Int32.Parse(expireDate.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                Int32 month =        Int32.Parse(expireDate.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                Int32 day =          Int32.Parse(expireDate.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                // A year of 2099 or an impossible date is stored as the 1 January 1900 no-expiry
                // marker, so no DateTimeOffset is ever built from invalid values.
                if ((year == 2099) || (IsValidDate(year, month, day) == false))
                {
                    transponderRfid.ExpiryDate = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
                }
                else
                {
                    transponderRfid.ExpiryDate = new DateTimeOffset(year, month, day, 0, 0, 0, TimeSpan.Zero);
                }
                transponderRfid.Name   = (string)payload["name"];
                // Trailing spaces are removed from the name; leading spaces are kept.
                transponderRfid.Name = transponderRfid.Name.TrimEnd(' ');
                
                transponderRfid.Serial = (string)payload["serial"];

                // "uid" is optional in the reply, and Uid stays unset when it is absent; "name",
                // "serial" and "expire" are read without checking for them first.
                if (payload.ContainsKey("uid"))
                {
                    transponderRfid.Uid = (string)payload["uid"];
                }

                // IsValid is set only after every field has been decoded, so an exception above
                // leaves it unset.
                transponderRfid.IsValid = true;
            }
            return transponderRfid;
        }
    }
}
