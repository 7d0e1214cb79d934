using System.Globalization;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Syvetra.Tools;
using static Tests.DeviceRemote.RemoteDevice;

namespace Tests.DeviceRemote;

/// <summary>
/// The Workbench's requests (001 Checkbox20Comm) served by the daemon's CbRemoteUsb.
/// </summary>
[Collection("RemoteDevice")]
public class WorkbenchLinkTests
{
    // Checkbox20Comm.ReqId
    private const byte GetSerialNumber = 0, GetDateTime = 1, GetParameters = 3, SetParameters = 4, SetAttribut = 5,
        GetAttribut = 6, GetProtocol = 7, SetSerial = 8, GetFirmwareVersion = 11, GetFName = 12, RemoveAttribut = 13,
        RemoveAllAttribut = 14, RemoveAllProtocols = 15, WriteReadTransponder = 16, FileWrite = 31, GetUserdataStart = 32,
        GetUserdataRead = 33, SetCbLock = 34, RemoveCbLock = 35, Connect = 36, Disconnect = 37,
        GetOutStandingUniqueOperationId = 38, GetUserdataEnd = 39, RestoreFactoryDefaults = 43;

    private readonly RemoteDevice _device;

    public WorkbenchLinkTests(RemoteDevice device)
    {
        _device = device;
    }

    [Tests.Device.DeviceFact]
    public void CheckboxInfo_SerialNameVersionDate()
    {
        // The hostname follows the serial and is padded to five digits: 4711 gives
        // Checkbox20-04711.
        _device.Send(SetSerial, Kv("SERIAL", "4711"));

        Assert.Equal("4711", (string)_device.Send(GetSerialNumber)["SERIAL"]);
        Assert.Equal(CbParameters.GetInstance().FireDepartmentName.Value, (string)_device.Send(GetFName)["FNAME"]);
        // Version.Parse throws on a malformed version, and that fails the test.
        Version.Parse((string)_device.Send(GetFirmwareVersion)["VERSION"]);
        var deviceTime = DateTime.ParseExact((string)_device.Send(GetDateTime)["DATETIME"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The device clock may lag the host by up to 5 s, which covers the request's round trip
        // and the whole seconds in the reply.
        Assert.InRange((DateTime.Now - deviceTime).TotalSeconds, -1, 5);
        Assert.Equal("Checkbox20-04711", File.ReadAllText("/etc/hostname"));
    }

    [Tests.Device.DeviceFact]
    public void Connect_Disable_Enable()
    {
        _device.Send(Connect);
        Assert.True(Checkbox20Device.DeviceControl.GetInstance().IsRemoteConnected());

        Checkbox20Device.DeviceControl.GetInstance().DisableRemote();
        // While remote access is disabled no reply comes back and Send gives null. One attempt
        // keeps this check short.
        Assert.Null(_device.Send(GetSerialNumber, attempts: 1));
        Checkbox20Device.DeviceControl.GetInstance().EnableRemote();
        Assert.NotNull(_device.Send(GetSerialNumber));

        _device.Send(Disconnect);
        Assert.False(Checkbox20Device.DeviceControl.GetInstance().IsRemoteConnected());
    }

    [Tests.Device.DeviceFact]
    public void Parameters_ReadWrite_LockedWhileParameterLockSet()
    {
        TTKeyValueStr lockPar = _device.Send(GetParameters)["PAR"].Array.Single(p => (string)p["ID"] == "88");
        Assert.Equal(10, lockPar["UL"].ToInt());
        // Int16.Parse throws if any MAX is outside the Int16 range.
        Assert.All(_device.Send(GetParameters)["PAR"].Array, p => Int16.Parse((string)p["MAX"]));

        TTKeyValueStr request = new TTKeyValueStr();
        request.Add("PAR", [Kv("ID", "1", "VALUE", "45")]);
        // No LOCKED key in the reply means the write was accepted.
        Assert.False(_device.Send(SetParameters, request).ContainsKey("LOCKED"));
        Assert.Equal("45", (string)_device.Send(GetParameters)["PAR"].Array.Single(p => (string)p["ID"] == "1")["VALUE"]);

        // The lock is stored as the value of parameter 88, which the next line checks.
        _device.Send(SetCbLock, Kv("LOCK", "207"));
        Assert.Equal("207", (string)_device.Send(GetParameters)["PAR"].Array.Single(p => (string)p["ID"] == "88")["VALUE"]);
        request = new TTKeyValueStr();
        request.Add("PAR", [Kv("ID", "1", "VALUE", "50")]);
        Assert.True(_device.Send(SetParameters, request).ContainsKey("LOCKED"));
        _device.Send(RemoveCbLock);
        // The write of 50 made under the lock was not applied, so parameter 1 still holds 45.
        Assert.Equal(45, CbParameters.GetInstance().EINSATZ_T_1.Value);
    }

    [Tests.Device.DeviceFact]
    public void AttributeDefinitions_WriteReadRemove()
    {
        CreateDatabase();
        TTKeyValueStr pressure = Kv("NAME", "Druck");
        pressure.Add("TYPE", (long)AttributeType.Numeric);
        TTKeyValueStr vehicle = Kv("NAME", "Fahrzeug");
        vehicle.Add("TYPE", (long)AttributeType.List);
        foreach (TTKeyValueStr definition in new[] { pressure, vehicle })
        {
            foreach (string key in new[] { "ISEDIT", "ONE", "MIN", "INIT", "STEPS", "SCOPE", "PRESENCE", "VIEWPOS", "TRIGGER" })
            {
                definition.Add(key, 1L);
            }
            definition.Add("MAX", 300L);
            // Only the list attribute gets texts. The numeric one gets an empty list.
            definition.Add("TEXTS", definition == vehicle ? [Kv("TEXT", "HLF 1"), Kv("TEXT", "DLK")] : new List<TTKeyValueStr>());
        }
        TTKeyValueStr request = new TTKeyValueStr();
        request.Add("ATTRIBUTES", [pressure, vehicle]);

        _device.Send(SetAttribut, request);
        TTKeyValueStr[] read = _device.Send(GetAttribut)["ATTRIBUTES"].Array;

        Assert.Equal(new[] { "Druck", "Fahrzeug" }, read.Select(a => (string)a["NAME"]));
        Assert.Equal("300", (string)read[0]["MAX"]);
        // Texts are written under TEXTS but read back under TEXT.
        Assert.Equal(new[] { "HLF 1", "DLK" }, read[1]["TEXT"].Array.Select(t => (string)t["TEXT"]));
        // The number to remove is the one the device assigned, as read back.
        _device.Send(RemoveAttribut, Kv("NR", ((int)read[0]["NR"]).ToString()));
        Assert.Equal(new[] { "Fahrzeug" }, _device.Send(GetAttribut)["ATTRIBUTES"].Array.Select(a => (string)a["NAME"]));
        _device.Send(RemoveAllAttribut);
        Assert.Empty(_device.Send(GetAttribut)["ATTRIBUTES"].Array);
    }

    [Tests.Device.DeviceFact]
    public void Protocols_IdsProtocolRemoveAll()
    {
        CreateDatabase();
        // Protocols from earlier tests are cleared, so that exactly one outstanding ID remains.
        _device.Send(RemoveAllProtocols);
        var db = CbProtocolDatabase.Instance;
        var start = DateTimeOffset.Now.AddMinutes(-30);
        db.AddOperation(start, new Version(1, 2, 3));
        db.AddTroopToActiveOperation(1, 0, 30, 1, 300, 50, "bar");
        db.AddTroopMember(1, 1, "MEIER", "00112233");
        db.AddEvent(start.AddMinutes(1), 1, CbxEventType.Operation);
        db.EndOperation(start.AddMinutes(20));
        // ENDTIME lies an hour before the operation's start, so the operation counts as
        // outstanding.
        var lastEnd = start.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss");

        TTKeyValueStr[] ids = _device.Send(GetOutStandingUniqueOperationId, Kv("ENDTIME", lastEnd))["IDS"].Array;
        TTKeyValueStr protocol = _device.Send(GetProtocol, Kv("ID", (string)ids.Single()["ID"]));

        Assert.Equal((string)ids.Single()["ID"], (string)protocol["PROTOCOL"]["UNIQUE_DUTY_ID"]);
        Assert.Equal("MEIER", (string)protocol["PROTOCOL"]["TROOPS"].Array.Single()["MEMBER"].Array.Single()["NAME"]);
        Assert.Equal(CbParameters.GetInstance().FireDepartmentName.Value, (string)protocol["CBXNAME"]);
        _device.Send(RemoveAllProtocols);
        Assert.Empty(_device.Send(GetOutStandingUniqueOperationId, Kv("ENDTIME", lastEnd))["IDS"].Array);
    }

    [Tests.Device.DeviceFact]
    public void Transponder_WrittenAndReadBack_ErrorWithoutTag_LockedWhileTallyLockSet()
    {
        string tag = Path.Combine(_device.Sandbox, "mcu", "tag");
        File.WriteAllText(tag, "type=rfid\nname=\nexpire=\nserial=00A1B2C3\nuid=04AABBCC\n");
        TTKeyValueStr request = Kv("NAME", "Huber", "EXPIRY", "31.12.2030");
        request.Add("TORVEDEX_MST", 0L);

        TTKeyValueStr reply = _device.Send(WriteReadTransponder, request, 30000);
        // The name comes back in capitals: Huber gives HUBER.
        Assert.Equal(new[] { "00A1B2C3", "04AABBCC", "HUBER", "31.12.2030" }, new[] { "SERIAL", "UID", "NAME", "EXPIRY" }.Select(k => (string)reply[k]));

        File.Delete(tag);
        // Without a tag file, the write reports error.
        Assert.Equal("error", (string)_device.Send(WriteReadTransponder, request, 30000)["RESULT"]);

        // While this lock is set, transponder writes are refused with LOCKED.
        _device.Send(SetCbLock, Kv("LOCK", "1"));
        Assert.True(_device.Send(WriteReadTransponder, request, 30000).ContainsKey("LOCKED"));
        _device.Send(RemoveCbLock);
    }

    [Tests.Device.DeviceFact]
    public void FileWrite_InUserdataDownload()
    {
        _device.Send(FileWrite, Kv("FILENAME", "/mnt/userdata/rtdata/note.txt", "CONTENT", Convert.ToBase64String("first version"u8.ToArray())));
        // The second write replaces the first, and only "Einsatz" may end up in the archive.
        _device.Send(FileWrite, Kv("FILENAME", "/mnt/userdata/rtdata/note.txt", "CONTENT", Convert.ToBase64String("Einsatz"u8.ToArray())));

        _device.Send(GetUserdataStart);
        var content = new System.Text.StringBuilder();
        TTKeyValueStr chunk;
        // Chunks are read until a reply has no CONTENT. Joined together, they decode as one base64
        // tar archive.
        while ((chunk = _device.Send(GetUserdataRead)).ContainsKey("CONTENT"))
        {
            content.Append((string)chunk["CONTENT"]);
        }
        _device.Send(GetUserdataEnd);

        var archive = new MemoryStream(Convert.FromBase64String(content.ToString()));
        var entry = new System.Formats.Tar.TarReader(archive);
        System.Formats.Tar.TarEntry e;
        // This stops at the wanted entry or at the end. If the entry is missing, e is null and the
        // next line throws.
        while ((e = entry.GetNextEntry()) != null && e.Name != "./rtdata/note.txt") { }
        Assert.Equal("Einsatz", new StreamReader(e.DataStream).ReadToEnd());
        // GetUserdataEnd removes the temporary archive.
        Assert.False(File.Exists(CbCommon.UserDataTmpArchiv));
    }

    [Tests.Device.DeviceFact]
    public void RestoreFactoryDefaults_ResetsParametersKeepsSerialDeletesProtocols_Reboots()
    {
        // the sandbox's reboot ends the test run: log it here instead
        string rebootLog = "/tmp/reboot.log";
        foreach (string dir in new[] { "/usr/bin", "/usr/sbin" })
        {
            // The real reboot binaries are kept aside to be restored in finally. Both paths are
            // replaced, because either one may be called.
            File.Copy($"{dir}/reboot", $"{dir}/reboot.sandbox", true);
            File.WriteAllText($"{dir}/reboot", $"#!/bin/sh\necho reboot >> {rebootLog}\n");
        }
        CreateDatabase();
        _device.Send(SetSerial, Kv("SERIAL", "815"));
        CbParameters.GetInstance().EINSATZ_T_1.Value = 99;

        try
        {
            Assert.NotNull(_device.Send(RestoreFactoryDefaults));
            // This waits up to 100 × 100 ms = 10 s for the reboot to be logged.
            for (int i = 0; i < 100 && !File.Exists(rebootLog); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(File.Exists(rebootLog));
            Assert.False(File.Exists(CbCommon.DataBaseFilename));
            // 99 is reset to 30, and the serial set before the reset survives it.
            Assert.Equal(30, CbParameters.GetInstance().EINSATZ_T_1.Value);
            Assert.Equal("815", (string)_device.Send(GetSerialNumber)["SERIAL"]);
        }
        finally
        {
            foreach (string dir in new[] { "/usr/bin", "/usr/sbin" })
            {
                // The real binaries are restored even when an assertion fails.
                File.Move($"{dir}/reboot.sandbox", $"{dir}/reboot", true);
            }
        }
    }
}
