/*
 * Talks to a Checkbox20 device over a USB serial link. Each request is framed as a request id plus
 * a key/value payload, and the reply is read byte by byte until its end marker. Every exchange
 * goes through SendRequest, which holds a process-wide mutex so exchanges never interleave.
 * ProcessDataCommSync takes the same mutex for a whole DC_REQ job and relies on the mutex being
 * reentrant for its owning thread. CbConnect sends Connect, then fills the shared _checkBox record
 * with serial number, name and firmware, which several jobs later read. The jobs read protocols,
 * parameters and attributes into database models, build export models or write settings back,
 * either synchronously or on a thread-pool thread whose results and errors are posted to the
 * caller's synchronization context.
 */
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using CheckBox5_1_Workbench.ViewModels;
using Ionic.Zip;
using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity.Migrations;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using Syvetra.Communication.Protocol;
using Syvetra.Tools;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics.Eventing;
using System.Management;
using Microsoft.VisualBasic.Devices;
using System.Linq.Expressions;
using static IExport.CbExportAction;
using Infragistics.Documents.Excel;

namespace CheckBox5_1_Workbench.Comm
{
    /// <summary>
    /// Communication class for Checkbox20-Communication.
    /// This class is a singleton.
    /// </summary>
    class Checkbox20Comm : CommInterfaceBase
    {
        /// <summary>
        /// USB vendor and product id pair tried first when no port name is configured; it is handed
        /// to CommInterface.FindComPortByVidPid to locate the serial port.
        /// </summary>
        private const ushort _vid = 0x1B67;
        private const ushort _pid = 0x4028;

        /// <summary>
        /// Fallback id pair, looked up only when the first pair yields no port name.
        /// </summary>
        private const ushort _oldVid = 0x525;
        private const ushort _oldPid = 0xA4A7;
        /// <summary>
        /// Filled lazily by GetInstance on its first call.
        /// </summary>
        static Checkbox20Comm _instance = null;
        /// <summary>
        /// Device record filled by CbConnect and set back to null on disconnect, on a failed
        /// connect and on any asynchronous job failure. It is static, so all instances share it;
        /// progress titles and log entries read it, some without a null check.
        /// </summary>
        static DbCheckBoxModel _checkBox = null;

        /// <summary>
        /// Count of retries for reqId-loop-condition.
        /// </summary>
        private const int RetryCount = 10;
        /// <summary>
        /// Milliseconds SendRequest and ProcessDataCommSync wait for commMutex before giving up, so
        /// 30 s.
        /// </summary>
        private const int MutexTimeout = 30000;
        /// <summary>
        /// Read timeout passed for the transponder write/read exchange, 30 s instead of the default
        /// 1 s per reply.
        /// </summary>
        private const int TallyWriteReadTimeout = 30000;
        /// <summary>
        /// Read timeout for the Wi-Fi connect, disconnect and forget requests, 15 s per attempt.
        /// </summary>
        private const int WifiRequestTimeout = 15000;
        private bool _isConnected = false;
        public override bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            // Events are raised only on a real change, so setting the same value twice raises
            // nothing. Handlers run synchronously on whichever thread sets the property, which can
            // be the thread-pool thread of an asynchronous job or the thread inside the serial
            // exchange.
            protected set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    if (_isConnected)
                    {
                        this.OnConnected();
                    }
                    else
                    {
                        this.OnDisconnected();
                    }
                }
            }
        }
        private static readonly ILog log = LogManager.GetLogger(typeof(Checkbox20Comm));
        /// <summary>
        /// Static, so every exchange of every instance is serialized through this one mutex. A .NET
        /// Mutex can be re-acquired by the thread that already owns it, so the nested waits in
        /// SendRequest inside ProcessDataCommSync succeed at once. Each WaitOne is matched by its
        /// own ReleaseMutex.
        /// </summary>
        private static Mutex commMutex = new Mutex();

        /// <summary>
        /// Each member's numeric value is the request byte written into the frame, so member order
        /// and the explicit values are part of the wire format. Inserting a member shifts every
        /// implicit value after it and changes what the device receives.
        /// </summary>
        private enum ReqId
        {
            GetSerialNumber = 0,
            GetDateTime,
            GetCheckboxName,
            GetParameters,
            SetParameters,
            SetAttribut,
            GetAttribut,
            GetProtocol,
            SetSerial,
            SetDatetime,
            SetFName,
            GetFirmwareVersion,
            GetFName,
            RemoveAttribut,
            RemoveAllAttribut,
            RemoveAllProtocols,
            WriteReadTransponder,
            GetWifiDevices,
            ConnectWifiDevice,
            /// <summary>
            /// The explicit 20 leaves 19 unused, since ConnectWifiDevice just above is 18.
            /// </summary>
            DisconnectWifiDevice = 20,
            ForgetWifi,
            GetDispSetting,
            SetDispSetting,
            ConnectBluetooth,
            DisconnectBluetooth,
            GetBluetoothDevices,
            PairBluetoothDevice,
            /// <summary>
            /// The explicit 29 leaves 28 unused after PairBluetoothDevice at 27. The members below
            /// continue from 30, so Connect is 36 and Disconnect is 37.
            /// </summary>
            RemoveBluetoothDevice = 29,
            RemoveTranslationFiles,
            FileWrite,
            GetUserdataStart,
            GetUserdataRead,
            SetCbLock,
            RemoveCbLock,
            Connect,
            Disconnect,
            GetOutStandingUniqueOperationId,
            GetUserdataEnd,
            SetHotSpotPassword,
            EnableWifi,
            DisableWifi,
            RestoreFactoryDefaults,
            SetEmailAddress,
            GetEmailAddress
        }

        /// <summary>
        /// Frame delimiters checked by the read loop in SendUartRequest: a start byte restarts
        /// frame assembly and an end byte completes it.
        /// </summary>
        private enum Remote
        {
            STX = 0x02,
            ETX = 0x03
        }

        /// <summary>
        /// Id's of Checkbox type alarms.
        /// </summary>
        enum AlarmId
        {
            Alarm1 = 1,
            Alarm2 = 2,
            Alarm3 = 3,
            Alarm4 = 4,
            ZeroAlarm = 0,
            OvertimeAlarm = -1,
            /// <summary>
            /// The only level ConvertActionList treats specially. Every other level, including
            /// numbers not listed here, becomes a plain alarm whose export value is the enum name,
            /// or the bare number when the level is undefined.
            /// </summary>
            StandbyAlarm = -2,
            DrawbackAlarm = 10
        }

        /// <summary>
        /// Get the singleton instance of the CheckBox20Comm class.
        /// </summary>
        public static Checkbox20Comm GetInstance()
        {
            // No lock guards this check: the first call creates the instance and later calls
            // return the same one.
            if (_instance == null) 
            {
                _instance = new Checkbox20Comm();
            }
            return _instance;
        }

        private string portName;

        /// <summary>
        /// Connects to the Checkbox20 via USB/Serial.
        /// </summary>
        /// <returns>true: if Checkbox20 is connected. false: if Checkbox20 is not connected.</returns>
        public override bool CbConnect()
        {
            // Starts at 1, so the loop makes a single attempt. An exception sets _checkBox to null
            // and drops the counter to 0, which ends the loop.
            int retry = 1;
            while (retry > 0)
            {
                try
                {
                    // Clearing the cached port name forces SendUartRequest to look the port up
                    // again for this connect.
                    portName = null;
                    // Null means no port was found, the mutex wait timed out or every attempt
                    // failed; _checkBox keeps its previous value in that case.
                    if(SendRequest(ReqId.Connect) == null)
                    {
                        return false;
                    }
                
                    // A missing serial reply gives null, while a missing name or version throws
                    // Checkbox20CommException, which the catch below turns into a false result.
                    _checkBox = GetCheckBoxInfo();

                    if (_checkBox == null)
                    {
                        return false;
                    }

                    // The record is stored before the clock check. If that check throws, the
                    // device is already in the database even though this method returns false.
                    DbInterface.AddCheckBox(_checkBox, true);

                    // The clock comparison and its possible dialog are skipped while an export is
                    // running.
                    if (!Context.RuntimeContext.Export.IsExport)
                    {
                        this.CheckBoxDateTime();
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    log.Error($"Exception during connect occurred!", ex);
                    _checkBox = null;
                    retry--;
                }
            }

            // Reached only after the catch path, which set _checkBox to null, so this yields
            // false.
            return _checkBox != null ? true : false;
        }

        /// <summary>
        /// Disconnects the checkbox.
        /// </summary>
        public override void CbDisconnect()
        {
            try
            {
                // A failure here is logged and swallowed. The finally clears the device record and
                // sets IsConnected to false, which raises Disconnected only if it was true.
                this.SendRequest(ReqId.Disconnect);
            }
            catch (Exception ex)
            {
                log.Error($"Exception during disconnect occurred!", ex);
            }
            finally
            {
                _checkBox = null;
                IsConnected = false;
            }
        }

        /// <summary>
        /// Processes a request synchronously.
        /// </summary>
        public override object ProcessDataComm(DC_REQ req, object[] args = null)
        {
            // Runs on the calling thread with no AsyncOperation. Errors are therefore shown
            // directly, and the ProcessDataComm_EventArgs comes back as the returned object.
            return ProcessDataCommSync(false, 0, req, args, null);
        }

        /// <summary>
        /// Processes a request asynchronously.
        /// </summary>
        public override void ProcessDataCommAsync(DC_REQ req)
        {
            // Captures the caller's SynchronizationContext so PostException and the completion
            // callback run there. ProcessDataCommSync itself runs on a thread-pool thread started
            // by the delegate's BeginInvoke. With args null, any job that reads args[0] throws,
            // and that exception is posted back like any other failure.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            var worker = new ProcessDataCommDelegate(ProcessDataCommSync);
            worker.BeginInvoke(true, 0, req, null, asyncOp, null, null);
        }

        /// <summary>
        /// Processes a request asynchronously.
        /// </summary>
        public override void ProcessDataCommAsync(DC_REQ req, object[] args)
        {
            // Same as the overload above, but the arguments are handed to the job.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            var worker = new ProcessDataCommDelegate(ProcessDataCommSync);
            worker.BeginInvoke(true, 0, req, args, asyncOp, null, null);
        }

        /// <summary>
        /// Processes a request asynchronously.
        /// </summary>
        public override void ProcessDataCommAsync(DC_REQ req, object[] args, AsyncCallback callback)
        {
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            var worker = new ProcessDataCommDelegate(ProcessDataCommSync);
            // The AsyncCallback is handed to BeginInvoke and is invoked once ProcessDataCommSync
            // returns. The completion event posted to the captured context is delivered
            // separately.
            worker.BeginInvoke(true, 0, req, args, asyncOp, callback, null);
        }

        public override event EventHandler Connected;
        public override event EventHandler Disconnected;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Checkbox20Comm()
        {
        }

        /// <summary>
        /// Method to be called by other instances to check whether a specific USB device is connected.
        /// Assumes a rule: VID_0x0000&PID_0x000
        /// </summary>
        /// <param name="vid">VendorId</param>
        /// <param name="pid">ProductId</param>
        private bool IsUsbDeviceConnected(ushort vid, ushort pid)
        {
            try
            {
                // Query
                string formattedIDString = $"VID_{vid:X4}&PID_{pid:X4}";
                // Asks WMI for USB controller-device links whose path contains the id text. With
                // X4 each ushort prints as four upper-case hex digits, so the first pair gives
                // VID_1B67&PID_4028. Any match counts as connected; a WMI failure is shown and
                // reported as not connected.
                string query = $"select * from Win32_USBControllerDevice WHERE __PATH LIKE '%{formattedIDString}%'";

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    var usbControllerDeviceCollection = searcher.Get();

                    // Check if the device (USB cable) is connected to the current system
                    return usbControllerDeviceCollection.Count > 0;
                }
            }
            catch (Exception ex)
            {
                EvteNex.ErrorHandler.ShowException("IsUsbDeviceConnected-Exception occurred", ex);
                return false;
            }
        }

        /// <summary>
        /// Method to send data to Checkbox20 with USB/Uart (serial) commuication.
        /// Assumes that the method is tried 10 times.
        /// </summary>
        private TTKeyValueStr SendUartRequest(byte reqId, TTKeyValueStr request, int readTimeout = 1000, int retryCount = -1)
        {
            // Returns the parsed payload of the first reply whose checksum is valid. It returns
            // null when no port is found or every attempt fails. Only errors from opening or
            // configuring the port leave the method, rethrown after logging; errors inside an
            // attempt are logged and retried.
            TTKeyValueStr response = null;
            string payLoad = string.Empty;
            // -1 is the sentinel for the default of RetryCount attempts; callers that pass 1 get a
            // single attempt.
            int retryCounting = retryCount != -1 ? retryCount : RetryCount;

            // The port name is cached across calls and reset only by CbConnect. A configured
            // CommInterface.PortName wins over the USB lookup in both steps.
            if (portName == null)
            {
                portName = string.IsNullOrEmpty(CommInterface.PortName) ? CommInterface.FindComPortByVidPid(_vid, _pid) : CommInterface.PortName;
            }

            // Reached only when the first pair found no port. A configured name would already have
            // been taken above, so in practice this tries the fallback ids.
            if (portName == null)
            {
                portName = string.IsNullOrEmpty(CommInterface.PortName) ? CommInterface.FindComPortByVidPid(_oldVid, _oldPid) : CommInterface.PortName;
            }

            if (portName != null)
            {
                var setCbIsConnected = false;

                if (request != null)
                {
                    payLoad = request.ToString();
                }

                // A fresh port at 115200 baud is opened for every request and closed in the
                // finally, so no port stays open between requests.
                using (SerialPort port = new SerialPort(portName, 115200))
                {
                    try
                    {
                        port.Open();
                        port.Encoding = System.Text.Encoding.UTF8;
                        port.ReadTimeout = readTimeout;
                        port.WriteTimeout = 3000;


                        // Each attempt clears both buffers so bytes left from an earlier failed
                        // attempt cannot be read as this reply. It then writes the whole frame and
                        // reads one reply.
                        for (int i = 0; i < retryCounting; i++)
                        {
                            try
                            {
                                port.DiscardInBuffer();
                                port.DiscardOutBuffer();

                                PrtclFrame rdFrame = new PrtclFrame(reqId, payLoad);
                                port.Write(rdFrame.FrameBytes, 0, rdFrame.FrameBytes.Length);

                                rdFrame = new PrtclFrame();
                                int recv = 0;
                                do
                                {
                                    // ReadByte blocks up to readTimeout ms and throws
                                    // TimeoutException on silence; the inner catch logs it and the
                                    // loop retries. A start byte discards what was collected and
                                    // is then added itself, so the frame holds bytes from the last
                                    // start byte through the end byte.
                                    recv = port.ReadByte();
                                    if (recv == (int)Remote.STX)
                                    {
                                        rdFrame.DiscardFrame();
                                    }

                                    rdFrame.AddByte((byte)recv);
                                } while (recv != (int)Remote.ETX);

                                // A bad checksum does not end the loop, so the same request is
                                // sent again until the attempts run out.
                                if (rdFrame.IsChecksumValid)
                                {
                                    // Only the call that switches IsConnected from false to true
                                    // records this. Connected therefore fires once, during the
                                    // exchange, while the port is still open.
                                    if (!IsConnected)
                                    {
                                        IsConnected = true;
                                        setCbIsConnected = true;
                                    }

                                    response = new TTKeyValueStr(rdFrame.PayLoad);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error($"Exception occured during sending data to Checkox20, try to retry...", ex);
                            }
                        }

                        // The finally below still runs after this return, closing the port before
                        // any follow-up request goes out.
                        return response;
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Exception occured during sending data to Checkox20", ex);
                        throw;
                    }
                    finally
                    {
                        port.Close();
                        port.Dispose();

                        // After the first valid reply from a disconnected state, a Connect request
                        // is sent on a new port. It passes through SendRequest, which the owning
                        // thread re-enters. IsConnected is already true, so the nested call does
                        // not repeat this step.
                        if (setCbIsConnected)
                        {
                            this.SendRequest(ReqId.Connect);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Method to send data to Checkbox20 with TCP/Ethernet communication.
        /// </summary>
        private TTKeyValueStr SendTcpRequest(byte reqId, TTKeyValueStr request)
        {
            // Sends one frame over TCP with no retries and no mutex; connection and stream errors
            // propagate to the caller.
            Byte[] data = new Byte[1024];
            string payLoad = string.Empty;
            if (request != null)
            {
                payLoad = request.ToString();
            }

            // The reply comes from a single Read of at most 1024 bytes. It is decoded as ASCII,
            // rebuilt into a PrtclFrame with the same request id and discarded as null when the
            // checksum check fails.
            PrtclFrame rdFrame = new PrtclFrame(reqId, payLoad);
            TcpClient client = new TcpClient("192.168.1.68", 5559);
            NetworkStream stream = client.GetStream();

            stream.Write(rdFrame.FrameBytes, 0, rdFrame.FrameBytes.Length);
            stream.Read(data, 0, data.Length);
            stream.Close();
            client.Close();
            rdFrame = new PrtclFrame(reqId, System.Text.Encoding.ASCII.GetString(data));

            if (!rdFrame.IsChecksumValid)
            {
                return null;
            }

            return new TTKeyValueStr(rdFrame.PayLoad);
        }

        /// <summary>
        /// Generic method to send request and receive answer. The method uses sync-context-communication.
        /// Only one command can be executed.
        /// </summary>
        private TTKeyValueStr SendRequest(ReqId reqId, TTKeyValueStr payload = null, int readTimeout = 1000, int retryCount = -1)
        {
            TTKeyValueStr response;
            // Waits with exitContext true. A wait longer than MutexTimeout returns null without
            // touching the port, which is the same value a failed exchange gives, so callers
            // cannot tell the two apart.
            if (commMutex.WaitOne(MutexTimeout, true))
            {
                try
                {
                    response = SendUartRequest((byte)reqId, payload, readTimeout, retryCount);
                }
                finally
                {
                    // Released in finally so an exception from opening the port does not leave the
                    // mutex held; the exception itself still propagates.
                    commMutex.ReleaseMutex();
                }
            }
            else
            {
                log.Error("Mutex-Timeout in Checkbox20-SendRequest-Method occurred!");
                return null;
            }

            return response;
        }

        /// <summary>
        /// Parses and returns a date string.
        /// </summary>
        /// <param name="dateTimeStr">string to parse.</param>
        private DateTime ParseDateTime(string dateTimeStr)
        {
            // Requires exactly four-digit year, two-digit month, day, hour, minute and second on a
            // 24-hour clock, read with the invariant culture. Any other shape throws
            // FormatException.
            return DateTime.ParseExact(dateTimeStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Requests the needed checkbox infos.
        /// </summary>
        private DbCheckBoxModel GetCheckBoxInfo()
        {
            // Sends three requests in sequence. A missing serial reply returns null, which
            // CbConnect treats as not connected. A missing name or version throws instead.
            // int.Parse throws when the serial text is not a number.
            Console.WriteLine("Get CheckBoxInfo Start");
            var checkBoxName = string.Empty;
            DbCheckBoxModel checkBox = new DbCheckBoxModel();

            Console.WriteLine("GetSerialNumber Request");
            var response = this.SendRequest(ReqId.GetSerialNumber);
            if (response == null)
            {
                return null;
            }

            checkBox.SerialNr = int.Parse((string)response["SERIAL"]);

            Console.WriteLine("GetFName Request");
            response = this.SendRequest(ReqId.GetFName);
            if (response == null || !response.ContainsKey("FNAME"))
            {
                throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
            }
            checkBox.Name = (string)response["FNAME"];

            Console.WriteLine("GetFirmwareVersion Request");
            response = this.SendRequest(ReqId.GetFirmwareVersion);
            if (response == null || !response.ContainsKey("VERSION"))
            {
                throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
            }
            // Parsing and printing normalizes the version text: "1.02.3" becomes "1.2.3", because
            // each component is read as an integer.
            checkBox.FwVersion = Version.Parse((string)response["VERSION"]).ToString();
            checkBox.LastConnect = DateTime.Now;
            Console.WriteLine("Get CheckBoxInfo End");

            return checkBox;
        }

        private void CheckBoxDateTime()
        {
            // Called only from CbConnect, after the device record is stored. A missing reply
            // throws into CbConnect's catch.
            TTKeyValueStr response = this.SendRequest(ReqId.GetDateTime);
            if (response == null || !response.ContainsKey("DATETIME"))
            {
                throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
            }
            // Compares the device time with local PC time. A device at 10:00 and a PC at 10:15
            // differ by 15 minutes, more than the 10-minute limit, so the user is asked. A gap of
            // exactly 10 minutes does not prompt.
            if (Math.Abs(this.ParseDateTime((string)response["DATETIME"]).Subtract(DateTime.Now).TotalMinutes) > 10)
            {
                if (System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoIncorrectDateTime"),
                                string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                                == DialogResult.Yes)
                {

                    var payload = new TTKeyValueStr();
                    // Sends the PC's local time in the same text format that ParseDateTime reads
                    // back.
                    payload.Add("DATETIME", string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));
                    response = this.SendRequest(ReqId.SetDatetime, payload);

                    // A LOCKED key in the reply is shown as a locked-function message; nothing
                    // throws and the connect continues.
                    if (response != null && response.ContainsKey("LOCKED"))
                    {
                        System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("ErrorLockedFunkion"));
                    }
                }
            }
        }

        private List<DbProtocolModel> ReadProtocolFromCheckbox20(DateTime lastEndTime, bool filteroutAlreadySavedOperations)
        {
            // Asks the device for the ids of operations after lastEndTime, then fetches each
            // protocol by id and builds a DbProtocolModel with teams, members, actions and
            // attributes. The export job passes DateTime.MinValue and false and gets every
            // protocol the device reports. A reply missing a required key throws and abandons the
            // whole list.
            var protocols = new List<DbProtocolModel>();
            TTKeyValueStr response;
            TTKeyValueStr payload = new TTKeyValueStr();

            payload.Add("ENDTIME", lastEndTime.ToString("yyyy-MM-dd HH:mm:ss"));
            response = this.SendRequest(ReqId.GetOutStandingUniqueOperationId, payload);
            // An empty id list returns an empty list before the progress dialog is shown.
            if (response == null || response["IDS"].Array.Length == 0)
            {
                return protocols;
            }

            // One progress step per reported id; the step is taken even for ids that are then
            // skipped as already saved.
            Progress.Instance?.SetMaxProgressStep(response["IDS"].Array.Length);
            Progress.Instance?.Show(
                CbLanguage.CbLanguage.GetText("InfoStatusMsgReadProtocols"),
                string.Format("{0} {1} {2}", _checkBox?.Name, _checkBox?.SerialNr, _checkBox?.FwVersion));
            foreach (TTKeyValueStr item in response["IDS"].Array)
            {
                Progress.Instance?.TriggerProgressStep();
                var protocol = new DbProtocolModel();
                if (filteroutAlreadySavedOperations)
                {
                    // already saved
                    if (DbInterface.GetProtocol(Guid.Parse((string)item["ID"])) != null)
                    {
                        continue;
                    }
                }

                // Get protocol content
                payload = new TTKeyValueStr();
                payload.Add("ID", item["ID"].ToString());
                var protocolResp = this.SendRequest(ReqId.GetProtocol, payload);
                if (protocolResp == null || !protocolResp.ContainsKey("PROTOCOL") || !protocolResp.ContainsKey("SERIAL")
                    || !protocolResp.ContainsKey("CBXNAME"))
                {
                    throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
                }
                protocol.Id = Guid.Parse((string)protocolResp["PROTOCOL"]["UNIQUE_DUTY_ID"]);
                // Protocol and event times are parsed with the German culture's date format,
                // unlike the invariant format used for the device clock.
                protocol.StartTime = DateTime.Parse((string)protocolResp["PROTOCOL"]["START"], CultureInfo.GetCultureInfo("de-DE"));
                protocol.EndTime = DateTime.Parse((string)protocolResp["PROTOCOL"]["END"], CultureInfo.GetCultureInfo("de-DE"));
                protocol.DutyNr = (string)protocolResp["PROTOCOL"]["DUTY_NR"];
                protocol.SerialNr = int.Parse((string)protocolResp["SERIAL"]);
                protocol.CheckBoxName = (string)protocolResp["CBXNAME"];

                var teamList = new List<DbTeamModel>();
                foreach (var troop in protocolResp["PROTOCOL"]["TROOPS"].Array)
                {
                    var team = new DbTeamModel();
                    team.ProtocolId = protocol.Id;
                    team.DutyTime = int.Parse((string)troop["SEL_DUTY"]);
                    team.TeamNr = int.Parse((string)troop["NR"]);
                    var pUnitStr = (string)troop["PRESS_UNIT"];
                    // Unrecognized or empty unit text leaves PressureUnit at its default value.
                    if (!string.IsNullOrEmpty(pUnitStr))
                    {
                        switch (pUnitStr)
                        {
                            case "bar":
                                team.PressureUnit = PRESSURE_UNIT.BAR;
                                break;
                            case "psi":
                                team.PressureUnit = PRESSURE_UNIT.PSI;
                                break;
                            case "percent":
                                team.PressureUnit = PRESSURE_UNIT.PERCENT;
                                break;
                        }
                    }
                    team.Pressure = int.Parse((string)troop["PRESS"]);

                    // The three tally lists stay the same length and index-aligned. A member
                    // without UID gets an empty string because CreateCbExportProtocol reads all
                    // three lists with one index.
                    foreach (var tally in troop["MEMBER"].Array)
                    {
                        team.TallyNameList.Add((string)tally["NAME"]);
                        team.TallyNrList.Add((string)tally["SERIAL"]);
                        if (tally.ContainsKey("UID"))
                        {
                            team.TallyUidList.Add((string)tally["UID"]);
                        }
                        else
                        {
                            team.TallyUidList.Add(string.Empty);
                        }
                    }

                    // Each event closes the interval since the previous timed event. Standby or
                    // SafetySquad counts it as duty and opens a standby interval. Operation,
                    // Attack or StartOperationNoSafetySquad count it as standby and open a duty
                    // interval. OperationEnd or OperationCanceled add it to whichever kind is
                    // open. Example: Standby 10:00:00, Operation 10:05:00, OperationEnd 10:20:00
                    // gives 300 s standby and 900 s duty. Math.Ceiling rounds part seconds up, so
                    // 2.1 s counts as 3.
                    var sumDutyTime = 0;
                    var sumStandbyTime = 0;
                    var lastTime = DateTime.MinValue;
                    var isStandby = false;
                    var index = 0;
                    foreach (var evt in troop["EVENTS"].Array)
                    {
                        var action = new DbActionModel();
                        action.Action = (int)ProtocolEntryType.Checkbox20Event;
                        // Index numbers every event of this troop from 0 in device order,
                        // including events that the export conversion later drops.
                        action.Index = index++;
                        action.Time = DateTime.Parse((string)evt["TIME"], CultureInfo.GetCultureInfo("de-DE"));
                        action.Info = int.Parse((string)evt["TYPE"]);
                        // ARGS is kept as text; the attribute branch here and ConvertActionList
                        // parse it with '|' and '~' as separators.
                        action.CustomReportText = evt["ARGS"].ToString();

                        switch (action.Info)
                        {
                            case (int)Checkbox20EventType.Standby:
                            case (int)Checkbox20EventType.SafetySquad:
                                {
                                    if (lastTime > DateTime.MinValue)
                                    {
                                        sumDutyTime += (int)Math.Ceiling((action.Time - lastTime).TotalSeconds);
                                    }
                                    lastTime = action.Time;
                                    isStandby = true;
                                }
                                break;
                            case (int)Checkbox20EventType.Operation:
                            case (int)Checkbox20EventType.Attack:
                            case (int)Checkbox20EventType.StartOperationNoSafetySquad:
                                {
                                    if (lastTime > DateTime.MinValue)
                                    {
                                        sumStandbyTime += (int)Math.Ceiling((action.Time - lastTime).TotalSeconds);
                                    }
                                    lastTime = action.Time;
                                    isStandby = false;
                                }
                                break;
                            case (int)Checkbox20EventType.OperationEnd:
                            case (int)Checkbox20EventType.OperationCanceled:
                                {
                                    if (isStandby)
                                    {
                                        sumStandbyTime += (int)Math.Ceiling((action.Time - lastTime).TotalSeconds);
                                    }
                                    else
                                    {
                                        sumDutyTime += (int)Math.Ceiling((action.Time - lastTime).TotalSeconds);
                                    }
                                }
                                break;
                            case (int)Checkbox20EventType.AttributAdded:
                                {
                                    // A VALUE equal to the marker text compared below records
                                    // nothing at all. Names matching the localized squad-leader or
                                    // protocolist label also fill those protocol fields, and every
                                    // recorded entry still becomes an attribute.
                                    TTKeyValueStr str = new TTKeyValueStr('|', '~', action.CustomReportText);
                                    if ((string)str["VALUE"] != "no$$$entry")
                                    {
                                        if ((string)str["NAME"] == CbLanguage.CbLanguage.GetText("ProtocolSquadLeader"))
                                        {
                                            protocol.SquadLeader = (string)str["VALUE"];
                                        }

                                        if ((string)str["NAME"] == CbLanguage.CbLanguage.GetText("ProtocolProtocolist"))
                                        {
                                            protocol.Protocolist = (string)str["VALUE"];
                                        }

                                        var attr = new DbProtocolAttributesModel();
                                        attr.TimeStamp = action.Time;
                                        attr.Troop = team;

                                        // The scope depends on which key is present. MEMBER wins
                                        // over TROOP_NR, and with neither key the attribute
                                        // belongs to the whole operation.
                                        if (str.ContainsKey("MEMBER"))
                                        {
                                            attr.Scope = AttributeScope.Member;
                                            attr.MemberSerial = (string)str["MEMBER_SERIAL"];

                                        }
                                        else if (str.ContainsKey("TROOP_NR"))
                                        {
                                            attr.Scope = AttributeScope.Troop;
                                        }
                                        else
                                        {
                                            attr.Scope = AttributeScope.Operation;
                                        }

                                        attr.Name = (string)str["NAME"];
                                        attr.Value = (string)str["VALUE"];
                                        protocol.Attributes.Add(attr);
                                    }

                                    break;
                                }
                        }

                        // Every event is added, whatever its type, including types the switch
                        // above ignores.
                        team.Actions.Add(action);
                    }
                    team.StandByTimeSec = sumStandbyTime;
                    team.OnDutyTimeSec = sumDutyTime;
                    teamList.Add(team);
                }

                protocol.SetTeamMembers(teamList);
                protocols.Add(protocol);
            }

            return protocols;
        }

        private void SaveProtocol()
        {
            try
            {
                // Prepares the progress dialog with zero steps. ReadProtocolFromCheckbox20 later
                // sets the real step count once the ids are known.
                Progress.Instance?.SetMaxProgressStep(0);
                Progress.Instance?.Show(
                    CbLanguage.CbLanguage.GetText("InfoStatusMsgReadProtocolsPrepare"),
                    string.Format("{0} {1} {2}", _checkBox?.Name, _checkBox?.SerialNr, _checkBox?.FwVersion));

                // Get serial number to read the last protocol end time into
                // database (it could be for another checkbox).
                var serialResp = this.SendRequest(ReqId.GetSerialNumber);
                // The serial is read again from the device rather than taken from _checkBox, so
                // the stored end time matches the device that is attached now.
                if (serialResp == null || !serialResp.ContainsKey("SERIAL"))
                {
                    throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
                }

                var lastEndTime = DbInterface.GetLastProtocolEndTime(
                    int.Parse((string)serialResp["SERIAL"]));

                // Incremental import: only operations newer than the stored end time, and not yet
                // in the database, are read.
                var protocols = this.ReadProtocolFromCheckbox20(lastEndTime, true);
                if (!protocols.Any())
                {
                    // Shows an info box when nothing new was found and returns without touching
                    // the database.
                    Progress.Instance?.ShowMessageBox(
                        CbLanguage.CbLanguage.GetText("InfoNoProtocolsAvailable"),
                        "Info",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                foreach (DbProtocolModel protocol in protocols)
                {
                    DbInterface.AddOrUpdateProtocol(protocol);
                }
            }
            catch (Exception ex)
            {
                // Every exception here, including transfer errors, is shown in a message box and
                // swallowed. The READ_PROTOCOL job therefore never reports such a failure through
                // ProcessDataCommSync's catch.
                System.Windows.Forms.MessageBox.Show($"Invalid data: Cannot load protocol\r\n{ex}");
            }
            finally
            {
                // Runs in every case, so the dialog never stays open after a failure.
                Progress.Instance?.Close();
            }
        }

        private static IExport.CbExportAction ConvertActionList(DbActionModel action, DbTeamModel team)
        {
            // Maps one stored event to an export action by its Info type. Types without a mapping
            // leave Action at 0, so the method returns null and the caller drops the event.
            IExport.CbExportAction newAction = new IExport.CbExportAction();
            newAction.DateTime = action.Time;
            newAction.ViewOrder = action.Index;
            newAction.MemberId = action.MemberId;

            var evType = (Checkbox20EventType)action.Info;
            switch (evType)
            {
                case Checkbox20EventType.Operation:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_EINSATZ;
                    break;
                case Checkbox20EventType.Standby:
                case Checkbox20EventType.SafetySquad:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_WACHE;
                    break;
                case Checkbox20EventType.StartOperationNoSafetySquad:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_EINSATZ_NO_GUARD;
                    break;
                case Checkbox20EventType.Alarm:
                    var tt = new TTKeyValueStr('|', '~', action.CustomReportText);
                    // The LEVEL text is cast to AlarmId. -2 becomes the standby-alarm export
                    // action; any other level becomes a plain alarm whose value is the enum name,
                    // so "1" gives Alarm1 and an undefined 7 gives "7".
                    var level = (Checkbox20Comm.AlarmId)int.Parse((string)tt["LEVEL"]);
                    if (level == Checkbox20Comm.AlarmId.StandbyAlarm)
                    {
                        newAction.Action = (IExport.Actions)IExport.Actions.AKTION_ANGRIFF_UW;
                    }
                    else
                    {
                        newAction.Action = (IExport.Actions)IExport.Actions.AKTION_ALARM;
                        newAction.Value = level.ToString();
                    }
                    break;
                case Checkbox20EventType.ConfirmAlarm:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_ALARM_BESTAETIGEN;
                    break;
                case Checkbox20EventType.OperationEnd:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_EINSATZ_END;
                    break;
                case Checkbox20EventType.OperationCanceled:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_EINSATZ_ABGEBROCHEN;
                    break;
                case Checkbox20EventType.OperationStart:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_EINSATZ_START_2;
                    break;
                case Checkbox20EventType.Attack:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_ANGRIFF_ME;
                    break;
                case Checkbox20EventType.OperationTargetReached:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_EINSATZ_ZIEL_ERREICHT;
                    newAction.MemberId = action.MemberId;
                    var result = new TTKeyValueStr('|', '~', action.CustomReportText);
                    newAction.Value = (string)result["PRESSURE"];
                    break;
                case Checkbox20EventType.Drawback:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_RUECKZUG;
                    break;
                case Checkbox20EventType.PressureChanged:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_DRUCK_GEAENDERT;
                    var tt2 = new TTKeyValueStr('|', '~', action.CustomReportText);
                    // Joins pressure and unit with one space, for example PRESSURE 200 and UNIT
                    // bar give "200 bar".
                    newAction.Value = string.Format("{0} {1}", (string)tt2["PRESSURE"], (string)tt2["UNIT"]);
                    break;
                case Checkbox20EventType.BattWarning:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_BATT_WARNING;
                    break;
                case Checkbox20EventType.PressureStart:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_STOPUHR_START;
                    newAction.MemberId = action.MemberId;
                    var result1 = new TTKeyValueStr('|', '~', action.CustomReportText);
                    newAction.Value = (string)result1["PRESSURE"];
                    break;
                case Checkbox20EventType.PressureEnd:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_STOPUHR_STOPP;
                    newAction.MemberId = action.MemberId;
                    var result2 = new TTKeyValueStr('|', '~', action.CustomReportText);
                    newAction.Value = (string)result2["PRESSURE"];
                    break;
                case Checkbox20EventType.SignedOut:
                    newAction.Action = (IExport.Actions)IExport.Actions.AKTION_DOWNLOAD;
                    break;
                default:
                    break;
            }

            // 0 is the unset value of Action, meaning no case above matched.
            if (newAction.Action == 0)
            {
                return null;
            }

            return newAction;
        }

        private static List<IExport.CbExportProtocolModel> CreateCbExportProtocol(List<DbProtocolModel> protocolList)
        {
            // The setting is compared with the text True, which is what bool.ToString produces.
            // Any other value, including a different letter case, exports serial numbers instead
            // of UIDs.
            var useTransponderUid = DbInterface.GetAppSettings()[Appsettings.UseTransponderUidForExport] == true.ToString();
            var exportProtocolList = new List<IExport.CbExportProtocolModel>();
            foreach (var entry in protocolList)
            {
                var cbxProtocol = new IExport.CbExportProtocolModel();
                cbxProtocol.StartDateTime = entry.StartTime;
                cbxProtocol.EndDateTime = entry.EndTime;
                cbxProtocol.DutyNr = entry.DutyNr;
                cbxProtocol.CheckBoxName = entry.CheckBoxName;
                cbxProtocol.SerialNr = entry.SerialNr;
                cbxProtocol.TeamList = new List<IExport.CbExportTeamModel>();
                foreach (var team in entry.Squad)
                {
                    var cbxTeam = new IExport.CbExportTeamModel();
                    cbxTeam.DutyTime = team.DutyTime;
                    cbxTeam.OnDutyTimeSec = team.OnDutyTimeSec;
                    cbxTeam.Pressure = team.Pressure;
                    cbxTeam.PressureUnit = team.PressureUnitInteger;
                    cbxTeam.StandByTimeSec = team.StandByTimeSec;
                    cbxTeam.TeamNr = team.TeamNr;
                    cbxTeam.TeamType = team.TeamType;
                    cbxTeam.TallyList = new List<IExport.CbExportTally>();
                    cbxTeam.ActionList = new List<IExport.CbExportAction>();

                    // MemberId is the 1-based position in the member list. The same index picks
                    // the matching UID or serial and the name, which relies on the three lists
                    // being aligned.
                    for (var tallyIndex = 0; tallyIndex < team.TallyNrList.Count(); tallyIndex++)
                    {
                        var tally = new IExport.CbExportTally();
                        if (useTransponderUid)
                        {
                            tally.SerialNr = team.TallyUidList[tallyIndex];
                        }
                        else
                        {
                            tally.SerialNr = team.TallyNrList[tallyIndex];
                        }
                        tally.Name = team.TallyNameList[tallyIndex];
                        tally.MemberId = tallyIndex + 1;
                        cbxTeam.TallyList.Add(tally);
                    }

                    foreach (var action in team.Actions)
                    {
                        var newAction = ConvertActionList(action, team);
                        if(newAction != null)
                        {
                            cbxTeam.ActionList.Add(newAction);
                        }
                    }

                    // Renumbers the kept actions 1..n in order of their original Index, closing
                    // gaps left by dropped events: kept indices 0, 2 and 5 become 1, 2 and 3.
                    // OrderBy buffers and sorts before yielding, so changing ViewOrder inside the
                    // loop does not disturb the order. The list itself keeps its insertion order.
                    var vIndex = 1;
                    foreach (var item in cbxTeam.ActionList.OrderBy(f => f.ViewOrder))
                    {
                        item.ViewOrder = vIndex;
                        vIndex++;
                    }

                    cbxProtocol.TeamList.Add(cbxTeam);
                }

                exportProtocolList.Add(cbxProtocol);
            }

            return exportProtocolList;
        }

        /// <summary>
        /// Does the communication to send and recieve data from Checkbox.
        /// </summary>
        private object ProcessDataCommSync(bool isAsync, int id, DC_REQ req, object[] args, AsyncOperation asyncOp)
        {
            // Dispatches one DC_REQ job and returns its ProcessDataComm_EventArgs; the type of
            // Result depends on the job. Whether asyncOp is null decides how errors are reported
            // and whether a completion is posted.
            ProcessDataComm_EventArgs e = null;

            try
            {
                e = new ProcessDataComm_EventArgs();

                // The lock is held for the whole request, so a multi-step exchange such as a
                // protocol read or the user data download is never interleaved with another
                // request. If the wait times out, nothing is sent and e is returned with HasError
                // set.
                if (commMutex.WaitOne(MutexTimeout, true))
                {
                    try
                    {
                        // Shared by some cases as the reply holder; other cases use their own
                        // locals.
                        var response = new TTKeyValueStr();
                        switch (req)
                        {
                            case DC_REQ.READ_PROTOCOL:
                                {
                                    // Errors inside SaveProtocol are shown and swallowed there, so
                                    // they never reach the catch below.
                                    this.SaveProtocol();
                                    break;
                                }
                            case DC_REQ.EXPORT_PROTOCOL:
                                {
                                    // Reads every protocol the device reports, without the
                                    // database filter, converts them for export and then sends
                                    // Disconnect. The log entry reads _checkBox without a null
                                    // check, so CbConnect must have filled it.
                                    var protocols = this.ReadProtocolFromCheckbox20(DateTime.MinValue, false);
                                    e.Result = CreateCbExportProtocol(protocols);
                                    this.SendRequest(ReqId.Disconnect);
                                    CbEvents.AddSystemLogEntry($"Protocols exported from CheckBox '{_checkBox.SerialNr}'.", TraceLevel.Info);
                                }
                                break;
                            case DC_REQ.READ_DEBUG:
                                {
                                    // The tar file in the log folder is deleted and rewritten on
                                    // each run.
                                    var filePath = Context.RuntimeContext.LogFilePath + "\\userdata.tar";
                                    try
                                    {
                                        // Start and End bracket the chunked download. End is sent
                                        // in the finally even when decoding or writing the file
                                        // throws.
                                        this.SendRequest(ReqId.GetUserdataStart);

                                        if (File.Exists(filePath))
                                        {
                                            File.Delete(filePath);
                                        }

                                        var fileContent = new StringBuilder();
                                        // Empty or failed chunk replies are tolerated three times
                                        // in a row with 10 ms pauses. The counter goes 3, 2, 1, 0
                                        // and the loop ends at the fourth consecutive miss, when
                                        // it drops to -1. A good chunk resets it. Each miss can
                                        // itself take up to ten 1 s attempts in SendUartRequest.
                                        int readRetry = 3;
                                        while (true)
                                        {
                                            response = this.SendRequest(ReqId.GetUserdataRead);
                                            if (response == null || !response.ContainsKey("CONTENT"))
                                            {
                                                if (--readRetry < 0)
                                                {
                                                    break;
                                                }

                                                System.Threading.Thread.Sleep(10);
                                            }
                                            else
                                            {
                                                readRetry = 3;
                                                fileContent.Append(((string)response["CONTENT"]));
                                            }
                                        }

                                        // The chunks are joined as Base64 text and decoded once,
                                        // so only the joined string has to be valid Base64. An
                                        // invalid join throws FormatException and no file is
                                        // written.
                                        File.WriteAllBytes(filePath, Convert.FromBase64String(fileContent.ToString()));
                                    }
                                    finally
                                    {
                                        this.SendRequest(ReqId.GetUserdataEnd);
                                    }

                                    break;
                                }
                            case DC_REQ.WRITE_READ_TALLY_EXPIRY:
                                {
                                    // args[0] must be a DbTallyModel. Its fields are overwritten
                                    // from the device reply and the same object is returned as
                                    // Result.
                                    var tally = (DbTallyModel)args[0];
                                    // Reads _checkBox without a null check, so this job requires a
                                    // prior successful CbConnect.
                                    Progress.Instance?.Show(
                                        CbLanguage.CbLanguage.GetText("InfoStatusMsgProgTally"),
                                        string.Format("{0}: {1}: {2}", _checkBox.Name, _checkBox.SerialNr, _checkBox.FwVersion),
                                        0,
                                        true);

                                    var req13 = new TTKeyValueStr();
                                    req13.Add("NAME", tally.Name);
                                    // The expiry is sent as day.month.year, matching the
                                    // German-culture parse of the reply below.
                                    req13.Add("EXPIRY", string.Format("{0:dd.MM.yyyy}", tally.ExpiryDate));
                                    // 1 marks a write made at the TORVEDEX user level, 0 any other
                                    // level.
                                    req13.Add("TORVEDEX_MST", Context.RuntimeContext.Authorization.Userlevel == USERLEVEL.TORVEDEX ? (long)1 : (long)0);
                                    // Uses the 30 s read timeout with the default number of
                                    // attempts.
                                    response = this.SendRequest(ReqId.WriteReadTransponder, req13, TallyWriteReadTimeout);

                                    // These early returns skip setting Result. A synchronous
                                    // caller gets null instead of event args. An asynchronous
                                    // caller still receives a completion from the finally, with
                                    // Result left null.
                                    if (response == null)
                                    {
                                        return null;
                                    }

                                    if (response.ContainsKey("RESULT"))
                                    {
                                        if ((string)response["RESULT"] == "error" || (string)response["RESULT"] == "timeout")
                                        {
                                            return null;
                                        }
                                    }

                                    // LOCKED only shows a message; processing continues and the
                                    // tally is still returned.
                                    if (response.ContainsKey("LOCKED"))
                                    {
                                        System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("ErrorLockedFunkion"));
                                    }

                                    if (response.ContainsKey("SERIAL"))
                                    {
                                        tally.SerialNr = (string)response["SERIAL"];
                                        if (response.ContainsKey("UID"))
                                        {
                                            tally.Uid = (string)response["UID"];
                                        }
                                        tally.ExpiryDate = DateTime.Parse((string)response["EXPIRY"], CultureInfo.GetCultureInfo("de-DE"));
                                        tally.Name = (string)response["NAME"];
                                        // 01.01.1900 is treated as the no-expiry value, so the log
                                        // entry then names only the written name.
                                        if (tally.ExpiryDate == DateTime.Parse("01.01.1900", CultureInfo.GetCultureInfo("de-DE")))
                                        {
                                            CbEvents.AddSystemLogEntry($"Name '{tally.Name}' written to transponder '{tally.SerialNr}' .", TraceLevel.Info);
                                        }
                                        else
                                        {
                                            CbEvents.AddSystemLogEntry($"Name '{tally.Name}' and expiry date '{tally.ExpiryDate:dd.MM.yyyy}' written to transponder '{tally.SerialNr}' .", TraceLevel.Info);
                                        }
                                    }

                                    e.Result = tally;
                                    break;
                                }
                            case DC_REQ.READ_LOCK_STATUS:
                                {
                                    // Lock status is read through the same parameter list as
                                    // READ_PARAMETERS.
                                    e.Result = this.ReadParameters();
                                    break;
                                }
                            case DC_REQ.READ_PARAMETERS:
                            case DC_REQ.EXPORT_PARAMETER:
                                {
                                    e.Result = this.ReadParameters();
                                    break;
                                }
                            case DC_REQ.READ_CBSETTINGS:
                            case DC_REQ.READ_IEPSERVICE_SETTINGS:
                                {
                                    // Result is an object[3]: device time, name and serial number.
                                    // GetCheckBoxInfo may throw before the null check here, and
                                    // its null serial case is caught by that check.
                                    var checkBox = this.GetCheckBoxInfo();
                                    var response3 = this.SendRequest(ReqId.GetDateTime);
                                    if (checkBox == null || response3 == null || !response3.ContainsKey("DATETIME"))
                                    {
                                        throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
                                    }
                                    var checkBoxDateTime = this.ParseDateTime((string)response3["DATETIME"]);
                                    e.Result = new object[3] { checkBoxDateTime, checkBox.Name, checkBox.SerialNr };
                                    break;
                                }
                            case DC_REQ.READ_DATETIME:
                                {
                                    TTKeyValueStr response3 = this.SendRequest(ReqId.GetDateTime);
                                    if (response3 == null || !response3.ContainsKey("DATETIME"))
                                    {
                                        throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
                                    }
                                    // Result is a one-element array, unlike READ_CBSETTINGS, so
                                    // callers index it the same way.
                                    e.Result = new object[1] { this.ParseDateTime((string)response3["DATETIME"]) };
                                    break;
                                }
                            case DC_REQ.WRITE_FNAME:
                                {
                                    var req10 = new TTKeyValueStr();
                                    // args[0] must be a string. A LOCKED reply only shows a
                                    // message; a missing reply goes unnoticed.
                                    req10.Add("FNAME", (string)args[0]);
                                    var response4 = this.SendRequest(ReqId.SetFName, req10);
                                    if (response4 != null && response4.ContainsKey("LOCKED"))
                                    {
                                        System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("ErrorLockedFunkion"));
                                    }
                                    break;
                                }
                            case DC_REQ.WRITE_SERIAL_NR:
                                {
                                    var req8 = new TTKeyValueStr();
                                    // The reply is not checked, so a failed write is silent.
                                    req8.Add("SERIAL", args[0].ToString());
                                    this.SendRequest(ReqId.SetSerial, req8);
                                    break;
                                }
                            case DC_REQ.WRITE_DATE:
                                {
                                    var req9 = new TTKeyValueStr();
                                    // args[0] must be a DateTime. It is sent in the same format
                                    // that ParseDateTime reads.
                                    var dateTimeTORVEDEX = string.Format("{0:yyyy-MM-dd HH:mm:ss}", (DateTime)args[0]);
                                    req9.Add("DATETIME", dateTimeTORVEDEX);
                                    this.SendRequest(ReqId.SetDatetime, req9);
                                    break;
                                }
                            case DC_REQ.WRITE_PARAMETER:
                            case DC_REQ.IMPORT_PARAMETER:
                                {
                                    Progress.Instance?.Show(
                                        CbLanguage.CbLanguage.GetText("InfoStatusSavePar"),
                                        "");

                                    // With the as-cast, both a null list and a wrong type throw
                                    // ArgumentException, which the outer catch handles like any
                                    // other error.
                                    var parameterList = args[0] as List<DbParameterModel>;
                                    if (parameterList == null)
                                    {
                                        throw new ArgumentException("WRITEPARAMETER Exception: Parameter list is null!");
                                    }
                                    var req3 = new TTKeyValueStr();
                                    var pars = new List<TTKeyValueStr>();

                                    foreach (var par in parameterList)
                                    {
                                        var parameter = new TTKeyValueStr();
                                        // Each parameter becomes an ID/VALUE pair inside a list
                                        // under PAR, the same key ReadParameters reads.
                                        parameter.Add("ID", par.ParameterNr.ToString());
                                        parameter.Add("VALUE", par.Value.ToString());
                                        pars.Add(parameter);
                                    }
                                    req3.Add("PAR", pars);

                                    var response4 = this.SendRequest(ReqId.SetParameters, req3);
                                    if (response4 != null && response4.ContainsKey("LOCKED"))
                                    {
                                        System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("ErrorLockedFunkion"));
                                    }
                                    break;
                                }
                            case DC_REQ.WRITE_ATTRIBUTE:
                                {
                                    var req5 = new TTKeyValueStr();
                                    // The attribute set comes from the database, not from args.
                                    // Booleans are sent as 1 or 0, and each list text becomes an
                                    // entry under TEXTS.
                                    var attrList = DbInterface.GetCbx20Attributes();
                                    var cbList = new List<TTKeyValueStr>();
                                    foreach (var atrEntry in attrList)
                                    {
                                        var attribute = new TTKeyValueStr();
                                        attribute.Add("NAME", atrEntry.Name);
                                        attribute.Add("TYPE", atrEntry.TypeBackfield);
                                        attribute.Add("ISEDIT", atrEntry.IsEditable ? 1 : 0);
                                        attribute.Add("ONE", atrEntry.IsOnetime ? 1 : 0);
                                        attribute.Add("MIN", atrEntry.MinValue);
                                        attribute.Add("INIT", atrEntry.InitialValue);
                                        attribute.Add("MAX", atrEntry.MaxValue);
                                        attribute.Add("STEPS", atrEntry.ValueSteps);
                                        attribute.Add("SCOPE", atrEntry.ScopeBackfield);
                                        attribute.Add("PRESENCE", atrEntry.PresenceBackfield);										
                                        attribute.Add("VIEWPOS", atrEntry.ViewPositionBackfield);
                                        attribute.Add("TRIGGER", atrEntry.WizardTriggerTransitionBackfield);
                                        var textList = new List<TTKeyValueStr>();

                                        foreach (var textEntry in atrEntry.ListTexts)
                                        {
                                            var entry = new TTKeyValueStr();
                                            entry.Add("TEXT", textEntry.Text);
                                            textList.Add(entry);
                                        }

                                        attribute.Add("TEXTS", textList);
                                        cbList.Add(attribute);
                                    }

                                    req5.Add("ATTRIBUTES", cbList);
                                    // Unlike most write cases, a missing reply here throws
                                    // Checkbox20CommException.
                                    if (this.SendRequest(ReqId.SetAttribut, req5) == null)
                                    {
                                        throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
                                    }
                                    break;
                                }
                            case DC_REQ.READ_ATTRIBUTE:
                                {
                                    var response5 = this.SendRequest(ReqId.GetAttribut);
                                    if (response5 == null || !response5.ContainsKey("ATTRIBUTES"))
                                    {
                                        throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
                                    }

                                    var attributeList = ParseAttributList(response5);
                                    e.Result = attributeList;
                                    break;
                                }
                            case DC_REQ.REMOVE_ATTRIBUTE:
                                {
                                    // args[0] is parsed as int first, so non-numeric input throws
                                    // before anything is sent. The log entry is written whether or
                                    // not the device replied.
                                    int id6 = int.Parse(args[0].ToString());
                                    var attributeIdForCB = new TTKeyValueStr();
                                    attributeIdForCB.Add("NR", id6.ToString());
                                    this.SendRequest(ReqId.RemoveAttribut, attributeIdForCB);
                                    CbEvents.AddSystemLogEntry($"Attribute number {id6} removed.", TraceLevel.Info);
                                    break;
                                }
                            case DC_REQ.REMOVE_ALL_ATTRIBUTE:
                                {
                                    this.SendRequest(ReqId.RemoveAllAttribut);
                                    CbEvents.AddSystemLogEntry($"All Attribute cleared in CheckBox.", TraceLevel.Info);
                                    break;
                                }
                            case DC_REQ.RESET_PROTOCOL:
                                {
                                    this.SendRequest(ReqId.RemoveAllProtocols);
                                    CbEvents.AddSystemLogEntry($"Protocols cleared in CheckBox.", TraceLevel.Info);
                                    break;
                                }
                            case DC_REQ.DISABLE_REQ_LOCK:
                                {
                                    this.SendRequest(ReqId.RemoveCbLock);
                                    break;
                                }
                            case DC_REQ.ENABLE_REQ_LOCK:
                                {
                                    // args[0] must be a DbParameterModel; its Value becomes the
                                    // LOCK text.
                                    var useCbPassWord = args[0] as DbParameterModel;
                                    var lockWithPasswordCheckbox20 = new TTKeyValueStr();
                                    lockWithPasswordCheckbox20.Add("LOCK", useCbPassWord.Value.ToString());
                                    this.SendRequest(ReqId.SetCbLock, lockWithPasswordCheckbox20);
                                    break;
                                }
                            case DC_REQ.READ_FW_VERSION:
                                {
                                    var response5 = this.SendRequest(ReqId.GetFirmwareVersion);
                                    if (response5 == null || !response5.ContainsKey("VERSION"))
                                    {
                                        throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
                                    }

                                    // Normalized the same way as in GetCheckBoxInfo, so "1.02.3"
                                    // is returned as "1.2.3".
                                    e.Result = Version.Parse((string)response5["VERSION"]).ToString();
                                    break;
                                }
                            case DC_REQ.ENABLE_WIFI:
                                {
                                    this.SendRequest(ReqId.EnableWifi);
                                    break;
                                }
                            case DC_REQ.DISABLE_WIFI:
                                {
                                    this.SendRequest(ReqId.DisableWifi);
                                    break;
                                }
                            case DC_REQ.READ_WIFI_DEVICES:
                                {
                                    // One attempt with a 1 s read timeout, so an unanswered scan
                                    // returns null quickly instead of after ten attempts. Result
                                    // holds the raw reply, possibly null.
                                    var result = this.SendRequest(ReqId.GetWifiDevices, null, 1000, 1 /*only 1 retry*/);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.CONNECT_WIFI:
                                {
                                    var ssid = args[0] as string;
                                    var pass = args[1] as string;
                                    var req3 = new TTKeyValueStr();
                                    req3.Add("SSID", ssid);
                                    req3.Add("PASS", pass);
                                    // Each of the default attempts may wait up to 15 s for the
                                    // reply. Result is the raw reply or null; the same holds for
                                    // disconnect and forget below.
                                    var result = this.SendRequest(ReqId.ConnectWifiDevice, req3, readTimeout: WifiRequestTimeout);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.DISCONNECT_WIFI:
                                {
                                    var ssid = args[0] as string;
                                    var req3 = new TTKeyValueStr();
                                    req3.Add("SSID", ssid);
                                    var result = this.SendRequest(ReqId.DisconnectWifiDevice, req3, readTimeout: WifiRequestTimeout);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.FORGET_WIFI:
                                {
                                    var ssid = args[0] as string;
                                    var req3 = new TTKeyValueStr();
                                    req3.Add("SSID", ssid);
                                    var result = this.SendRequest(ReqId.ForgetWifi, req3, readTimeout: WifiRequestTimeout);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.READ_BT_DEVICES:
                                {
                                    var result = this.SendRequest(ReqId.GetBluetoothDevices, null, 1000, 1 /*only 1 retry*/);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.PAIR_BT:
                                {
                                    // args[0] is the MAC text. All Bluetooth cases return the raw
                                    // reply, or null, as Result.
                                    var mac = args[0].ToString();
                                    var req3 = new TTKeyValueStr();
                                    req3.Add("MAC", mac);
                                    var result = this.SendRequest(ReqId.PairBluetoothDevice, req3);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.CONNECT_BT:
                                {
                                    var mac = args[0].ToString();
                                    var req3 = new TTKeyValueStr();
                                    req3.Add("MAC", mac);
                                    var result = this.SendRequest(ReqId.ConnectBluetooth, req3);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.DISCONNECT_BT:
                                {
                                    var result = this.SendRequest(ReqId.DisconnectBluetooth);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.REMOVE_BT:
                                {
                                    var mac = args[0].ToString();
                                    var req3 = new TTKeyValueStr();
                                    req3.Add("MAC", mac);
                                    var result = this.SendRequest(ReqId.RemoveBluetoothDevice, req3);
                                    e.Result = result;
                                    break;
                                }
                            case DC_REQ.WRITE_LANG_FILES:
                                {
                                    var sourceFolder = "D:\\SVN-WORK\\trunk\\TORVEDEX\\Checkbox20\\checkbox-ui\\checkbox-ui\\translations";
                                    this.SendRequest(ReqId.RemoveTranslationFiles);
                                    // RemoveTranslationFiles is sent first, then every .qm file is
                                    // sent in 1024-byte pieces, each Base64-encoded in its own
                                    // FileWrite request with the same destination name. A
                                    // 2500-byte file goes as 1024, 1024 and 452 bytes from offsets
                                    // 0, 1024 and 2048. Replies are not checked.
                                    foreach (string qmFile in Directory.GetFiles(sourceFolder, "*.qm"))
                                    {
                                        string destPath = string.Format("/opt/Checkbox20/translations/" + Path.GetFileName(qmFile));
                                        var req3 = new TTKeyValueStr();
                                        var data = File.ReadAllBytes(qmFile);
                                        var chunk = 1024;
                                        var pos = 0;
                                        while (pos < data.Length)
                                        {
                                            req3 = new TTKeyValueStr();
                                            req3.Add("FILENAME", destPath);
                                            req3.Add("CONTENT", Convert.ToBase64String(data, pos, Math.Min(chunk, data.Length - pos)));
                                            this.SendRequest(ReqId.FileWrite, req3);
                                            pos += chunk;
                                        }
                                    }
                                    break;
                                }
                            case DC_REQ.SET_HOTSPOT_PW:
                                {
                                    // Without an argument nothing is sent and Result stays null.
                                    // The e-mail address case below uses the same guard.
                                    if (args != null && args.Length > 0)
                                    {
                                        var newPassword = (string)args[0];
                                        var passwordReq = new TTKeyValueStr();
                                        passwordReq.Add("PASSWORD", newPassword);
                                        e.Result = this.SendRequest(ReqId.SetHotSpotPassword, payload: passwordReq);
                                    }
                                    break;
                                }
                            case DC_REQ.RESTORE_FACTORY_DEFAULTS:
                                {
                                    e.Result = this.SendRequest(ReqId.RestoreFactoryDefaults);
                                    break;
                                }
                            case DC_REQ.SET_EMAIL_ADDRESS:
                                {
                                    if (args != null && args.Length > 0)
                                    {
                                        var address = (string)args[0];
                                        var req5 = new TTKeyValueStr();
                                        req5.Add("ADDR", address);
                                        e.Result = this.SendRequest(ReqId.SetEmailAddress, payload: req5);
                                    }
                                    break;
                                }
                            case DC_REQ.GET_EMAIL_ADDRESS:
                                {
                                    var resp = this.SendRequest(ReqId.GetEmailAddress);
                                    e.Result = resp;
                                    break;
                                }
                        }
                    }
                    finally
                    {
                        // Released before the catch and finally below run, so the completion is
                        // posted and the dialog closed without holding the mutex.
                        commMutex.ReleaseMutex();
                    }
                }
                else
                    e.HasError = true;
            }
            catch (Exception ex)
            {
                // Asynchronous failures also drop the connection state. _checkBox is cleared,
                // IsConnected becomes false and raises Disconnected on this worker thread, and the
                // exception is posted to the caller's context. Synchronous failures are only
                // shown, and the returned args carry no error flag.
                if (asyncOp != null)
                {
                    _checkBox = null;
                    this.IsConnected = false;
                    asyncOp.Post(PostException, ex);
                    e.HasError = true;
                }
                else
                {
                    EvteNex.ErrorHandler.ShowException(ex);
                }
            }
            finally
            {
                if (asyncOp != null)
                {
                    // Posted for every asynchronous call, including mutex timeouts and failures.
                    // The request is attached so listeners can tell jobs apart.
                    e.RequestId = req;
                    asyncOp.PostOperationCompleted(ProcessDataCommCallback, e);
                    asyncOp = null;
                }

                // Closes whatever progress dialog a case opened, in both call modes.
                Progress.Instance?.Close();
            }

            return e;
        }

        /// <summary>
        /// static method will only post eventargs.
        /// </summary>
        /// <param name="eventArgs"></param>
        private static void ProcessDataCommCallback(object eventArgs)
        {
            // Runs on the captured context. The static event passes no sender, so handlers
            // identify the job by RequestId.
            ProcessDataComm_CompletedEvent?.Invoke(null, (ProcessDataComm_EventArgs)eventArgs);
        }

        /// <summary>
        /// static method to send exception from Threadpool to main thread.
        /// </summary>
        static private void PostException(object ex)
        {
            // Runs on the context captured by AsyncOperationManager, so the error display happens
            // on the caller's thread rather than the worker thread.
            EvteNex.ErrorHandler.ShowException((Exception)ex);
        }

        /// <summary>
        /// Reads all needed checkbox parameters.
        /// </summary>
        private List<DbParameterModel> ReadParameters()
        {
            // A missing reply or missing PAR key throws Checkbox20CommException.
            TTKeyValueStr response = this.SendRequest(ReqId.GetParameters);
            if (response == null || !response.ContainsKey("PAR"))
            {
                throw new Checkbox20CommException(CbLanguage.CbLanguage.GetText("InfoCommonTransferError"));
            }

            ParUserlevel ulevel;

            // ADMIN and TORVEDEX map to their own parameter levels; every other user level maps to
            // Customer.
            switch (Context.RuntimeContext.Authorization.Userlevel)
            {
                case USERLEVEL.ADMIN:
                    ulevel = ParUserlevel.Admin;
                    break;
                case USERLEVEL.TORVEDEX:
                    ulevel = ParUserlevel.TORVEDEX;
                    break;
                default:
                    ulevel = ParUserlevel.Customer;
                    break;
            }

            var parameterList = new List<DbParameterModel>();
            foreach (var parameter in response["PAR"].Array)
            {
                // Keeps only parameters whose UL level is at or below the current level, so
                // higher-ranked users see a superset.
                if (parameter["UL"].ToInt() <= (int)ulevel)
                {
                    DbParameterModel parameterModel = new DbParameterModel();
                    parameterModel.ParameterNr = int.Parse((string)parameter["ID"]);
                    // Int16.Parse throws OverflowException for values outside -32768..32767, which
                    // aborts the whole list.
                    parameterModel.Value = Int16.Parse((string)parameter["VALUE"]);
                    parameterModel.DefaultValue = Int16.Parse((string)parameter["DEFAULT"]);
                    parameterModel.MaxValue = Int16.Parse((string)parameter["MAX"]);
                    parameterModel.MinValue = Int16.Parse((string)parameter["MIN"]);
                    // Text keys are built from the number plus 1000, so parameter 5 looks up
                    // Parameter1005 and ParameterDescr1005.
                    var lookUp = "Parameter" + (parameterModel.ParameterNr + 1000).ToString();
                    parameterModel.Name = CbLanguage.CbLanguage.GetText(lookUp);
                    parameterModel.Description = CbLanguage.CbLanguage.GetText("ParameterDescr" + (parameterModel.ParameterNr + 1000).ToString());
                    parameterList.Add(parameterModel);
                }
            }

            return parameterList;
        }


        private static List<DbAttributModel> ParseAttributList(TTKeyValueStr response)
        {
            // Flattens the attribute reply into one list, giving each entry a fresh Guid. Ids
            // therefore differ on every read.
            List<DbAttributModel> attributeEntries = new List<DbAttributModel>();

            foreach (var attribute in response["ATTRIBUTES"].Array)
            {
                DbAttributModel attributeEntry = new DbAttributModel();
                attributeEntry.MinValue = int.Parse((string)attribute["MIN"]);
                attributeEntry.MaxValue = int.Parse((string)attribute["MAX"]);

                if (attribute.ContainsKey("VALUE"))
                {
                    attributeEntry.Value = (string)attribute["VALUE"];
                }
                else
                {
                    attributeEntry.Value = string.Empty;
                }

                attributeEntry.Name = (string)attribute["NAME"];
                // NR is converted by a direct cast, while the other numeric fields are parsed from
                // their string form.
                attributeEntry.Nr = (int)attribute["NR"];
                attributeEntry.Organisation = int.Parse((string)attribute["ORG"]);
                attributeEntry.Type = int.Parse((string)attribute["TYPE"]);
                attributeEntry.Id = Guid.NewGuid();
                attributeEntry.ParentId = Guid.Empty;

                // enum fields or radio buttons
                if (attributeEntry.Type == 1 || attributeEntry.Type == 2)
                {
                    var index = 0;
                    foreach (var textEntry in attribute["TEXT"].Array)
                    {
                        DbAttributModel textEntryModel = new DbAttributModel();
                        textEntryModel.Id = Guid.NewGuid();
                        textEntryModel.MaxValue = 0;
                        textEntryModel.MinValue = 0;
                        textEntryModel.Name = string.Empty;
                        textEntryModel.Nr = index;
                        textEntryModel.Organisation = 0;
                        textEntryModel.ParentId = attributeEntry.Id;
                        textEntryModel.Type = 0;
                        textEntryModel.Value = (string)textEntry["TEXT"];
                        attributeEntries.Add(textEntryModel);
                        index++;
                    }
                }

                attributeEntries.Add(attributeEntry);
            }
            return attributeEntries;
        }

        private void OnConnected()
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a NullReferenceException.
            EventHandler handler = Connected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnDisconnected()
        {
            EventHandler handler = Disconnected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #region AsyncIO
        /// <summary>
        /// Has the same signature as ProcessDataCommSync, so the async overloads can start it with
        /// BeginInvoke, which runs it on a thread-pool thread; delegate BeginInvoke is available on
        /// .NET Framework.
        /// </summary>
        private delegate object ProcessDataCommDelegate(bool isAsync, int id, DC_REQ req, object[] args, AsyncOperation asyncOp);
        #endregion
    }
}
