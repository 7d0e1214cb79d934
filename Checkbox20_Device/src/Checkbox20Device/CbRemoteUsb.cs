using System.Globalization;
using System.Reflection;
using Checkbox20_CommonTypes;
using Checkbox20_Device;
using Checkbox20_ProtocolDatabase;
using Syvetra.Communication.Protocol;
using Syvetra.Tools;

using static Checkbox20_CommonTypes.CbCommon;

namespace Checkbox20Device;

/// <summary>
/// Device side of the Workbench link: serves the Workbench's requests (PrtclFrame with the request
/// id as code and a TTKeyValueStr payload, one reply frame per request) on the tty of the USB
/// serial gadget. While disabled (the app's operation is running) requests stay unanswered.
/// </summary>
internal class CbRemoteUsb
{
    private const string GadgetTtyPath = "/dev/ttyGS0";

    /// <summary>
    /// Bytes per user-data reply; a multiple of 3, so the Workbench can join the Base64 chunks.
    /// </summary>
    private const int UserdataChunkSize = 3072;

    // Bits of LOCK_CHECKBOX as the Workbench sets them (bit 3 locks the firmware update in the app).
    private const int LockTally = 0x01;
    private const int LockParameters = 0x02;
    private const int LockName = 0x04;
    private const int LockDateTime = 0xC0;

    /// <summary>
    /// Request ids of the Workbench (Checkbox20Comm.ReqId).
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
        DisconnectWifiDevice = 20,
        ForgetWifi,
        GetDispSetting,
        SetDispSetting,
        ConnectBluetooth,
        DisconnectBluetooth,
        GetBluetoothDevices,
        PairBluetoothDevice,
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
    /// This flag is checked once per complete frame. A frame finished while it is false is dropped,
    /// not queued.
    /// </summary>
    private bool _isEnabled = true;
    private bool _isConnected = false;
    /// <summary>
    /// Holds one user-data archive at a time; GetUserdataStart disposes any earlier stream before
    /// opening a new one.
    /// </summary>
    private FileStream? _userdataFs;
    /// <summary>
    /// Only the scan task assigns this field, and it swaps in a whole new list, so a request
    /// iterates whatever list was current when it began.
    /// </summary>
    private List<CbBluetoothDevice> _bluetoothDevices = [];
    private bool _isBluetoothScanActive = false;

    /// <summary>
    /// True between the Workbench's Connect and Disconnect while the USB host is attached.
    /// </summary>
    public bool IsConnected => _isConnected && DeviceControl.GetInstance().IsUsbPlugedIn();

    /// <summary>
    /// Each call starts another reader on the same tty, so call this once. The thread is a
    /// background thread and does not keep the process alive.
    /// </summary>
    public void Init()
    {
        Thread t = new Thread(ListeningThread);
        t.Name = "RemoteUsbThread";
        t.IsBackground = true;
        t.Start();
    }

    public void Enable()
    {
        _isEnabled = true;
    }

    public void Disable()
    {
        _isEnabled = false;
    }

    /// <summary>
    /// This loop never returns. An exception or the end of the stream leads to a reopen after 1 s.
    /// </summary>
    private void ListeningThread()
    {
        while (true)
        {
            try
            {
                // The gadget tty echoes and edits lines until it is set raw.
                Bash($"stty -F {GadgetTtyPath} 115200 raw -echo", true, 9000);
                using (FileStream fs = new FileStream(GadgetTtyPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    PrtclFrame rxFrame = new PrtclFrame();
                    int b;
                    // ReadByte returns -1 when the host closes the link. Leaving the using block
                    // then closes the stream before the reopen.
                    while ((b = fs.ReadByte()) != -1)
                    {
                        // As the Workbench reads: STX starts the frame again, ETX ends it.
                        if (b == (int)Remote.STX)
                        {
                            // The frame is discarded before the STX byte is added, so every frame
                            // starts with STX and any bytes before it are lost.
                            rxFrame.DiscardFrame();
                        }

                        rxFrame.AddByte((byte)b);

                        if (b == (int)Remote.ETX)
                        {
                            // A frame with a bad checksum gets no reply at all, unlike a failing
                            // request, which gets an empty one.
                            if (rxFrame.IsChecksumValid && _isEnabled)
                            {
                                ReqId reqId = (ReqId)rxFrame.RequestCode;
                                // The reply carries the request's own code. A null response is
                                // passed on as a null payload.
                                PrtclFrame txFrame = new PrtclFrame(rxFrame.RequestCode, ProcessRequestSafe(reqId, rxFrame.PayLoad)?.ToString());
                                fs.Write(txFrame.FrameBytes, 0, txFrame.FrameBytes.Length);
                                fs.Flush();

                                if (reqId == ReqId.RestoreFactoryDefaults)
                                {
                                    // Replied first: this ends in a reboot.
                                    DeviceControl.GetInstance().RestoreFactoryDefaults();
                                }
                            }

                            // A fresh frame is started after every ETX, whether or not the frame
                            // was answered.
                            rxFrame = new PrtclFrame();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(CbRemoteUsb), ex);
            }

            // No USB host (no gadget tty) or the link was closed: open it again.
            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// A failing request is answered with an empty reply, so the Workbench does not repeat it.
    /// </summary>
    private TTKeyValueStr ProcessRequestSafe(ReqId reqId, string payload)
    {
        try
        {
            // Parsing the payload happens inside the try as well, so a malformed payload also ends
            // in an empty reply.
            return ProcessRequest(reqId, new TTKeyValueStr(payload));
        }
        catch (Exception ex)
        {
            CbLogger.Error(typeof(CbRemoteUsb), $"Request {reqId} failed", ex);
            return null;
        }
    }

    /// <summary>
    /// The request counts as locked if any bit of the given mask is set.
    /// </summary>
    private static bool IsLocked(int lockBits)
    {
        return (CbParameters.GetInstance().LOCK_CHECKBOX.Value & lockBits) != 0;
    }

    private static TTKeyValueStr Locked()
    {
        TTKeyValueStr plRsp = new TTKeyValueStr();
        plRsp.Add("LOCKED", 1);
        return plRsp;
    }

    private static TTKeyValueStr Result(string result)
    {
        TTKeyValueStr plRsp = new TTKeyValueStr();
        plRsp.Add("RESULT", result);
        return plRsp;
    }

    private TTKeyValueStr ProcessRequest(ReqId reqId, TTKeyValueStr payload)
    {
        TTKeyValueStr plRsp = new TTKeyValueStr();
        CbParameters parameters = CbParameters.GetInstance();

        switch (reqId)
        {
            // Connect and Disconnect set only the flag. IsConnected also needs the USB host to be
            // plugged in.
            case ReqId.Connect:
                _isConnected = true;
                return null;

            case ReqId.Disconnect:
                _isConnected = false;
                return null;

            case ReqId.GetSerialNumber:
                plRsp.Add("SERIAL", parameters.SerialNumber.Value.ToString());
                return plRsp;

            case ReqId.SetSerial:
                // A value above 65535, a negative value or a missing key throws before anything is
                // assigned. The request then gets an empty reply and the old serial stays.
                parameters.SerialNumber.Value = UInt16.Parse((string)payload["SERIAL"]);
                parameters.UpdateParameters();
                CbHostNameManager.Update();
                return null;

            case ReqId.GetDateTime:
                // Local time, in the same format that SetDatetime and
                // GetOutStandingUniqueOperationId parse.
                plRsp.Add("DATETIME", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                return plRsp;

            case ReqId.SetDatetime:
                {
                    if (IsLocked(LockDateTime))
                    {
                        return Locked();
                    }

                    // Any other format throws here, before NTP is switched off, so the clock and
                    // NTP are left untouched.
                    DateTime dateTime = DateTime.ParseExact((string)payload["DATETIME"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    // The clock cannot be set while NTP synchronizes it; NTP is enabled again on the next start.
                    Bash("timedatectl set-ntp false");
                    // The shell command is built from the parsed DateTime, not from the payload
                    // text, so it contains only digits, dashes, colons and a space.
                    Bash($"timedatectl set-time \"{dateTime:yyyy-MM-dd HH:mm:ss}\"");
                    CbLogger.Info(typeof(CbRemoteUsb), $"date/time set to {dateTime:yyyy-MM-dd HH:mm:ss}");
                    return null;
                }

            case ReqId.GetFName:
                plRsp.Add("FNAME", parameters.FireDepartmentName.Value);
                return plRsp;

            case ReqId.SetFName:
                if (IsLocked(LockName))
                {
                    return Locked();
                }

                parameters.FireDepartmentName.Value = (string)payload["FNAME"];
                parameters.UpdateParameters();
                return null;

            case ReqId.GetFirmwareVersion:
                plRsp.Add("VERSION", Assembly.GetEntryAssembly().GetName().Version.ToString());
                return plRsp;

            case ReqId.GetParameters:
                {
                    List<TTKeyValueStr> parList = [];
                    foreach (ViewPar viewPar in parameters.ViewParList)
                    {
                        // The Workbench reads Int16 values: the serial number and the name have own requests.
                        if (viewPar.Parameter is CbNumericPar<Int16> par)
                        {
                            TTKeyValueStr entry = new TTKeyValueStr();
                            entry.Add("ID", par.ParId.ToString());
                            entry.Add("VALUE", par.Value.ToString());
                            entry.Add("DEFAULT", par.DefaultValue.ToString());
                            entry.Add("MIN", par.MinValue.ToString());
                            entry.Add("MAX", par.MaxValue.ToString());
                            entry.Add("UL", par.UserLevel);
                            parList.Add(entry);
                        }
                    }

                    plRsp.Add("PAR", parList);
                    return plRsp;
                }

            case ReqId.SetParameters:
                {
                    if (IsLocked(LockParameters))
                    {
                        return Locked();
                    }

                    // IDs that match no Int16 parameter are skipped. If a parse throws, the loop
                    // stops before UpdateParameters, and values already set are not passed through
                    // it.
                    var parList = parameters.ViewParList.Select(v => v.Parameter).OfType<CbNumericPar<Int16>>().ToList();
                    foreach (TTKeyValueStr entry in payload["PAR"].Array)
                    {
                        var par = parList.FirstOrDefault(p => p.ParId == Int16.Parse((string)entry["ID"]));
                        if (par != null)
                        {
                            par.Value = Int16.Parse((string)entry["VALUE"]);
                        }
                    }

                    parameters.UpdateParameters();
                    return null;
                }

            // SetCbLock and RemoveCbLock are not checked against the lock themselves. RemoveCbLock
            // clears every bit.
            case ReqId.SetCbLock:
                parameters.LOCK_CHECKBOX.Value = Int16.Parse((string)payload["LOCK"]);
                parameters.UpdateParameters();
                return null;

            case ReqId.RemoveCbLock:
                parameters.LOCK_CHECKBOX.Value = 0;
                parameters.UpdateParameters();
                return null;

            case ReqId.SetAttribut:
                CbProtocolDatabase.Instance.AddAttributeDefs(payload);
                return null;

            case ReqId.GetAttribut:
                {
                    List<TTKeyValueStr> attributeList = [];
                    foreach (CbDbAttributeDef attributeDef in CbProtocolDatabase.Instance.GetAttributeDefs())
                    {
                        TTKeyValueStr entry = new TTKeyValueStr();
                        entry.Add("NR", attributeDef.Id);
                        entry.Add("NAME", attributeDef.Name);
                        entry.Add("ORG", ((int)attributeDef.Scope).ToString());
                        entry.Add("TYPE", ((int)attributeDef.Type).ToString());
                        entry.Add("MIN", attributeDef.MinValue.ToString());
                        entry.Add("MAX", attributeDef.MaxValue.ToString());
                        if (attributeDef.ListTexts != null)
                        {
                            List<TTKeyValueStr> texts = [];
                            foreach (CbDbAttributeDefListText listText in attributeDef.ListTexts)
                            {
                                TTKeyValueStr text = new TTKeyValueStr();
                                text.Add("TEXT", listText.Text);
                                texts.Add(text);
                            }

                            entry.Add("TEXT", texts);
                        }

                        attributeList.Add(entry);
                    }

                    plRsp.Add("ATTRIBUTES", attributeList);
                    return plRsp;
                }

            case ReqId.RemoveAttribut:
                CbProtocolDatabase.Instance.RemoveAttributeDef(int.Parse((string)payload["NR"]));
                return null;

            case ReqId.RemoveAllAttribut:
                // Goes through the same AddAttributeDefs call as SetAttribut, but with an empty
                // ATTRIBUTES list.
                CbProtocolDatabase.Instance.AddAttributeDefs(new TTKeyValueStr("ATTRIBUTES=[],"));
                return null;

            case ReqId.GetOutStandingUniqueOperationId:
                {
                    DateTime endTime = DateTime.ParseExact((string)payload["ENDTIME"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    plRsp.Add("IDS", CbProtocolDatabase.Instance.GetAllUniqeOperationIdsFrom(endTime));
                    return plRsp;
                }

            case ReqId.GetProtocol:
                plRsp.Add("PROTOCOL", CbProtocolDatabase.Instance.GetOperationsKeyValueStringOfId((string)payload["ID"]));
                plRsp.Add("SERIAL", parameters.SerialNumber.Value.ToString());
                plRsp.Add("CBXNAME", parameters.FireDepartmentName.Value);
                return plRsp;

            case ReqId.RemoveAllProtocols:
                CbProtocolDatabase.Instance.RemoveAllOperations();
                return null;

            case ReqId.WriteReadTransponder:
                {
                    if (IsLocked(LockTally))
                    {
                        return Locked();
                    }

                    // The expiry is parsed as a date at midnight and given a zero offset.
                    DateTime expiry = DateTime.ParseExact((string)payload["EXPIRY"], "dd.MM.yyyy", CultureInfo.InvariantCulture);
                    return WriteReadTransponder((string)payload["NAME"], new DateTimeOffset(expiry, TimeSpan.Zero), (int)payload["TORVEDEX_MST"] == 1);
                }

            case ReqId.GetWifiDevices:
                {
                    List<TTKeyValueStr> deviceList = [];
                    foreach (CbWifiNetwork network in CbWifi.GetInstance().GetNetworkList())
                    {
                        TTKeyValueStr entry = new TTKeyValueStr();
                        entry.Add("SSID", network.Ssid);
                        entry.Add("SIGNAL", network.Signal.ToString());
                        entry.Add("CONNECTED", network.IsConnected ? 1 : 0);
                        entry.Add("KNOWN", network.IsKnown ? 1 : 0);
                        deviceList.Add(entry);
                    }

                    plRsp.Add("DEVICES", deviceList);
                    return plRsp;
                }

            case ReqId.ConnectWifiDevice:
                return Result(CbWifi.GetInstance().Connect((string)payload["SSID"], (string)payload["PASS"]));

            case ReqId.DisconnectWifiDevice:
                return Result(CbWifi.GetInstance().Disconnect((string)payload["SSID"]));

            case ReqId.ForgetWifi:
                return Result(CbWifi.GetInstance().Forget((string)payload["SSID"]));

            case ReqId.EnableWifi:
                // The stored flag is saved first, then Wi-Fi and the hotspot are started.
                // DisableWifi stops them in the reverse order.
                parameters.EnableWifi.Value = 1;
                parameters.UpdateParameters();
                CbWifi.GetInstance().Enable();
                CbHostApdManager.Start();
                return null;

            case ReqId.DisableWifi:
                parameters.EnableWifi.Value = 0;
                parameters.UpdateParameters();
                CbHostApdManager.Stop();
                CbWifi.GetInstance().Disable();
                return null;

            case ReqId.SetHotSpotPassword:
                CbHostApdManager.ChangePassword((string)payload["PASSWORD"]);
                return null;

            case ReqId.GetBluetoothDevices:
                {
                    // Scanning takes 10 s: answered from the last scan, the next one runs meanwhile.
                    StartBluetoothScan();
                    List<TTKeyValueStr> deviceList = [];
                    foreach (CbBluetoothDevice device in _bluetoothDevices)
                    {
                        TTKeyValueStr entry = new TTKeyValueStr();
                        entry.Add("MAC", device.MAC);
                        entry.Add("NAME", device.Name);
                        entry.Add("PAIRED", device.IsPaired ? 1 : 0);
                        entry.Add("CONNECTED", device.IsConnected ? 1 : 0);
                        deviceList.Add(entry);
                    }

                    plRsp.Add("DEVICES", deviceList);
                    return plRsp;
                }

            case ReqId.PairBluetoothDevice:
                return Result(CbBluetooth.GetInstance().Pair((string)payload["MAC"]));

            case ReqId.ConnectBluetooth:
                return Result(CbBluetooth.GetInstance().Connect((string)payload["MAC"]));

            case ReqId.DisconnectBluetooth:
                return Result(CbBluetooth.GetInstance().Disconnect());

            case ReqId.RemoveBluetoothDevice:
                return Result(CbBluetooth.GetInstance().Remove((string)payload["MAC"]));

            case ReqId.RemoveTranslationFiles:
                // Only files directly inside the directory are deleted; subdirectories and the
                // directory itself stay.
                if (Directory.Exists(TranslationsDirectory))
                {
                    foreach (string file in Directory.GetFiles(TranslationsDirectory))
                    {
                        File.Delete(file);
                    }
                }

                return null;

            case ReqId.FileWrite:
                // The Workbench sends the whole file each time: it is written over.
                File.WriteAllBytes((string)payload["FILENAME"], Convert.FromBase64String((string)payload["CONTENT"]));
                return null;

            case ReqId.GetUserdataStart:
                // Disposing the old stream first means a restarted transfer reads a fresh archive
                // from offset 0.
                _userdataFs?.Dispose();
                Bash($"tar -cf {UserDataTmpArchiv} -C {UserDataDirectory} .", true, 60000);
                _userdataFs = File.OpenRead(UserDataTmpArchiv);
                return null;

            case ReqId.GetUserdataRead:
                {
                    byte[] buffer = new byte[UserdataChunkSize];
                    // Without GetUserdataStart, or once the archive is fully read, the count is 0
                    // and the reply has no CONTENT.
                    int count = _userdataFs?.Read(buffer, 0, buffer.Length) ?? 0;
                    if (count > 0)
                    {
                        plRsp.Add("CONTENT", Convert.ToBase64String(buffer, 0, count));
                    }

                    return plRsp;
                }

            case ReqId.GetUserdataEnd:
                // The stream is disposed before the archive is deleted.
                _userdataFs?.Dispose();
                _userdataFs = null;
                File.Delete(UserDataTmpArchiv);
                return null;

            case ReqId.RestoreFactoryDefaults:
                // Runs after the reply (ListeningThread).
                return null;

            case ReqId.SetEmailAddress:
                EmailSender.Instance.EmailAddress = (string)payload["ADDR"];
                return null;

            case ReqId.GetEmailAddress:
                plRsp.Add("ADDR", EmailSender.Instance.EmailAddress);
                return plRsp;

            default:
                return null;
        }
    }

    /// <summary>
    /// Writes the tag on the reader (RFID, else NFC) and reads it back.
    /// </summary>
    private static TTKeyValueStr WriteReadTransponder(string name, DateTimeOffset expiry, bool torvedexMasterProg)
    {
        TTKeyValueStr plRsp = new TTKeyValueStr();
        try
        {
            // A TimeoutException from the RFID path is not caught here, so NFC is not tried and
            // the outer catch answers "timeout".
            Transponder transponder = null;
            try
            {
                CbRemoteApp.Instance.WriteRfidTransponder(new TransponderRfid { Name = name, ExpiryDate = expiry }, torvedexMasterProg);
                transponder = CbRemoteApp.Instance.ReadRfidTransponder();
            }
            catch (IOException)
            {
                // No RFID tag on the reader: NFC.
                if (CbRemoteApp.Instance.WriteNfcTransponder(new TransponderNfc { Name = name, ExpiryDate = expiry }))
                {
                    transponder = CbRemoteApp.Instance.ReadNfcTransponder();
                }
            }

            // A read-back without a serial counts as a failed write.
            if (transponder == null || string.IsNullOrEmpty(transponder.Serial))
            {
                return Result("error");
            }

            plRsp.Add("SERIAL", transponder.Serial);
            if (!string.IsNullOrEmpty(transponder.Uid))
            {
                plRsp.Add("UID", transponder.Uid);
            }
            // Sent back in the same dd.MM.yyyy format as the request.
            plRsp.Add("EXPIRY", $"{transponder.ExpiryDate:dd.MM.yyyy}");
            plRsp.Add("NAME", transponder.Name);
            return plRsp;
        }
        catch (TimeoutException)
        {
            return Result("timeout");
        }
        catch (Exception ex)
        {
            CbLogger.Error(typeof(CbRemoteUsb), ex);
            return Result("error");
        }
    }

    /// <summary>
    /// Runs at most one scan at a time. The flag is cleared in finally, so a failed scan leaves the
    /// old list in place and the next request starts a new scan. Before the first scan has
    /// finished, the device list is empty.
    /// </summary>
    private void StartBluetoothScan()
    {
        if (_isBluetoothScanActive)
        {
            return;
        }

        _isBluetoothScanActive = true;
        Task.Run(() =>
        {
            try
            {
                CbBluetooth.GetInstance().Scan();
                _bluetoothDevices = CbBluetooth.GetInstance().GetDeviceList();
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(CbRemoteUsb), ex);
            }
            finally
            {
                _isBluetoothScanActive = false;
            }
        });
    }
}
