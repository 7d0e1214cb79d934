/*
 * Talks to a device through the CBComm library singleton. It finds and opens a serial port,
 * serializes every request behind one process-wide mutex, and dispatches on a DC_REQ code to read
 * or write protocols, parameters, attributes, transponder names, the clock and lock settings.
 * Results go back either directly or through an AsyncOperation posted to the caller's context.
 * Connection state lives in static fields, so all callers share one device session, and a null
 * _checkBox makes the next request reconnect. Protocol text flows through ParseProtocolString,
 * ParseProtocolLines and CreateProtocol into DbProtocolModel lists, whose teams GetTeamData fills;
 * CreateCbExportProtocol and ConvertActionList map these to export types.
 */
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using IExport;
using log4net;
using Poelz.CBComm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Diagnostics;

namespace CheckBox5_1_Workbench.Comm
{
    /// <summary>
    /// Reached through GetInstance. Instance members hold only the connected flag and its events.
    /// The device session itself is the static CBComm.Instance plus the static _checkBox, so calls
    /// through any reference act on the same device.
    /// </summary>
    class CheckboxComm : CommInterfaceBase
    {
        #region Fields

        /// <summary>
        /// Milliseconds ProcessDataCommSync waits for ProcessDataCommMut before it gives up and
        /// returns a result with HasError set.
        /// </summary>
        private const int MutexTimeout = 5000;
        /// <summary>
        /// Milliseconds passed to WriteReadTallyWithExpiry in the WRITE_READ_TALLY_EXPIRY case.
        /// </summary>
        private const int _writeTallyTimeout = 20000;

        //connected CheckBox
        private static DbCheckBoxModel _checkBox = null;

        //instance logger
        private static readonly ILog log = LogManager.GetLogger(typeof(CheckboxComm));

        //communication sync. mutex
        private static Mutex ProcessDataCommMut = new Mutex();

        //singletone instance
        private static CheckboxComm _instance = null;

        //connection established?
        private bool _isConnected;

        /// <summary>
        /// The setter is protected and raises Connected or Disconnected only when the value
        /// actually changes, so repeated CbConnect calls with the same outcome fire no event.
        /// </summary>
        public override bool IsConnected
        {
            get { return _isConnected; }
            protected set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    if (_isConnected)
                        OnConnected();
                    else
                        OnDisconnected();
                }
            }
        }

        /// <summary>
        /// Raised from OnConnected, with this instance as sender, whenever IsConnected changes from
        /// false to true.
        /// </summary>
        public override event EventHandler Connected;

        /// <summary>
        /// Raised from OnDisconnected, with this instance as sender, whenever IsConnected changes
        /// from true to false.
        /// </summary>
        public override event EventHandler Disconnected;

        //delegate for async communication process
        private delegate object ProcessDataCommDelegate(bool isAsync, int id, DC_REQ req, object[] args, AsyncOperation asyncOp);

        #endregion Fields

        #region Public Methods

        //return instance
        public static CheckboxComm GetInstance()
        {
            // Lazy creation. The CBComm progress handler is attached only here, together with the
            // first instance, and is never detached in this class.
            if (_instance == null)
            {
                _instance = new CheckboxComm();
                CBComm.OnProgress += CBComm_OnProgress;
            }
            return _instance;
        }

        //eventhandler for progress trigger of CBComm library
        private static void CBComm_OnProgress(object sender, ProgressEventArgs e)
        {
            // Progress.Instance may be null when no progress window exists; the null-conditional
            // call then drops the step silently.
            Progress.Instance?.TriggerProgressStep();
        }

        //conecting CheckBox
        public override bool CbConnect()
        {
            // Connect returns null when no port answers or a CBCommException occurs. Its result
            // replaces the shared _checkBox, which ProcessDataCommSync checks to decide whether to
            // reconnect.
            _checkBox = Connect();
            if (_checkBox != null)
                IsConnected = true;
            else
                IsConnected = false;
            return IsConnected;
        }

        //disconnect CheckBox
        public override void CbDisconnect()
        {
            // Closes the library connection but leaves _checkBox set. Unlike the private static
            // Disconnect, this does not make the next request reconnect by itself.
            CBComm.Instance.DisConnect();
            IsConnected = false;
        }

        //synch process method
        public override object ProcessDataComm(DC_REQ req, object[] args = null)
        {
            // Runs on the caller's thread with no AsyncOperation. An exception is shown through
            // ErrorHandler rather than posted, no completion event is raised, and the event args
            // object is returned directly.
            return ProcessDataCommSync(false, 0, req, args, null);
        }

        //async process method
        public override void ProcessDataCommAsync(DC_REQ req)
        {
            // CreateOperation captures the caller's SynchronizationContext. The exception post and
            // the completion callback later run there, which is the UI thread when called from it.
            var asyncOp = AsyncOperationManager.CreateOperation(null);
            var rpc = new ProcessDataCommDelegate(ProcessDataCommSync);
            // Delegate BeginInvoke is a .NET Framework feature that runs ProcessDataCommSync on a
            // thread-pool thread. The result reaches callers only through
            // ProcessDataComm_CompletedEvent.
            rpc.BeginInvoke(true, 0, req, null, asyncOp, null, null);
        }

        //async process method
        public override void ProcessDataCommAsync(DC_REQ req, object[] args)
        {
            // Same as the overload above but forwards args. Each request case reads these by
            // position, for example args[0] as the model or value to write.
            var asyncOp = AsyncOperationManager.CreateOperation(null);
            var rpc = new ProcessDataCommDelegate(ProcessDataCommSync);
            rpc.BeginInvoke(true, 0, req, args, asyncOp, null, null);
        }

        //async process method
        public override void ProcessDataCommAsync(DC_REQ req, object[] args, AsyncCallback callback)
        {
            var asyncOp = AsyncOperationManager.CreateOperation(null);
            var rpc = new ProcessDataCommDelegate(ProcessDataCommSync);
            // callback is the delegate's AsyncCallback, so it runs on the pool thread once
            // ProcessDataCommSync has returned. By then the completion has been posted, but it
            // need not have run yet in the captured context.
            rpc.BeginInvoke(true, 0, req, args, asyncOp, callback, null);
        }

        //synch process method
        private object ProcessDataCommSync(bool isAsync, int id, DC_REQ req, object[] args, AsyncOperation asyncOp)
        {
            ProcessDataComm_EventArgs retVal = null;

            // Read once, before the try. For TORVEDEX users the parameter reads below pass true as
            // ignoreAttributeRead, which keeps parameters regardless of their RANGE attribute.
            bool isTORVEDEXUserlevel = Context.RuntimeContext.Authorization.Userlevel == USERLEVEL.TORVEDEX;
            try
            {
                // Created first inside the try, so both catch branches and the finally always have
                // an object to flag, stamp and post.
                retVal = new ProcessDataComm_EventArgs();
                // All device access is serialized across threads by this mutex. After 5 s without
                // it, the request is skipped and an empty result flagged as an error is returned.
                if (ProcessDataCommMut.WaitOne(MutexTimeout, true) == true)
                {
                    try
                    {
                        // A null _checkBox means there is no session yet, or one was cleared by an
                        // async failure or by Disconnect, so this reconnects lazily. A failed
                        // reconnect only sets IsConnected to false; the request still proceeds to
                        // the switch.
                        if (_checkBox == null)
                        {
                            _checkBox = Connect();
                            if (_checkBox != null)
                                IsConnected = true;
                            else
                                IsConnected = false;
                        }

                        // Outside export mode, every request first compares the device clock with
                        // the PC clock. GetDateTime's value has 2000 added to its year. If the gap
                        // exceeds 10 minutes either way the user is asked, and only a Yes writes
                        // DateTime.Now back. A failure here leaves through the outer catch before
                        // the request itself runs.
                        if (!Context.RuntimeContext.Export.IsExport)
                        {
                            var checkBoxTime = new DateTime(1900, 1, 1);
                            checkBoxTime = CBComm.Instance.GetDateTime();
                            checkBoxTime = checkBoxTime.AddYears(2000);
                            if (Math.Abs(checkBoxTime.Subtract(DateTime.Now).TotalMinutes) > 10 && System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoIncorrectDateTime"), string.Empty, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                CBComm.Instance.SetDateTime(DateTime.Now);
                        }

                        // Each case talks to CBComm.Instance while the mutex is held. Cases that
                        // write an audit line use _checkBox.SerialNr, so they expect a recorded
                        // session. Unknown codes fall to default and return an empty result.
                        switch (req)
                        {
                            
                            // Order matters. Parameters are read before the protocol because
                            // ParseProtocolString needs them for pressure scaling and for
                            // AddRowProtocols. ConfirmReadOut is sent only after InsertProtocol
                            // returns, so an exception while parsing or storing skips the
                            // confirmation.
                            case DC_REQ.READ_PROTOCOL:
                                {
                                    //get protocol data as string
                                    string data = string.Empty;

                                    // The null-conditionals keep this caption from throwing when
                                    // the reconnect above failed and _checkBox is null.
                                    Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusMsgReadProtocols"), $"{_checkBox?.Name} {_checkBox?.SerialNr} {_checkBox?.FwVersion}");

                                    //get parameter for parsing protocol
                                    var parameterList = ReadParameterFromCheckBox(isTORVEDEXUserlevel);
                                    try
                                    {
                                        data = CBComm.Instance.ReadProtocol();
                                    }
                                    catch (CBCommException ex)
                                    {
                                        // The 'no new protocols' error is not treated as a
                                        // failure. data stays empty, ParseProtocolString returns
                                        // an empty list, and ConfirmReadOut is still sent. Any
                                        // other CBComm error propagates to the outer catch.
                                        if (ex.Error != ErrorCode.eRMT_READ_PROT_NO_NEW_PROTOCOLS)
                                        {
                                            throw;
                                        }
                                    }

                                    //get attribut for clear text
                                    var attributList = ReadAttributList();
                                    DbInterface.InsertProtocol(ParseProtocolString(data, _checkBox, parameterList, attributList), true);

                                    CBComm.Instance.ConfirmReadOut();

                                    CbEvents.AddSystemLogEntry($"Protocols read from CheckBox '{_checkBox.SerialNr}'.", TraceLevel.Info);
                                    break;
                                }
                            // Same read and parse sequence as READ_PROTOCOL, but with no progress
                            // caption and no InsertProtocol; the parsed list is mapped to export
                            // models and returned in Result. ParseProtocolString still calls
                            // AddRowProtocols, so raw rows are stored here too.
                            case DC_REQ.EXPORT_PROTOCOL:
                                {
                                    //get protocol data as string
                                    string data = string.Empty;

                                    //get parameter for parsing protocol
                                    var parameterList = ReadParameterFromCheckBox(isTORVEDEXUserlevel);
                                    try
                                    {
                                        data = CBComm.Instance.ReadProtocol();
                                    }
                                    catch (CBCommException ex)
                                    {
                                        if (ex.Error != ErrorCode.eRMT_READ_PROT_NO_NEW_PROTOCOLS)
                                        {
                                            throw;
                                        }
                                    }
                                    //get attribut for clear text
                                    var attributList = ReadAttributList();
                                    var protocolList = ParseProtocolString(data, _checkBox, parameterList, attributList);

                                    retVal.Result = CreateCbExportProtocol(protocolList);

                                    CBComm.Instance.ConfirmReadOut();

                                    CbEvents.AddSystemLogEntry($"Protocols exported from CheckBox '{_checkBox.SerialNr}'.", TraceLevel.Info);
                                    break;
                                }

                            // Returns the raw, unparsed protocol string with device details as an
                            // object array, in the order parameters, protocol, serial number,
                            // firmware version, name. ReadProtocol is not guarded here, so the 'no
                            // new protocols' error reaches the outer catch, and no ConfirmReadOut
                            // is sent.
                            case DC_REQ.READ_DEBUG:
                                {
                                    //get parameter for parsing protocol
                                    var parameterList = ReadParameterFromCheckBox(isTORVEDEXUserlevel);

                                    var protocol = CBComm.Instance.ReadProtocol();
                                    var serNr = CBComm.Instance.GetSerNr();
                                    var fwVersion = CBComm.Instance.GetFwVersion();
                                    var fName = CBComm.Instance.ReadFName();
                                    retVal.Result = new object[] { parameterList, protocol, serNr, fwVersion, fName };
                                    break;
                                }

                            case DC_REQ.WRITE_READ_TALLY_EXPIRY:
                                {
                                    // Stays null unless the write succeeds, so a null Result tells
                                    // the caller that the transponder write failed.
                                    retVal.Result = null;

                                    Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusMsgProgTally"), $"{_checkBox.Name}: {_checkBox.SerialNr}: {_checkBox.FwVersion}", 0, true);

                                    // args[0] must be a DbTallyModel. The name is upper-cased and
                                    // LastSeen is stamped before writing, so the caller's model is
                                    // changed even if the write fails.
                                    var tModel = (DbTallyModel)args[0];

                                    tModel.LastSeen = DateTime.Now;
                                    tModel.Name = tModel.Name.ToUpper();

                                    // Despite its name, this holds the expiry text sent to the
                                    // transponder. When ExpiryDate equals the runtime default
                                    // timestamp it is the fixed '99.99.99'. Otherwise it is six
                                    // digits: the year with its first two digits removed, then the
                                    // two-digit month and the two-digit day.
                                    string fwVersion;
                                    //date to set to endless access
                                    if (tModel.ExpiryDate == Context.RuntimeContext.DefaultTimeStamp)
                                    {
                                        fwVersion = "99.99.99";
                                    }
                                    else
                                    {
                                        fwVersion = string.Format(
                                            "{0}{1}{2}",
                                            tModel.ExpiryDate.Year.ToString(CultureInfo.InvariantCulture).Remove(0, 2),
                                            tModel.ExpiryDate.Month.ToString("00"),
                                            tModel.ExpiryDate.Day.ToString("00"));
                                    }

                                    // The write returns the transponder's serial number, which
                                    // replaces SerialNr on the model. The TORVEDEX flag is read
                                    // again from the runtime context here instead of reusing
                                    // isTORVEDEXUserlevel.
                                    try
                                    {
                                        //write
                                        tModel.SerialNr = CBComm.Instance.WriteReadTallyWithExpiry(tModel.Name, fwVersion, _writeTallyTimeout, (Context.RuntimeContext.Authorization.Userlevel == USERLEVEL.TORVEDEX));

                                        retVal.Result = tModel;

                                        // The log line leaves out the expiry when the '99.99.99'
                                        // text was sent.
                                        if (fwVersion == "99.99.99")
                                            CbEvents.AddSystemLogEntry($"Name '{tModel.Name}' written to transponder '{tModel.SerialNr}' .", TraceLevel.Info);
                                        else
                                            CbEvents.AddSystemLogEntry($"Name '{tModel.Name}' and expiry date '{fwVersion}' written to transponder '{tModel.SerialNr}' .", TraceLevel.Info);
                                    }
                                    catch (CBCommException ex)
                                    {
                                        // Three known tally errors are shown in the progress
                                        // window and leave an empty SerialNr with Result still
                                        // null. Any other CBComm error is rethrown to the outer
                                        // catch.
                                        switch (ex.Error)
                                        {
                                            case ErrorCode.eTALLY_TIMEOUT:
                                                Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusMsgTallyTimeout"), string.Empty);
                                                break;
                                            case ErrorCode.eXPY_WRONG_RTC_NAME:
                                                Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoWrongTallyNameFormat"), string.Empty);
                                                break;
                                            case ErrorCode.eXPY_SET_RTC_ERROR:
                                                Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoWriteTallyError"), string.Empty);
                                                break;
                                            default:
                                                throw;
                                        }

                                        tModel.SerialNr = string.Empty;
                                        // Keeps the error text visible for 3 s before the finally
                                        // closes the progress window. The mutex stays held during
                                        // this wait, so other requests queue behind it.
                                        Thread.Sleep(3000);
                                    }
                                    finally
                                    {
                                        // Closes the window here as well as in the outer finally.
                                        // Both calls are null-conditional, so a second close with
                                        // no window is harmless.
                                        Progress.Instance?.Close();
                                    }
                                    break;
                                }

                            case DC_REQ.READ_LOCK_STATUS:
                                // Passing true reads every parameter regardless of its RANGE
                                // attribute, whatever the user level.
                                retVal.Result = ReadParameterFromCheckBox(true);
                                break;

                            case DC_REQ.READ_PARAMETERS:
                            // Both codes share one read. Only the TORVEDEX user level also gets
                            // parameters whose attribute is not RANGE.
                            case DC_REQ.EXPORT_PARAMETER:
                                Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusLoadPar"));
                                retVal.Result = ReadParameterFromCheckBox(isTORVEDEXUserlevel);
                                break;

                            case DC_REQ.READ_CBSETTINGS:
                            // Both codes return the same three values in this order: device time,
                            // name, serial number. The time is returned as read, without the
                            // 2000-year shift that READ_DATETIME applies.
                            case DC_REQ.READ_IEPSERVICE_SETTINGS:
                                {
                                    Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusLoadSettings"));

                                    var checkBoxDateTime = CBComm.Instance.GetDateTime();
                                    var fName = CBComm.Instance.ReadFName();
                                    var serNr = CBComm.Instance.GetSerNr();

                                    retVal.Result = new object[] { checkBoxDateTime, fName, serNr };
                                    break;
                                }

                            case DC_REQ.READ_DATETIME:
                                Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusReadDateTime"));
                                // Any failure, including one from GetDateTime, is swallowed. The
                                // result then carries the initial DateTime built here instead of
                                // flagging an error.
                                var checkBoxTime = new DateTime(1900, 1, 1);
                                try
                                {
                                    checkBoxTime = CBComm.Instance.GetDateTime();
                                    // The 2000-year shift is applied only after a successful read.
                                    checkBoxTime = checkBoxTime.AddYears(2000);
                                }
                                catch 
                                {
                                }
                                retVal.Result = new object[] { checkBoxTime };
                                break;

                            case DC_REQ.WRITE_FNAME:
                                {
                                    Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusSaveFName"));
                                    // args[0] must be a string. Any other type makes the cast
                                    // throw InvalidCastException, which the outer catch handles.
                                    string fName = (string)args[0];
                                    CBComm.Instance.WriteFName(fName);
                                    CbEvents.AddSystemLogEntry($"CheckBox name set to '{fName}' on CheckBox '{_checkBox.SerialNr}'.", TraceLevel.Info);
                                    break;
                                }

                            case DC_REQ.WRITE_SERIAL_NR:
                                Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusSaveSerial"));
                                // args[0]'s text is parsed as an unsigned 16-bit value, so
                                // non-numeric text or anything outside 0 to 65535 throws before
                                // the device is touched. The log line still names the serial
                                // number read at connect time.
                                CBComm.Instance.PutSerNr(ushort.Parse(args[0].ToString()));
                                CbEvents.AddSystemLogEntry($"Serialnumber set to '{args[0]}' on CheckBox '{_checkBox.SerialNr}'.", TraceLevel.Info);
                                break;

                            case DC_REQ.WRITE_DATE:
                                // args[0] must be a boxed DateTime. It is written as given,
                                // without the 2000-year shift used when reading.
                                CBComm.Instance.SetDateTime((DateTime)args[0]);
                                CbEvents.AddSystemLogEntry($"DateTime set to '{args[0]}' on CheckBox '{_checkBox.SerialNr}'.", TraceLevel.Info);
                                break;

                            // Read-modify-write. The device's whole parameter block is read, each
                            // listed parameter is patched into it, and the block is written back
                            // once, so parameters not in parList keep their device values.
                            // FreeBuffer in the finally releases the block even when a set or the
                            // write throws.
                            case DC_REQ.WRITE_PARAMETER:
                            case DC_REQ.IMPORT_PARAMETER:
                                {
                                    int length = 0;
                                    Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("InfoStatusSavePar"));
                                    // A null list, or an argument of another type, yields null
                                    // here and the ArgumentException below, which the outer catch
                                    // reports.
                                    var parList = args[0] as List<DbParameterModel>;
                                    if (parList == null)
                                        throw new ArgumentException("WRITEPARAMETER Exception: Parameter list is null!");

                                    IntPtr block = CBComm.Instance.ReadParameters(out length);

                                    bool isTORVEDEXUser = Context.RuntimeContext.Authorization.Userlevel == USERLEVEL.TORVEDEX;
                                    try
                                    {
                                        foreach (var par in parList)
                                        {
                                            // Value is cast to ushort, so a negative short wraps
                                            // around; for example, -1 becomes 65535.
                                            CBComm.Instance.SetParameter(block, par.ParameterNr, isTORVEDEXUser, (ushort) par.Value);
                                        }

                                        CBComm.Instance.WriteParameters(block);
                                        CbEvents.AddSystemLogEntry("Parameter written to CheckBox.", TraceLevel.Info);
                                    }
                                    finally
                                    {
                                        CBComm.Instance.FreeBuffer(block);
                                    }

                                    break;
                                }
                            // Replaces the device attribute set wholesale. RemoveAllAttributes
                            // runs before any add, so a failure part-way leaves the device with
                            // only the attributes added so far.
                            case DC_REQ.WRITE_ATTRIBUTE:
                                {
                                    var attributList = args[0] as List<DbAttributModel>;
                                    //clear all and reset
                                    CBComm.Instance.RemoveAllAttributes();

                                    var attributTexts = new List<string>();

                                    // Only top-level attributes (ParentId empty) are sent. For
                                    // LIST and EMAIL types, the children are found by ParentId,
                                    // and their Value strings are passed as option texts in list
                                    // order.
                                    foreach (var attribut in attributList.Where(f => f.ParentId == Guid.Empty))
                                    {
                                        //ignore import attribut from demoproduct
                                        if (string.IsNullOrEmpty(attribut.Name))
                                            continue;

                                        string info = string.Empty;
                                        byte j = 0;
                                        attributTexts.Clear();
                                        switch (attribut.Type)
                                        {
                                            case (int)DbAttributType.LIST:
                                                {
                                                    foreach (var subAttribut in attributList.Where(f => f.ParentId == attribut.Id))
                                                    {
                                                        info += string.Format("{0}\n", subAttribut.Value);
                                                        ++j;
                                                        attributTexts.Add(subAttribut.Value);
                                                    }
                                                    break;
                                                }
                                            case (int)DbAttributType.EMAIL:
                                                {
                                                    foreach (var subAttribut in attributList.Where(f => f.ParentId == attribut.Id))
                                                    {
                                                        info += string.Format("{0}\n", subAttribut.Value);
                                                        ++j;
                                                        attributTexts.Add(subAttribut.Value);
                                                    }
                                                    break;
                                                }
                                        }
                                        // Type, MinValue and MaxValue are narrowed by casts. For
                                        // types other than LIST and EMAIL, attributTexts has just
                                        // been cleared and is passed empty.
                                        CBComm.Instance.AddAttribute(attribut.Nr, attribut.Name, (AttributeType)attribut.Type, (short)attribut.MinValue, (short)attribut.MaxValue, attributTexts);

                                        CbEvents.AddSystemLogEntry("Attribute written to CheckBox.", TraceLevel.Info);
                                    }
                                    break;
                                }

                            case DC_REQ.READ_ATTRIBUTE:
                                {
                                    var attributList = ReadAttributList();

                                    retVal.Result = attributList;
                                    break;
                                }

                            case DC_REQ.REMOVE_ATTRIBUTE:
                                {
                                    // args[0]'s text must parse as a byte, 0 to 255. Anything else
                                    // throws to the outer catch before RemoveAttribute runs.
                                    byte nr = byte.Parse(args[0].ToString());
                                    CBComm.Instance.RemoveAttribute(nr);
                                    CbEvents.AddSystemLogEntry($"Attribute number {nr} removed.", TraceLevel.Info);
                                    break;
                                }

                            case DC_REQ.REMOVE_ALL_ATTRIBUTE:
                                CBComm.Instance.RemoveAllAttributes();
                                CbEvents.AddSystemLogEntry("All Attribute cleared in CheckBox.", TraceLevel.Info);
                                break;

                            case DC_REQ.RESET_PROTOCOL:
                                CBComm.Instance.ResetProtokoll();
                                CbEvents.AddSystemLogEntry("Protocols cleared in CheckBox.", TraceLevel.Info);
                                break;

                            // If DisableRequestLock fails, the result is flagged and break leaves
                            // the switch, skipping the parameter write. On success, parameter 88
                            // is set to 0 through the same read-modify-write of the whole block
                            // used by WRITE_PARAMETER.
                            case DC_REQ.DISABLE_REQ_LOCK:
                                {
                                    try
                                    {
                                        CBComm.Instance.DisableRequestLock();
                                    }
                                    catch (CBCommException)
                                    {
                                        retVal.HasError = true;
                                        break;
                                    }

                                    //lock parameter, set to unlocked
                                    DbParameterModel model = new DbParameterModel();
                                    model.ParameterNr = 88;
                                    model.Value = 0;

                                    int length = 0;
                                    IntPtr block = CBComm.Instance.ReadParameters(out length);
                                    try
                                    {
                                        CBComm.Instance.SetParameter(block, model.ParameterNr, true, (ushort) model.Value);
                                        CBComm.Instance.WriteParameters(block);
                                    }
                                    finally
                                    {
                                        CBComm.Instance.FreeBuffer(block);
                                    }
                                    //workaround: we need a new connection after set Lock off
                                    Disconnect();
                                    // Connect's return value is discarded, and Disconnect has
                                    // cleared _checkBox. The new session is therefore not
                                    // recorded, and the next request reconnects lazily at the top
                                    // of this method. IsConnected is not changed here.
                                    Connect();
                                    break;
                                }
                            case DC_REQ.ENABLE_REQ_LOCK:
                                {
                                    // Does nothing when args[0] is not a DbParameterModel.
                                    // Otherwise the same DisableRequestLock call as in
                                    // DISABLE_REQ_LOCK runs first, and then the given parameter is
                                    // written with the flag argument set to true.
                                    var par = args[0] as DbParameterModel;
                                    if (par != null)
                                    {
                                        try
                                        {
                                            CBComm.Instance.DisableRequestLock();
                                        }
                                        catch (CBCommException)
                                        {
                                            retVal.HasError = true;
                                            break;
                                        }

                                        int length = 0;
                                        IntPtr block = CBComm.Instance.ReadParameters(out length);
                                        try
                                        {
                                            CBComm.Instance.SetParameter(block, par.ParameterNr, true, (ushort) par.Value);
                                            CBComm.Instance.WriteParameters(block);
                                        
                                        }
                                        finally
                                        {
                                            CBComm.Instance.FreeBuffer(block);
                                        }
                                        //workaround: we need a new connection after set Lock off
                                        Disconnect();
                                        // Waits 1 s between Disconnect and Connect. As in
                                        // DISABLE_REQ_LOCK, the new session is not stored in
                                        // _checkBox.
                                        System.Threading.Thread.Sleep(1000);
                                        Connect();
                                    }
                                    break;
                                }
                            case DC_REQ.READ_FW_VERSION:
                                {
                                    retVal.Result = CBComm.Instance.GetFwVersion();
                                    break;
                                }
                            default: break;
                        }
                    }
                    finally
                    {
                        // Released in the finally so a throwing case cannot leave the mutex owned.
                        // A Mutex must be released by the thread that acquired it, and this whole
                        // call runs on one thread.
                        ProcessDataCommMut.ReleaseMutex();
                    }
                }
                else
                    retVal.HasError = true;
            }
            catch (Exception ex)
            {
                // Async failures clear _checkBox so the next request reconnects, post the
                // exception to the captured context, and flag the result. Sync failures are only
                // shown: HasError stays false, and Result keeps whatever was set before the throw.
                if (asyncOp != null)
                {
                    _checkBox = null;
                    asyncOp.Post(PostException, ex);
                    retVal.HasError = true;
                }
                else
                {
                    EvteNex.ErrorHandler.ShowException(ex);
                }
            }
            finally
            {
                // Every async call, successful or not, posts exactly one completion with RequestId
                // set. PostOperationCompleted also ends the AsyncOperation, so it is not used
                // again.
                if (asyncOp != null)
                {
                    retVal.RequestId = req;
                    asyncOp.PostOperationCompleted(ProcessDataCommCallback, retVal);
                    asyncOp = null;
                }
                // Closes any progress window that a case or Connect opened, on both the sync and
                // async paths.
                Progress.Instance?.Close();
            }

            return retVal;
        }

        #endregion Public Methods

        #region Private Methods

        //raise connected event
        private void OnConnected()
        {
            // Handlers run on whichever thread changed IsConnected, which is a pool thread when
            // the change happens during an async request.
            if (Connected != null)
                Connected(this, EventArgs.Empty);
        }

        //raise disconnected event
        private void OnDisconnected()
        {
            if (Disconnected != null)
                Disconnected(this, EventArgs.Empty);
        }

        //read attribut from CheckBox
        private static List<DbAttributModel> ReadAttributList()
        {
            // Any failure of GetAttributes leaves the list empty. Errors whose message contains
            // eRMT_READ_ATTR_NO_DATA are silent and others are shown, but either way an empty
            // model list results.
            var attributList = new List<string>();
            try
            {
                attributList = CBComm.Instance.GetAttributes();
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("eRMT_READ_ATTR_NO_DATA"))
                {
                    EvteNex.ErrorHandler.ShowException(ex);
                }
            }

            var retVal = new List<DbAttributModel>();
            foreach (var item in attributList)
            {
                //get attribute infos
                AttributeType type = 0;
                short min = 0;
                short max = 0;
                // Each entry has the form 'nr=name': '3=Hose' gives nr 3 and name 'Hose'. Empty
                // pieces are dropped, so an entry with no name makes str[1] throw. A name
                // containing '=' keeps only the text before its next '='.
                string[] str = item.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);

                int nr = int.Parse(str[0]);
                string name = (str[1]);

                // Type, min and max come from a second device call made for each attribute number.
                CBComm.Instance.GetAttributeProperties(nr, out type, out min, out max);

                //convert attribute infos to utput form for communication manager
                DbAttributModel attributModel = new DbAttributModel();

                attributModel.Id = Guid.NewGuid();
                attributModel.MaxValue = max;
                attributModel.MinValue = min;
                attributModel.Name = name;
                attributModel.Nr = nr;
                attributModel.Organisation = 0;
                attributModel.ParentId = Guid.Empty;
                attributModel.Value = string.Empty;
                attributModel.Type = (int)type;

                // For LIST and EMAIL, each select text becomes a child model with Nr 0, 1, 2 and
                // so on in device order, and ParentId set to the parent. AddActions later matches
                // a PARAM_CH value against these Nr values. Children are added to retVal before
                // their parent.
                switch (attributModel.Type)
                {
                    case (int)DbAttributType.LIST:
                        {
                            attributModel.Type = (int)DbAttributType.LIST;
                            List<string> attributSelecttextList = CBComm.Instance.GetAttributeSelectText(nr);
                            int j = 0;
                            foreach (var selecttext in attributSelecttextList)
                            {
                                var selectTextAttributModel = new DbAttributModel();

                                selectTextAttributModel.Id = Guid.NewGuid();
                                selectTextAttributModel.MaxValue = 0;
                                selectTextAttributModel.MinValue = 0;
                                selectTextAttributModel.Name = string.Empty;
                                selectTextAttributModel.Nr = j;
                                selectTextAttributModel.Organisation = 0;
                                selectTextAttributModel.ParentId = attributModel.Id;
                                selectTextAttributModel.Type = (int)DbAttributType.NOT_DEFINED;
                                selectTextAttributModel.Value = selecttext;

                                retVal.Add(selectTextAttributModel);
                                j++;
                            }
                            break;
                        }
                    case (int)DbAttributType.EMAIL:
                        {
                            attributModel.Type = (int)DbAttributType.EMAIL;
                            List<string> attributSelecttextList = CBComm.Instance.GetAttributeSelectText(nr);
                            int j = 0;
                            foreach (var selecttext in attributSelecttextList)
                            {
                                var selectTextAttributModel = new DbAttributModel();

                                selectTextAttributModel.Id = Guid.NewGuid();
                                selectTextAttributModel.MaxValue = 0;
                                selectTextAttributModel.MinValue = 0;
                                selectTextAttributModel.Name = string.Empty;
                                selectTextAttributModel.Nr = j;
                                selectTextAttributModel.Organisation = 0;
                                selectTextAttributModel.ParentId = attributModel.Id;
                                selectTextAttributModel.Type = (int)DbAttributType.NOT_DEFINED;
                                selectTextAttributModel.Value = selecttext;

                                retVal.Add(selectTextAttributModel);
                                j++;
                            }
                            break;
                        }
                    default:
                        break;
                }
                retVal.Add(attributModel);
            }
            return retVal;
        }

        //Read parameter from CheckBox
        private static List<DbParameterModel> ReadParameterFromCheckBox(bool ignoreAttributeRead)
        {
            
            int length = 0;
            var parameter = new List<DbParameterModel>();
            // ReadParameters returns a native buffer and an entry count. The buffer must be
            // returned through FreeBuffer, which the finally does even if a database or language
            // lookup throws.
            var parameterList = CBComm.Instance.ReadParameters(out length);

            try
            {
                // Database definitions supply default and organisation values. A parameter with no
                // database entry keeps the model's own defaults for these fields.
                var searchParameterList = DbInterface.GetParameterList(PARGROUP.ALL);

                // Numbers start at 1 and stop before length. Each number is queried, and a false
                // return from GetParameter skips that number.
                for (int i = 1; i < length; i++)
                {
                    DbParameterModel parameterModel = new DbParameterModel();
                    parameterModel.ParameterNr = i;

                    ushort value;
                    ushort min;
                    ushort max;
                    ushort attr;
                    if (CBComm.Instance.GetParameter(parameterList, parameterModel.ParameterNr, ignoreAttributeRead, out value, out min, out max, out attr))
                    {
                        parameterModel.Value = (short)value;
                        parameterModel.MinValue = (short)min;
                        parameterModel.MaxValue = (short)max;
                        parameterModel.Attribut = (short)attr;
                        // Language keys use the number padded to three digits, so parameter 7
                        // looks up 'Parameter007' and 'ParameterDescr007'.
                        parameterModel.Name = CbLanguage.CbLanguage.GetText("Parameter" + parameterModel.ParameterNr.ToString("000"));
                        parameterModel.Description = CbLanguage.CbLanguage.GetText("ParameterDescr" + parameterModel.ParameterNr.ToString("000"));

                        var par = searchParameterList.FirstOrDefault(f => f.ParameterNr == parameterModel.ParameterNr);
                        if (par != null)
                        {
                            parameterModel.DefaultValue = par.DefaultValue;
                            parameterModel.OrganisationValue = par.OrganisationValue;
                            parameterModel.OrganisationValue2 = par.OrganisationValue2;
                            parameterModel.OrganisationValue3 = par.OrganisationValue3;
                            parameterModel.ParameterGroup = par.ParameterGroup;
                        }

                        // A parameter is kept when its attribute is RANGE or the caller asked to
                        // ignore attributes, and then only if its attribute is neither TIMEDIALOG
                        // nor READONLY and its number is not 84. With ignoreAttributeRead false,
                        // any non-RANGE parameter is dropped.
                        if (parameterModel.Attribut == (int)DbAttribut.RANGE | ignoreAttributeRead)
                        {
                            if (parameterModel.Attribut != (int)DbAttribut.TIMEDIALOG && parameterModel.Attribut != (int)DbAttribut.READONLY && parameterModel.ParameterNr != 84)
                            {
                                parameter.Add(parameterModel);
                            }
                        }
                    }
                }
            }
            finally
            {
                CBComm.Instance.FreeBuffer(parameterList);
            }

            return parameter;
        }

        /// <summary>
        /// Target of asyncOp.Post, so it runs in the caller's captured context. The object passed
        /// in is the exception caught in ProcessDataCommSync.
        /// </summary>
        private static void PostException(object ex)
        {
            EvteNex.ErrorHandler.ShowException((Exception)ex);
        }

        //asynchron complete operation method
        private static void ProcessDataCommCallback(object eventArgs)
        {
            // Runs in the captured context. The event is raised with a null sender and the args
            // carrying RequestId, Result and HasError.
            if (ProcessDataComm_CompletedEvent != null)
                ProcessDataComm_CompletedEvent(null, (ProcessDataComm_EventArgs)eventArgs);
        }

        //prozess checkbox info's from CheckBox
        private static DbCheckBoxModel GetCheckBoxInfo()
        {
            string fwVersion = string.Empty;

            DbCheckBoxModel checkBox = new DbCheckBoxModel();
            checkBox.Name = CBComm.Instance.ReadFName();

            fwVersion = CBComm.Instance.GetFwVersion();

            // Normalizes the firmware text so ParseProtocolLines can build a System.Version from
            // it. The letters v and V are dropped and x and X become 9, so 'V1.2.x' becomes
            // '1.2.9'.
            fwVersion = fwVersion.Replace("v", string.Empty);
            fwVersion = fwVersion.Replace("V", string.Empty);
            fwVersion = fwVersion.Replace("x", "9");
            fwVersion = fwVersion.Replace("X", "9");

            checkBox.FwVersion = fwVersion;
            checkBox.LastConnect = DateTime.Now;
            checkBox.SerialNr = CBComm.Instance.GetSerNr();

            return checkBox;
        }

        //disconnect CheckBox
        private static void Disconnect()
        {
            // Static counterpart of CbDisconnect that also clears _checkBox, which makes the next
            // ProcessDataCommSync call reconnect. It leaves IsConnected and its events untouched.
            CBComm.Instance.DisConnect();
            _checkBox = null;
        }

        //connect CheckBox
        private static DbCheckBoxModel Connect()
        {
            string parList = string.Empty;

            try
            {
                //first prozess connection to usb device
                string checkBoxPortname;
                int port = 0;

                // First tries to locate the port from the two fixed identifiers passed to
                // FindComPortByVidPid. A null result falls back to probing every serial port.
                checkBoxPortname = CommInterface.FindComPortByVidPid(49745, 5893);

                if (checkBoxPortname == null)
                {

                    List<string> portlist = new List<string>(SerialPort.GetPortNames());
                    if (portlist.Count == 0)
                        return null;
                    // The last successful port, kept in application settings, is moved to the
                    // front so it is probed first.
                    if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastComPort) && portlist.Contains(Properties.Settings.Default.LastComPort))
                    {
                        portlist.Remove(Properties.Settings.Default.LastComPort);
                        portlist.Insert(0, Properties.Settings.Default.LastComPort);
                    }

                    foreach (var item in portlist)
                    {
                        try
                        {
                            // Port names become numbers by stripping 'COM', so 'COM7' gives 7. A
                            // name that is not 'COM' followed by digits throws FormatException,
                            // which the CBCommException handlers here do not catch.
                            port = int.Parse(item.Replace("COM", string.Empty));
                            Progress.Instance?.Show(string.Format(CbLanguage.CbLanguage.GetText("InfoStatusMsgConnectPort"), port));
                            // A probe that connects breaks out with the port name. A
                            // CBCommException falls through to Disconnect, so each next port is
                            // tried from a closed library state.
                            CBComm.Instance.Connect(port);
                            checkBoxPortname = item;
                            break;
                        }
                        catch (CBCommException)
                        {
                        }
                        Disconnect();
                    }
                }
                // When no port responds, this returns null without touching settings or the
                // database.
                if (checkBoxPortname == null)
                    return null;

                //connect
                port = int.Parse(checkBoxPortname.Replace("COM", string.Empty));

                log.InfoFormat("Trying to connect using port {0}", port);
                Progress.Instance?.Show(string.Format(CbLanguage.CbLanguage.GetText("InfoStatusMsgConnectPort"), port));

                // Connects again on the chosen port, even after a successful probe, and sends
                // ConfirmReadOut before any device data is queried.
                CBComm.Instance.Connect(port);

                CBComm.Instance.ConfirmReadOut();

                // Only a fully successful connect reaches this save, so LastComPort is updated
                // only for a port that answered.
                Properties.Settings.Default.LastComPort = checkBoxPortname;
                Properties.Settings.Default.Save();


                ////write checkbox data to database
                var retVal = GetCheckBoxInfo();

                // The device is recorded in the database on every successful connect. Callers then
                // store the returned model as _checkBox.
                DbInterface.AddCheckBox(retVal, true);

                return retVal;
            }
            catch (CBCommException comex)
            {
                // Only CBCommException is handled here: it is logged and the method returns null.
                // Other exception types propagate to the caller.
                parList += comex.ToString();
                log.Info("error connecting", comex);
            }
            finally
            {
                Progress.Instance?.Close();
            }

            return null;
        }

        //Parse protocol string from CheckBox
        public static List<DbProtocolModel> ParseProtocolString(string data, DbCheckBoxModel checkBox, List<DbParameterModel> parameterList, List<DbAttributModel> attributList)
        {
            //only if we have data to parse
            if (data.Length == 0)
                return new List<DbProtocolModel>();

            //remove all linebreak
            data = data.Replace("\n", string.Empty);

            //is it a new protocol operation?
            string[] lines = data.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
            // After \n is removed, the first \r-separated line is the field header that
            // ParseProtocolDefinitions reads; every other line is one protocol row.
            string definitionLine = lines[0];
            // Replace removes the header text wherever it occurs. The remainder is then split
            // again on \r, with empty entries dropped.
            data = data.Replace(lines[0], string.Empty);
            lines = data.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);

            // The raw rows are stored together with a map from parameter number to value.
            // ToDictionary needs unique numbers, and ReadParameterFromCheckBox emits each number
            // at most once.
            DbInterface.AddRowProtocols(lines, checkBox, parameterList.ToDictionary(f => f.ParameterNr, f => f.Value));

            // Produces one parsed entry per row, including rows flagged invalid. CreateProtocol
            // later drops every duty that contains an invalid row.
            ParsedProtocolRows[] protocolRows = ParseProtocolLines(checkBox, lines, definitionLine);
            if (protocolRows.Any())
                return CreateProtocol(protocolRows, parameterList, attributList);
            else
                return new List<DbProtocolModel>();
        }

        //convert protocol model to export protocol model
        private static List<CbExportProtocolModel> CreateCbExportProtocol(List<DbProtocolModel> protocolList)
        {
            List<CbExportProtocolModel> returnList = new List<CbExportProtocolModel>();
            foreach (var item in protocolList)
            {
                CbExportProtocolModel model = new CbExportProtocolModel();
                model.StartDateTime = item.StartTime;
                model.EndDateTime = item.EndTime;
                model.DutyNr = item.DutyNr;
                model.CheckBoxName = item.CheckBoxName;
                model.SerialNr = item.SerialNr;
                model.TeamList = new List<CbExportTeamModel>();

                foreach (var subItem in item.Squad)
                {
                    CbExportTeamModel model_2 = new CbExportTeamModel();
                    model_2.DutyTime = subItem.DutyTime;
                    model_2.OnDutyTimeSec = subItem.OnDutyTimeSec;
                    model_2.Pressure = subItem.Pressure;
                    model_2.PressureUnit = subItem.PressureUnitInteger;
                    model_2.StandByTimeSec = subItem.StandByTimeSec;
                    model_2.TeamNr = subItem.TeamNr;
                    model_2.TeamType = subItem.TeamType;
                    model_2.TallyList = new List<CbExportTally>();
                    model_2.ActionList = new List<CbExportAction>();

                    // Tallies get MemberId 1, 2, 3 and so on by position. TallyNameList must be at
                    // least as long as TallyNrList, which GetTeamData ensures by adding to both
                    // together.
                    for (int i = 0; i < subItem.TallyNrList.Count(); i++)
                    {
                        CbExportTally export_2 = new CbExportTally();
                        export_2.SerialNr = subItem.TallyNrList[i];
                        export_2.Name = subItem.TallyNameList[i];
                        export_2.MemberId = i+1;
                        model_2.TallyList.Add(export_2);
                    }

                    foreach (var action in subItem.Actions)
                    {
                        // ConvertActionList returns null for actions with no export mapping, and
                        // those actions are dropped here.
                        var exportAction = ConvertActionList(action, subItem);
                        if (exportAction != null)
                            model_2.ActionList.Add(exportAction);
                    }

                    // After dropping, ViewOrder is renumbered 1..n in the order of the original
                    // Index, which closes the gaps left by dropped actions. For example, Indexes
                    // 1, 2, 4 become 1, 2, 3.
                    int viewOrder = 1;
                    foreach (var action in model_2.ActionList.OrderBy(f => f.ViewOrder))
                    {
                        action.ViewOrder = viewOrder;
                        viewOrder++;
                    }
                    model.TeamList.Add(model_2);
                }
                returnList.Add(model);
            }

            return returnList;
        }

        //convert protocol model to export action model
        private static CbExportAction ConvertActionList(DbActionModel action, DbTeamModel team)
        {
            // ViewOrder starts as the action's Index and MemberId as its parsed member id; the
            // switches below may change them.
            CbExportAction exportAction = new CbExportAction();
            exportAction.DateTime = action.Time;
            exportAction.ViewOrder = action.Index;
            exportAction.MemberId = action.MemberId;
            // First maps the action code. A code not listed here leaves Action at 0.
            switch (action.Action)
            {
                case (int)DbActions.BeltInSet:
                    exportAction.Action = Actions.TEAM_START_BELT_IN;
                    break;
                case (int)DbActions.BeltInReset:
                    exportAction.Action = Actions.TEAM_END_BELT_IN;
                    break;
                case (int)DbActions.BeltOutSet:
                    exportAction.Action = Actions.TEAM_START_BELT_OUT;
                    break;
                case (int)DbActions.BeltOutReset:
                    exportAction.Action = Actions.TEAM_END_BELT_OUT;
                    break;
                case (int)DbActions.Alarm:
                    exportAction.Action = Actions.TEAM_ALARM;
                    break;
                case (int)DbActions.OpenRespSet:
                    exportAction.Action = Actions.OPEN_RESP;
                    break;
                case (int)DbActions.MotionAlarm:
                    exportAction.Action = Actions.MOTION_ALARM;
                    break;
                case (int)DbActions.RemoteAlarm:
                    exportAction.Action = Actions.REMOTE_ALARM;
                    break;
                case (int)DbActions.AfterProcess:
                    exportAction.Action = Actions.AFTER_PROCESS;
                    break;
                case (int)DbActions.EmergencyAlarm:
                    exportAction.Action = Actions.EMERGENCY_ALARM;
                    break;
            }

            // Next, a listed info type overrides Action and sets Value. AddActions fills Info only
            // when the action code is 0, so usually only one of the two switches assigns.
            switch (action.Info)
            {
                case (int)DbInfoType.COD_DATA:
                    exportAction.Action = Actions.NEW_ONDUTYDURATION;
                    // The stored value is offset by 128, so an InfoValue of 158 exports as '30'.
                    exportAction.Value = (action.InfoValue - 128).ToString(CultureInfo.InvariantCulture);
                    break;
                case (int)DbInfoType.PRESSURE:
                    exportAction.Action = Actions.PRESSURE;
                    // Pressure values carry their unit as text, looked up under 'Common' plus the
                    // team's PressureUnit.
                    exportAction.Value = string.Format("{0} {1}",
                                                        action.InfoValue,
                                                        CbLanguage.CbLanguage.GetText("Common" + team.PressureUnit));
                    break;
                case (int)DbInfoType.CBX_PRES:
                    exportAction.Action = Actions.PRESSURE;
                    exportAction.Value = string.Format("{0} {1}",
                                                        action.InfoValue,
                                                        CbLanguage.CbLanguage.GetText("Common" + team.PressureUnit));
                    break;
                case (int)DbInfoType.BATTERIE_LEVEL:
                    {
                        exportAction.Action = Actions.BATTERIE_LEVEL;
                        // The value is written as four lowercase hex digits. The low byte becomes
                        // BAT1 and the high byte BAT2, so 23100 (0x5A3C) gives
                        // 'BAT1=3c%;BAT2=5a%'. The digits are inserted as hex text, not converted
                        // to decimal.
                        var batteryLevel = Convert.ToString(action.InfoValue, 16).PadLeft(4, '0');
                        exportAction.Value = string.Format("BAT1={0}%;BAT2={1}%", batteryLevel.Substring(2, 2), batteryLevel.Substring(0, 2));
                        break;
                    }
                case (int)DbInfoType.BATTERIE_LEVEL_RELOAD:
                    exportAction.Action = Actions.CONVERTED_BATTERIE_LEVEL;
                    exportAction.MemberId = action.MemberId;
                    exportAction.Value = action.InfoValue.ToString(CultureInfo.InvariantCulture);
                    break;
                case (int)DbInfoType.LED_TIME:
                    exportAction.Action = Actions.CONVERTED_LED_TIME;
                    exportAction.MemberId = action.MemberId;
                    exportAction.Value = action.InfoValue.ToString(CultureInfo.InvariantCulture);
                    break;
                case (int)DbInfoType.PRES_DROP:
                    exportAction.Action = Actions.PRESSURE;
                    // Keeps the low 14 bits, dropping the two unit bits that GetTeamData decodes.
                    var pressure = action.InfoValue & 0x3FFF;
                    exportAction.Value = string.Format("{0} {1}",
                                                        pressure,
                                                        CbLanguage.CbLanguage.GetText("Common" + team.PressureUnit));
                    break;
                case (int)DbInfoType.PRES_DROP_TALLY:
                    exportAction.Action = Actions.PRES_DROP_TALLY;
                    // The low byte is the member and bits 8 to 21 are the pressure. For example,
                    // 0xC803 gives MemberId 3 and pressure 200 (0xC8).
                    exportAction.MemberId = (action.InfoValue & 0xFF);
                    pressure = (action.InfoValue >> 8) & 0x3FFF;
                    exportAction.Value = string.Format("{0} {1}",
                                                        pressure,
                                                        CbLanguage.CbLanguage.GetText("Common" + team.PressureUnit));
                    break;
                case (int)DbInfoType.BATTERIE_CHANGE:
                    // Battery changes and unlisted info types set nothing, so such an action
                    // returns null unless its action code was mapped.
                    break;
                default: break;
            }
            // An Action of 0 means neither switch assigned an export action, and the caller drops
            // it.
            if (exportAction.Action == 0)
            {
                return null;
            }
            return exportAction;
        }

        //Parse protocol lines
        private static ParsedProtocolRows[] ParseProtocolLines(DbCheckBoxModel checkBox, string[] lines, string pConfigString)
        {
            // Same length and order as lines; each slot gets a row whether or not parsing it
            // succeeds.
            var returnValue = new ParsedProtocolRows[lines.Count()];
            var cbDefinition = ParseProtocolDefinitions(pConfigString);
            for (int i = 0; i < lines.Count(); i++)
            {
                var ppRows = new ParsedProtocolRows();
                // Built from the stored firmware text before the try. A string that System.Version
                // cannot parse therefore throws out of this method instead of invalidating a
                // single row.
                Version fwVersion = new Version(checkBox.FwVersion.Replace("V", string.Empty));

                try
                {
                    var row = lines[i];

                    // Consumes the row from the front: each known field takes its configured
                    // width, and then that width plus one separator character is removed. For
                    // ESZNR of width 4 and a row starting '0012;03', DutyNr becomes 12 and parsing
                    // continues at '03'. An unrecognized name hits continue, which skips the
                    // Remove, so its width is not consumed.
                    foreach (var definitionItem in cbDefinition)
                    {
                        switch (definitionItem.Key)
                        {
                            case "ESZNR":
                                ppRows.DutyNr = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "TRPNR":
                                ppRows.SquadNr = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "ESZZ":
                                ppRows.DutyTime = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "MANZ":
                                ppRows.SquadCount = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "ESZD":
                                var eszDate = row.Substring(0, definitionItem.Value);
                                // The six digits are read as a two-digit year plus 2000, then the
                                // month, then the day.
                                ppRows.DutyDate = new DateTime(int.Parse(eszDate.Substring(0, 2)) + 2000,
                                                                    int.Parse(eszDate.Substring(2, 2)),
                                                                    int.Parse(eszDate.Substring(4, 2)));
                                break;
                            // S1 to S6 and M1 to M6 append in header order. TallyNrList and
                            // MemberNamesList are therefore index-aligned only when the header
                            // pairs them in the same order.
                            case "S1":
                                ppRows.TallyNrList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "M1":
                                ppRows.MemberNamesList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "S2":
                                ppRows.TallyNrList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "M2":
                                ppRows.MemberNamesList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "S3":
                                ppRows.TallyNrList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "M3":
                                ppRows.MemberNamesList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "S4":
                                ppRows.TallyNrList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "M4":
                                ppRows.MemberNamesList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "S5":
                                ppRows.TallyNrList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "M5":
                                ppRows.MemberNamesList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "S6":
                                ppRows.TallyNrList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "M6":
                                ppRows.MemberNamesList.Add(row.Substring(0, definitionItem.Value));
                                break;
                            case "EXTINF":
                                ppRows.ExtInfo = row.Substring(0, definitionItem.Value);
                                break;
                            case "AKTZ":
                                ppRows.ActionTime = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "AKTION":
                                ppRows.Action = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "INFOTYP":
                                ppRows.InfoType = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "INFO":
                                ppRows.Info = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            case "MEMBER_ID":
                                ppRows.Member_Id = int.Parse(row.Substring(0, definitionItem.Value));
                                break;
                            default:
                                continue;
                        }
                        row = row.Remove(0, definitionItem.Value + 1);
                    }
                    ppRows.FirmwareVersion = fwVersion;
                    ppRows.SerialNr = checkBox.SerialNr;
                    ppRows.IsValid = true;
                }
                catch (Exception)
                {
                    // Any exception, such as a short row, non-numeric text or an invalid date,
                    // marks this row invalid while parsing moves on to the next row. Fields read
                    // before the failure stay set.
                    ppRows.IsValid = false;
                }
                returnValue[i] = ppRows;
            }

            return returnValue;
        }

        //filter protocol lines by duty nr
        private static ParsedProtocolRows[] GetProtocolRowsByDutyNr(int dutyNr, ParsedProtocolRows[] rows)
        {
            // Returns only the first contiguous run of rows with dutyNr, stopping at the first
            // different number after a match. Rows are not reordered, so the device's row order
            // decides which rows form a duty.
            List<ParsedProtocolRows> retVal = new List<ParsedProtocolRows>();

            bool itemFinded = false;
            for (int i = 0; i < rows.Count(); i++)
            {
                if (rows[i].DutyNr == dutyNr)
                {
                    itemFinded = true;
                    retVal.Add(rows[i]);
                }
                else if (itemFinded == true)
                {
                    return retVal.ToArray();
                }
            }
            return retVal.ToArray();
        }

        //convert parsed protocol to output combine protocol model
        private static List<DbProtocolModel> CreateProtocol(ParsedProtocolRows[] protocolRows, List<DbParameterModel> parameterList, List<DbAttributModel> attributList)
        {
            List<DbProtocolModel> protocolList = new List<DbProtocolModel>();
            List<DbTallyModel> tallyList = new List<DbTallyModel>();
            List<DbCheckBoxModel> checkBoxList = DbInterface.GetCheckBoxList();

            List<int> eszListNr = new List<int>();
            // Builds the distinct duty numbers in ascending order. After sorting, equal numbers
            // are adjacent, so comparing with the last number added is enough.
            foreach (var item in protocolRows.OrderBy(f => f.DutyNr))
            {
                if (eszListNr.LastOrDefault() != item.DutyNr)
                    eszListNr.Add(item.DutyNr);
            }

            int i = -1;
            while (++i < eszListNr.Count())
            {
                int dutyNr = eszListNr[i];

                ParsedProtocolRows[] ppRows = GetProtocolRowsByDutyNr(dutyNr, protocolRows);

                // A duty with any invalid row is skipped entirely, and a warning naming its duty
                // number is shown.
                if (ppRows.Any(f => f.IsValid == false))
                {
                    ppRows = null;
                    EvteNex.ErrorHandler.ShowException(string.Format(CbLanguage.CbLanguage.GetText("WarnInvalidProtocolData"), dutyNr));
                    continue;
                }
                var firstEntry = ppRows[0];
                var lastEntry = ppRows[ppRows.Count() - 1];
                if (firstEntry == null || lastEntry == null)
                {
                    continue;
                }

                DbProtocolModel protocol = new DbProtocolModel();
                protocol.Id = Guid.NewGuid();
                // Start and end are the duty date plus the first and last rows' action times in
                // seconds. If the first action time exceeds the last on the same date, the end
                // moves one day later: first 86000 s and last 400 s give an end 400 s after the
                // next midnight.
                protocol.StartTime = firstEntry.DutyDate.AddSeconds(firstEntry.ActionTime);
                protocol.EndTime = lastEntry.DutyDate.AddSeconds(lastEntry.ActionTime);
                protocol.DutyNr = firstEntry.DutyNr.ToString(CultureInfo.InvariantCulture);
                protocol.SerialNr = firstEntry.SerialNr;

                ////if end time smaller as start time increment to new day
                if (((firstEntry.ActionTime - lastEntry.ActionTime) > 0) && (firstEntry.DutyDate.Date == lastEntry.DutyDate.Date))
                    protocol.EndTime = protocol.EndTime.AddDays(1);

                // The name comes from the stored device record with the same serial number. When
                // none matches, CheckBoxName stays unset.
                var checkBox = checkBoxList.FirstOrDefault(f => f.SerialNr == firstEntry.SerialNr);
                if (checkBox != null)
                    protocol.CheckBoxName = checkBox.Name;

                //Set canceled flag
                protocol.IsCanceled = ppRows.FirstOrDefault(f => f.Action == (int)DbActions.Alarm) != null;

                // GetTeamData splits the duty's rows into teams. tallyList collects distinct
                // tallies across all duties in this call.
                foreach (var item in GetTeamData(ppRows, protocol.Id, parameterList, tallyList, attributList))
                {
                    protocol.Squad.Add(item);
                }

                protocolList.Add(protocol);
            }
            return protocolList;
        }

        //read team data from protocol rows
        private static List<DbTeamModel> GetTeamData(ParsedProtocolRows[] ppRows, Guid protocolId, List<DbParameterModel> parameterList, List<DbTallyModel> tallyList, List<DbAttributModel> attributList)
        {
            List<DbTeamModel> teamList = new List<DbTeamModel>();
            List<int> squadFilter = new List<int>();
            foreach (var row in ppRows)
            {
                // One team per distinct SquadNr, built from the first row that carries that
                // number. Later rows of the squad contribute only actions and tallies through
                // filteredRows.
                if (!squadFilter.Contains(row.SquadNr))
                {
                    DbTeamModel team = new DbTeamModel();
                    team.ProtocolId = protocolId;
                    squadFilter.Add(row.SquadNr);
                    //Set TeamType
                    if (Utils.IsBitSet(byte.Parse(row.ExtInfo.Remove(2, 4)), (int)ByteMasks.RIT_MODE_MASK))
                    {
                        // ExtInfo must have at least six characters. Its first two, read as a
                        // decimal byte, hold flag bits, and the text from index 5 on selects the
                        // pressure source; for '050001' the byte is 5 and the flag is 1. When both
                        // mode bits are set, TAG_GENERATION wins because it is assigned second.
                        team.TeamType = (int)eRMT_Team_Type.MULTI;
                    }
                    if (Utils.IsBitSet(byte.Parse(row.ExtInfo.Remove(2, 4)), (int)ByteMasks.UNIFIED_LOGOUT_MASK))
                    {
                        team.TeamType = (int)eRMT_Team_Type.TAG_GENERATION;
                    }
                        
                    foreach (var item in row.TallyNrList)
                    {
                        // '00000000' marks an empty tally slot and is skipped. The name is found
                        // by the first index of that serial in TallyNrList, so a repeated serial
                        // always gets the name at its first occurrence.
                        if (item != "00000000")
                        {
                            //correct addresing for Tally names order
                            team.TallyNrList.Add(item);
                            team.TallyNameList.Add(row.MemberNamesList[row.TallyNrList.IndexOf(item)]);
                        }
                    }

                    var filteredRows = ppRows.Where(f => f.SquadNr == row.SquadNr);
                    AddTallies(tallyList, team, filteredRows);
                    team.TeamNr = row.SquadNr;

                    // Actions must exist before the pressure and duty-time steps below, because
                    // they search team.Actions.
                    AddActions(row, team, filteredRows, attributList);

                    team.DutyTime = row.DutyTime;

                    // Flag 1 means the pressure comes from a PRES_FINAL action. Its low 14 bits
                    // are the value and its top two bits the unit, so 0x40C8 gives 200 PSI.
                    // CBX_PRES actions are then removed. First() throws when no PRES_FINAL action
                    // exists.
                    if (int.Parse(row.ExtInfo.Remove(0, 5)) == 1)
                    {
                        var pressureAction = team.Actions.Where(f => f.Info == (int)DbInfoType.PRES_FINAL).First();
                        team.Pressure = pressureAction.InfoValue & 0x3FFF;
                        switch (pressureAction.InfoValue & 0xC000)
                        {
                            //PRES_BAR        0x0000  //Die letzten beiden bits werden genutzt um die Einheiten des Drucks zu übergeben
                            case 0x0000:
                                team.PressureUnit = PRESSURE_UNIT.BAR;
                                break;
                            //PRES_PSI        0x4000  //Die letzten beiden bits werden genutzt um die Einheiten des Drucks zu übergeben
                            case 0x4000:
                                team.PressureUnit = PRESSURE_UNIT.PSI;
                                break;
                            //PRES_PERCENT    0x8000  //Die letzten beiden bits werden genutzt um die Einheiten des Drucks zu übergeben
                            case 0x8000:
                                team.PressureUnit = PRESSURE_UNIT.PERCENT;
                                break;
                        }
                        team.Actions.Where(f => f.Info == (int)DbInfoType.CBX_PRES).ToList().ForEach(f => team.Actions.Remove(f));
                    }
                    else
                    {
                        //get team pressure
                        team.Pressure = GetPressure(parameterList, row);
                        //get team pressure unit
                        team.PressureUnit = GetPressureUnit(parameterList, team);
                        //get current pressure values
                        CalcTeamPressure(parameterList, row, team);
                    }

                    //calculate team time
                    teamList.Add(GetOnDutyTime(team));
                }
            }
            return teamList;
        }

        //get pressure unit for parameter depent pressure unit
        private static PRESSURE_UNIT GetPressureUnit(List<DbParameterModel> parameterList, DbTeamModel team)
        {
            // Percent mode takes precedence. Otherwise PRESUNIT 0 gives BAR, 1 gives PSI, a
            // missing PRESUNIT gives BAR, and any other value falls through to NONE.
            if (IsPercentMode(team, parameterList))	//Prozentmodus
            {
                return PRESSURE_UNIT.PERCENT;
            }
            else
            {
                var unitPar = parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESUNIT).FirstOrDefault();
                if (unitPar != null)
                {
                    switch (unitPar.Value)
                    {
                        case 0:	//Bar
                            return PRESSURE_UNIT.BAR;
                        case 1:	//psi
                            return PRESSURE_UNIT.PSI;
                        default: break;
                    }
                }
                else
                    return PRESSURE_UNIT.BAR;
            }
            return PRESSURE_UNIT.NONE;
        }

        //add tallies from protocol
        private static void AddTallies(List<DbTallyModel> tallyList, DbTeamModel team, IEnumerable<ParsedProtocolRows> rows)
        {
            // Reads tallies only from the squad's first row. Empty '00000000' slots are skipped,
            // and a serial already in tallyList is not added again, so the first name seen for a
            // serial is kept.
            List<string> serialNrList = rows.First().TallyNrList;
            for (int i = 0; i < serialNrList.Count(); i++)
            {
                if (serialNrList[i].Contains("00000000"))
                    continue;
                var tModel = new DbTallyModel();
                tModel.SerialNr = serialNrList[i];
                tModel.Name = rows.First().MemberNamesList[i];
                if (tallyList.FirstOrDefault(f => f.SerialNr == tModel.SerialNr) == null)
                {
                    tallyList.Add(tModel);
                }
            }
        }

        //add actions for team to model
        private static void AddActions(ParsedProtocolRows row, DbTeamModel team, IEnumerable<ParsedProtocolRows> rows, List<DbAttributModel> attributList)
        {
            // time carries over between rows. A row with ActionTime 0 reuses the previous row's
            // time, and before any positive ActionTime it stays default(DateTime).
            DateTime time = new DateTime();
            int index = 0;
            int j = 1;
            foreach (var item in rows)
            {
                DbActionModel action = new DbActionModel();
                action.TeamId = team.Id;
                if (item.ActionTime > 0)
                    time = row.DutyDate.AddSeconds((double)item.ActionTime);

                // A nonzero action code takes precedence; only rows without one record the info
                // type and its value.
                if (item.Action != 0)
                    action.Action = item.Action; //haendling of FF  .. set belt out set belt in
                else if (item.InfoType != 0)
                {
                    action.Info = item.InfoType;
                    action.InfoValue = item.Info;
                }

                // PARAM_CH packs the attribute number in the low byte and the new value, as a
                // signed byte, in the next byte: 0x0205 (517) means attribute 5, value 2. A NUMBER
                // attribute appends '517=2;'. Other types look up the child whose Nr equals the
                // value and append '517=text=parentName;'. An unmatched attribute or child adds
                // nothing.
                if (action.Info == (int)DbInfoType.PARAM_CH)
                {
                    var attributId = action.InfoValue & 0xFF;
                    sbyte value = (sbyte)((action.InfoValue & 0xFF00) >> 8);
                    var attribut = attributList.FirstOrDefault(f => f.Nr == attributId && f.ParentId == Guid.Empty);

                    if (attribut != null)
                    {
                        if (attribut.Type == (int)DbAttributType.NUMBER)
                        {
                            action.CustomReportText += string.Format("{0}={1};", action.InfoValue, value);
                        }
                        else
                        {
                            DbAttributModel attResult = attributList.FirstOrDefault(f => f.ParentId == attribut.Id && f.Nr == (int)value);
                            if (attResult != null)
                            {
                                var parentName = attributList.FirstOrDefault(f => f.Id == attResult.ParentId);
                                if (parentName != null)
                                {
                                    action.CustomReportText += string.Format("{0}={1}={2};", action.InfoValue, attResult.Value, parentName.Name);
                                }
                                else
                                {
                                    action.CustomReportText += string.Format("{0}={1};", action.InfoValue, attResult.Value);
                                }
                            }
                        }
                    }
                }
                action.Time = time;
                action.MemberId = item.Member_Id;
                // Index numbers the team's actions 1, 2, 3 and so on in row order;
                // CreateCbExportProtocol later renumbers ViewOrder by it.
                action.Index = j;
                j++;
                team.Actions.Add(action);
                index++;
            }
        }

        //calculate on duty time
        private static DbTeamModel GetOnDutyTime(DbTeamModel team)
        {
            //initialize actions
            DateTime lastActionTime = team.Actions.First().Time;
            // Walks the actions in order and adds each gap since the previous action to on-duty or
            // stand-by time, depending on the state set by the previous action. For example,
            // BeltInSet at 10:00, BeltInReset at 10:20 and BeltOutReset at 10:30 give 1200 s on
            // duty and 600 s stand-by. The list is never empty here, because each squad row adds
            // one action.
            TimeSpan onDutyTime = new TimeSpan();
            TimeSpan standByTime = new TimeSpan();
            bool isOnDuty = false;
            bool isStandBy = false;

            for (int i = 0; i < team.Actions.Count(); i++)
            {
                TimeSpan diffTime = team.Actions.ToArray()[i].Time.Subtract(lastActionTime);

                // A negative gap is treated as a midnight crossing: 23:50 to 00:10 gives minus 23
                // h 40 min, plus 24 h, which is 20 minutes.
                if (diffTime.TotalSeconds < 0)
                    //add 24h for day change
                    diffTime = diffTime.Add(new TimeSpan(24, 0, 0));

                if (isOnDuty)
                    onDutyTime = onDutyTime.Add(diffTime);

                if (isStandBy)
                    standByTime = standByTime.Add(diffTime);

                switch (team.Actions.ToArray()[i].Action)
                {
                    case (int)DbActions.BeltInSet:
                    case (int)DbActions.MotionAlarm:
                    case (int)DbActions.RemoteAlarm:
                        isOnDuty = true;
                        isStandBy = false;
                        break;
                    case (int)DbActions.BeltInReset:
                        isStandBy = true;
                        isOnDuty = false;
                        break;
                    // Totals are stored at each BeltOutReset or Alarm, and the latest one wins.
                    // With neither action present, OnDutyTimeSec and StandByTimeSec keep their
                    // previous values.
                    case (int)DbActions.BeltOutReset:
                    case (int)DbActions.Alarm:
                        team.OnDutyTimeSec = (int)onDutyTime.TotalSeconds;
                        team.StandByTimeSec = (int)standByTime.TotalSeconds;
                        break;
                    default:
                        break;
                }
                lastActionTime = team.Actions.ToArray()[i].Time;
            }
            return team;
        }

        //get pressure value from protocol
        private static int GetPressure(List<DbParameterModel> parameterList, ParsedProtocolRows row)
        {
            // The flag byte comes from the first two characters of ExtInfo. Bit FINAL_X_BAR takes
            // FINALPRESBAR, or 200 when it is absent; bit FINAL_X_PSI takes PRESLIMITPSI, or 300
            // when it is absent. PSI is checked second and wins when both bits are set, and
            // neither bit gives 0.
            byte extInfo = byte.Parse(row.ExtInfo.Remove(2, 4));

            int pressure = 0;
            if(Utils.IsBitSet(extInfo, (int)ByteMasks.FINAL_X_BAR)) //Bit1: final pressure was set over par N 80
            {
                var finalPressureParameter = parameterList.Where(f => f.ParameterNr == (int)DbParameters.FINALPRESBAR).FirstOrDefault();
                if (finalPressureParameter != null)
                    pressure = finalPressureParameter.Value;
                else
                    pressure = 200;
            }
            if (Utils.IsBitSet(extInfo, (int)ByteMasks.FINAL_X_PSI)) //Bit2: final pressure was set over par N 81
            {
                var finalPressureParameter = parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESLIMITPSI).FirstOrDefault();
                if (finalPressureParameter != null)
                    pressure = finalPressureParameter.Value;
                else
                    pressure = 300;
            }
            return pressure;
        }

        //calculate pressure for every action of dutytime
        private static void CalcTeamPressure(List<DbParameterModel> parameterList, ParsedProtocolRows row, DbTeamModel team)
        {
            // Each CBX_PRES action holds an elapsed value. It is scaled linearly from the start
            // value up to the full team pressure (100 in percent mode) over the selected duty time
            // in seconds.
            var startPressureValue = 0;
            var fullPressureValue = team.Pressure;
            int selectedDutyTime = 0;

            // Total seconds over which CBX_PRES values are scaled, chosen by the team's first WER
            // action.
            selectedDutyTime = SelectedDutyTime(team, parameterList);

            var pressures = team.Actions.Where(f => f.Info == (int)DbInfoType.CBX_PRES);
            foreach (var action in pressures)
            {
                // Percent mode uses KALIBRDIR_VOLTSPERSTAT as the start value and 100 as the full
                // value, and that parameter must be present. Otherwise the unit follows PRESUNIT,
                // and the start value comes from EXPANSION_DRAWBACK in drawback mode, or from
                // PRESBELOW (50 when absent).
                if (IsPercentMode(team, parameterList))	//Prozentmodus
                {
                    team.PressureUnit = PRESSURE_UNIT.PERCENT;
                    var parameter = parameterList.Where(f => f.ParameterNr == (int)DbParameters.KALIBRDIR_VOLTSPERSTAT).
                                                    FirstOrDefault();
                    startPressureValue = parameter.Value;
                    
                    // the full value is 100%
                    fullPressureValue = 100;
                }
                else	//Bar und Psi
                {
                    var unitPar = parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESUNIT).FirstOrDefault();
                    if (unitPar != null)
                    {
                        switch (unitPar.Value)
                        {
                            case 0:	//Bar
                                team.PressureUnit = PRESSURE_UNIT.BAR;
                                break;
                            case 1:	//psi
                                team.PressureUnit = PRESSURE_UNIT.PSI;
                                break;
                            default: break;
                        }
                    }
                    else
                        team.PressureUnit = PRESSURE_UNIT.BAR;

                    if (IsDrawBackMode(team, parameterList))	//Wenn Drawback Modus eingestellt ist
                    {
                        startPressureValue = parameterList.
                                                Where(f => f.ParameterNr == (int)DbParameters.EXPANSION_DRAWBACK).FirstOrDefault().Value;
                    }
                    else
                    {
                        var parameter = parameterList.
                                            Where(f => f.ParameterNr == (int)DbParameters.PRESBELOW).FirstOrDefault();
                        if (parameter == null)
                            startPressureValue = 50;
                        else
                            startPressureValue = parameter.Value;
                    }
                }

                //summand = ((fulpressure - startvalue) * actiontime) / pressuretime
                if (selectedDutyTime == 0)
                    action.InfoValue = 0;
                else
                {
                    // Example: with full 300, start 50, an InfoValue of 600 and a duty time of
                    // 1800 s, 250 × 600 / 1800 = 83.33, which rounds to 83; adding 50 gives 133. A
                    // duty time of 0 sets every value to 0 instead.
                    decimal summand = ((decimal)((fullPressureValue - startPressureValue)) * action.InfoValue);
                    summand = summand / selectedDutyTime;
                    // Math.Round on a decimal rounds halves to the even neighbour, so 82.5 becomes
                    // 82 and 83.5 becomes 84.
                    action.InfoValue = (int)(Math.Round(summand) + startPressureValue);
                }
            }
        }

        //get seleced duty time for pressure calculation
        private static int SelectedDutyTime(DbTeamModel team, List<DbParameterModel> parameterList)
        {
            // A value of 1 to 4 in the first WER action picks one of four duration parameters in
            // minutes, converted to seconds by ×60, so 30 minutes gives 1800. Any other value, or
            // no WER action, falls back to PRESBELTOUTEXP. The chosen parameter must be present in
            // parameterList.
            var onDutyTime = team.Actions.Where(f => f.Info == (int)DbInfoType.WER).FirstOrDefault();
            if (onDutyTime != null)
            {
                switch (onDutyTime.InfoValue)
                {
                    case 1:
                        return parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESBELTOUTEXP).FirstOrDefault().Value * 60;
                    case 2:
                        return parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESBELTOUTOB).FirstOrDefault().Value * 60;
                    case 3:
                        return parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESOBEXP).FirstOrDefault().Value * 60;
                    case 4:
                        return parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESOBOB).FirstOrDefault().Value * 60;
                    default:
                        break;
                }
            }
            return parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESBELTOUTEXP).FirstOrDefault().Value * 60;
        }

        //determine need of pressure drawback
        private static bool IsDrawBackMode(DbTeamModel team, List<DbParameterModel> parameterList)
        {
            // Uses the same WER selection as SelectedDutyTime, but each value checks its own
            // DELTA_*_MODE parameter for 1. No WER action, or another value, means no drawback.
            var onDutyTime = team.Actions.Where(f => f.Info == (int)DbInfoType.WER).FirstOrDefault();
            if (onDutyTime != null)
            {
                switch (onDutyTime.InfoValue)
                {
                    case 1://belt out exp
                        if (parameterList.Where(f => f.ParameterNr == (int)DbParameters.DELTA_BELTOUT_EXP_MODE).FirstOrDefault().Value == 1)
                            return true;
                        break;
                    case 2://belt out ob
                        if (parameterList.Where(f => f.ParameterNr == (int)DbParameters.DELTA_BELTOUT_OB_MODE).FirstOrDefault().Value == 1)
                            return true;
                        break;
                    case 3://belt in exp
                        if (parameterList.Where(f => f.ParameterNr == (int)DbParameters.DELTA_BELTIN_EXP_MODE).FirstOrDefault().Value == 1)
                            return true;
                        break;
                    case 4://belt in ob
                        if (parameterList.Where(f => f.ParameterNr == (int)DbParameters.DELTA_BELTIN_OB_MODE).FirstOrDefault().Value == 1)
                            return true;
                        break;
                    default:
                        break;
                }
            }
            return false;
        }

        //determine pressure mode
        private static bool IsPercentMode(DbTeamModel team, List<DbParameterModel> parameterList)
        {
            // Percent mode needs PRESOUTREGMA equal to 1 and the team's first WER action equal to
            // ATS_OB; if either is missing the result is false.
            var parPercentEnable = parameterList.Where(f => f.ParameterNr == (int)DbParameters.PRESOUTREGMA).FirstOrDefault();
            if (parPercentEnable != null && parPercentEnable.Value == 1)
            {
                var onDutyTime = team.Actions.Where(f => f.Info == (int)DbInfoType.WER).FirstOrDefault();
                if (onDutyTime != null && onDutyTime.InfoValue == (int)eRMT_Wer.ATS_OB)
                {
                    return true;
                }
            }
            return false;
        }

        //parse protocol definition from line
        private static Dictionary<string, int> ParseProtocolDefinitions(string line)
        {
            Dictionary<string, int> retVal = new Dictionary<string, int>();
            // Entries are comma-separated, each with three ':'-separated parts: the first is the
            // field name and the third its width, while the middle part is ignored. 'AKTZ:x:5'
            // maps AKTZ to 5. An entry with fewer than three parts throws, and so does a repeated
            // name in Dictionary.Add; both escape ParseProtocolLines, which calls this before its
            // row loop.
            var definitions = line.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var definition in definitions)
            {
                var singleValue = definition.Split(new char[] { ':' });
                retVal.Add(singleValue[0], int.Parse(singleValue[2]));
            }
            return retVal;
        }

        #endregion
    }
}
