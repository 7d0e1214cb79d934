// The UI types are nested in Checkbox20.CbRemote; this and namespace CbRemote (end of file) let
// `using CbRemote;` and `CbRemote.UI...` both resolve.
global using static Checkbox20.CbRemote;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Checkbox20.CbFunctions;
using Checkbox20.Engine;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using NetMQ;
using Syvetra.Tools;

namespace Checkbox20
{
    /// <summary>
    /// Container for the UI remote-control types. It holds the request, view, status and
    /// notification enums and the UI singleton, which turns those ids plus loosely typed arguments
    /// into framed text telegrams for the display side.
    /// </summary>
    internal class CbRemote
    {
        #region Constructor / Destructor

        public CbRemote()
        {

        }

        #endregion Constructor / Destructor

        #region UI Remote Control

        public class Workbench
        {
            #region Constructor / Destructor

            public Workbench()
            {

            }

            #endregion Constructor / Destructor

            public void InitUsb()
            {
            }
        }

        /// <summary>
        /// Request codes form the second field of every telegram. SendRequest prints the numeric
        /// value as two upper-case hex digits, so Set_View becomes "02", Set_MainStatus "03" and
        /// Set_Language "04". GetUiData has one branch for each member; a value outside these three
        /// produces an empty data part.
        /// </summary>
        public enum UiReq
        {
            // View related frames
            Set_View = 0x02,

            // Main status bar related frames
            Set_MainStatus = 0x03,

            // Language supplied frame
            Set_Language = 0x04
        }

        /// <summary>
        /// Sub-types for Set_MainStatus. The member's integer value goes out as TYPE. Values run
        /// implicitly from SignalsStatus = 0 to Header_Idle = 10, with Blank_Screen fixed at 99, so
        /// inserting a member shifts every later number the UI receives. Only SignalsStatus,
        /// Header_Idle, Header_Debug, Header_Register_Troop, Header_Register and Header_Operation
        /// add fields in GetUiData; the other members send TYPE alone.
        /// </summary>
        public enum UiMainStatus
        {
            ///<summary>Sending  main status as telegram.</summary>
            SignalsStatus,

            ///<summary>Update of time or date field supplied.</summary>
            DateTime,

            ///<summary>Setup func key row legend supplied.</summary>
            Footer,

            Header_Register,
            Header_Register_Troop,
            Header_Operation,
            Header_Alarm,
            Header_Unregister,
            Header_Attribute,
            Header_Debug,
            Header_Idle,

            // For unregister mask
            Blank_Screen = 99,
        }

        /// <summary>
        /// View ids. Set_View sends them as view_id, and GetUiData uses them to choose the view's
        /// field set. All values are explicit, and no member has the value 15. Views without a case
        /// in GetUiData, such as LoadAppMask, TransponderUpdate, RemoteView, EulaView and
        /// LowBattery, send only view_id.
        /// </summary>
        public enum UiViewId
        {
            ErrorMask = 0,

            LoadAppMask = 1,

            // Blueline 1
            TroopMemberTargetReached = 2,

            // Blueline 2
            TroopTable = 3,

            Idle = 4,

            Settings = 5,

            // Blueline 3(
            DutyTimeSelect = 6,

            AirCylinderSelect = 7,

            // Blueline 4
            TroopMemberList = 8,

            NotificationForm = 9,

            AlarmForm = 10,

            EditOperation = 11,

            DrawbackForm = 12,

            PressureChange = 13,

            // For unregister mask
            UnregisterToop = 14,

            // Unused (0x0F)
            TroopDetail = 16,

            SelectionMask = 17,

            OperationsMask = 18,

            EditNumeric = 19,

            FirmwareUpdateMask = 20,

            SettingDisplayMask = 21,

            SettingWifiMask = 22,

            SettingLanguageMask = 23,

            SettingTransponderMask = 24,

            TransponderUpdate = 25,

            RemoteView = 26,

            EulaView = 27,

            LowBattery = 28,

            ShutDownMask = 29,

            MemberDetail = 30,

            TransponderReadMask = 31
        }

        /// <summary>
        /// Marked Serializable. Implicit values run from None = 0 to EndCapture = 3. The
        /// PressureChange branch of GetUiData requires its fifth argument to be of this type.
        /// </summary>
        [Serializable]
        internal enum PressureChangeHeaderTextType
        {
            None,

            Standard,

            StartCapture,

            EndCapture
        }

        /// <summary>
        /// Sent by the NotificationForm view as MSG_ID after a cast to int, so DuplicateMember goes
        /// out as "4" and InvalidTimeDetected as "23". All values are explicit and contiguous from
        /// 1.
        /// </summary>
        public enum UiNotificationId
        {
            TroopIsFull = 1,
            TroopNeedMoreMember = 2,
            NotATroopMember = 3,
            DuplicateMember = 4,
            LongDuty = 5,
            SpecialDuty = 6,
            InvalidTransponder = 7,
            UseTransponder = 8,
            CancelOperation = 9,
            G26Transponder = 10,
            FwReboot = 11,
            CancelOperationAck = 12,
            BatterieEmpty = 13,
            UnregisteredMember = 14,
            SafetySquadRequired = 15,
            MaxTroops = 16,
            SelectDutyTimeFirst = 17,
            SelectPressureFirst = 18,
            ABCDuty = 19,
            RevertSafetyTroop = 20,
            NoDutyTimesConfigured = 21,
            ChargeRequestAfterOperation = 22,
            InvalidTimeDetected = 23
        }

        /// <summary>
        /// Sent by the NotificationForm view as TYPE through an int cast, e.g. Warning becomes "2".
        /// </summary>
        public enum UiNotificationType
        {
            Info = 1,
            Warning = 2,
            Error = 3
        }
        /// <summary>
        /// Sent by the NotificationForm view as BUTTONS through an int cast, e.g. YesNo becomes "2"
        /// and Transponder "3".
        /// </summary>
        public enum UiNotificationButtons
        {
            Ok = 1,
            YesNo = 2,
            Transponder = 3
        }

        /// <summary>
        /// Menu entries for the EditOperation view. Each one becomes a MENU_ID field. Values are
        /// implicit from None = 0 to ChangeToNormalTroop = 8, then Tune = 10, EditAttributes = 11,
        /// ShowTroopDetailView = 12 and Back = 20. A member inserted before Tune renumbers the
        /// following implicit entries and changes what the UI receives.
        /// </summary>
        internal enum UiMenuEntries
        {
            None,
            ChangeToStandby,
            ChangeToOperation,
            ChangeToAttack,
            TargetReached,
            ChangeToDrawback,
            SignOut,
            ChangeToSafetyTroop,
            ChangeToNormalTroop,
            Tune = 10,
            EditAttributes,
            ShowTroopDetailView,
            Back = 20
        }

        /// <summary>
        /// Explicit start at 1, so Equipment = 1, Masks = 2 and Attribute = 3.
        /// </summary>
        public enum UiSelectionMaskType
        {
            Equipment = 1,
            Masks,
            Attribute
        }

        /// <summary>
        /// Process-wide object that owns the send processor. Callers reach it through Instance and
        /// call SendRequest. SendRequest asks GetUiData for the key/value body, wraps it in the
        /// STX/ETX frame and passes it on with the request id. GetUiData also reads and updates the
        /// shared oldSecond field for the views that report NEWSEC.
        /// </summary>
        public class UI
        {
            #region Member variables

            /// <summary>
            /// Item count passed to SelectList.GetSnippet for each of the four lists in the
            /// language settings view. The resulting snippets, not the full lists, supply both the
            /// names and the _IDX values sent.
            /// </summary>
            private const int SelectListMaxViewItems = 6;
            /// <summary>
            /// Created once in the constructor from the endpoint list. Every framed telegram is
            /// handed to its SendRequest together with the request id.
            /// </summary>
            private readonly UISendProcessor sendProcessor;
            /// <summary>
            /// Second-of-minute recorded by the last view that sent NEWSEC. All such views share
            /// this field, so NEWSEC=1 means the wall-clock second changed since any earlier NEWSEC
            /// view, not since this same view was last sent. It starts at 0, so a first call that
            /// falls in second 0 sends NEWSEC=0.
            /// </summary>
            private int oldSecond;
            private static UI _instance;
            /// <summary>
            /// Creates the object lazily on first access through the private constructor without an
            /// address. A UI reached through this property therefore always uses the loopback
            /// default host.
            /// </summary>
            public static UI Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        _instance = new UI();
                    }
                    return _instance;
                }
            }


            /// <summary>
            /// Default UI host, 127.0.0.1. The constructor replaces it only when it receives a
            /// non-null address.
            /// </summary>
            private IPAddress _uiIpAddress = new IPAddress(new byte[] { 127, 0, 0, 1 });
            /// <summary>
            /// Builds the endpoint list before the send processor is created. The UI host on port
            /// 5556 always comes first. The development PC's address on the same port is appended
            /// only when CbCommon reports UI monitoring as enabled. The list is fixed here, so
            /// turning monitoring on or off later does not change where telegrams go.
            /// </summary>
            private UI(IPAddress uiIpAdress = null)
            {
                List<String> addressList = new List<string>();
                if (uiIpAdress != null)
                {
                    this._uiIpAddress = uiIpAdress;
                }
                addressList.Add("tcp://" + this._uiIpAddress + ":5556");

                // If development mode is enabled we have to add the dev pc's ip to the list as well
                if (CbCommon.IsUIMonitoringEnabled)
                {
                    addressList.Add("tcp://" + CbCommon.DebugDevelopmentPcIpAddress + ":5556");
                }

                // The processor receives the full list, one or two endpoints, and is the only
                // object SendRequest writes to.
                this.sendProcessor = new UISendProcessor(addressList);
            }

            #endregion Member variables

            #region Helper functions

            /// <summary>
            /// Builds the key/value data of a request to the UI.
            /// </summary>
            /// <param name="req">Request type.</param>
            /// <returns>Key/value data ready to transmit to UI, or null if it couldn't be built.</returns>
            private TTKeyValueStr GetUiData(UiReq req, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, object arg6 = null, object arg7 = null, object arg8 = null, object arg9 = null)
            {
                // Reads the parameter instance once per call, and every branch takes its settings
                // from it. The arguments are positional and loosely typed: arg1 is the view id,
                // status type or language id, and the meaning of arg2 to arg9 depends on the
                // branch. A wrong runtime type makes a cast throw InvalidCastException, and a
                // missing required argument makes ToString or a member access throw
                // NullReferenceException. SendRequest catches and logs both, so nothing is sent in
                // those cases.
                CbParameters cbPar = CbParameters.GetInstance();
                // Top-level collection built with ',' between entries and '=' between key and
                // value. Nested lists added under keys such as TEAM, MEMBER, MENU or DATA are
                // separate TTKeyValueStr objects made with the default constructor.
                TTKeyValueStr keyVal = new TTKeyValueStr(',', '=');

                // The request type chooses the field set. A request value without a case falls
                // through and returns the empty collection, which SendRequest still frames and
                // sends.
                switch (req)
                {
                    case UiReq.Set_View:

                        // 1st param = view id
                        keyVal.Add("view_id", (int)arg1);
                        // The same arg1 that was just sent as view_id is cast to the enum to
                        // choose the view's extra fields. arg1 must therefore hold an int for the
                        // unboxing cast above to succeed.
                        UiViewId view = (UiViewId)arg1;
                        switch (view)
                        {
                            // TroopTable adds SELECTED, NEWSEC and one TEAM entry per troop. The
                            // troops come from OperationContext.Instance.Troops in list order. If
                            // the list is empty, TEAM is added with no entries.
                            case UiViewId.TroopTable:
                                // 2nd param = selected troop number, default = 0 AND NOT ZERO-BASED !
                                if (arg2 == null) { arg2 = (uint)0; } // Standard 0
                                keyVal.Add("SELECTED", arg2.ToString());

                                // New second flag
                                int seconds = DateTimeOffset.Now.Second;
                                // Compares the current second with the one stored by the previous
                                // NEWSEC view and stores the new value. Example: calls in seconds
                                // 5, 5 and 6 send NEWSEC 1, 0 and 1. A call exactly one minute
                                // after the last NEWSEC view sees the same second and sends 0. The
                                // variables seconds and newSec are declared here, but switch
                                // sections share one scope, so the later views reuse them.
                                bool newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                // All team entries
                                List<TTKeyValueStr> teamEntries = new List<TTKeyValueStr>();

                                // Each troop becomes one nested entry. NAME is the troop number,
                                // ID is its unique id, and the remaining fields describe time,
                                // capacity and type.
                                foreach (Troop troop in OperationContext.Instance.Troops)
                                {
                                    TTKeyValueStr troopEntry = new TTKeyValueStr();

                                    troopEntry.Add("NAME", troop.Number.ToString(CultureInfo.InvariantCulture));
                                    troopEntry.Add("ID", troop.UniqueId.ToString());
                                    // STATE and TYPE are the enums' integer values, formatted with
                                    // the invariant culture.
                                    troopEntry.Add("STATE", ((int)troop.Status).ToString(CultureInfo.InvariantCulture));
                                    troopEntry.Add("REMAINING_TIME", troop.RemainingDutyTimeString);
                                    // RemainingPercent is formatted with the current culture here,
                                    // unlike the invariant fields around it. The output can
                                    // therefore depend on the device's regional settings.
                                    troopEntry.Add("REMAINING_PERCENT", troop.RemainingPercent.ToString());

                                    // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                    decimal remainingCapacity = troop.IsInPercentMode ? Math.Round(troop.RemainingPercent) : Math.Round(troop.RemainingPressure);
                                    // Math.Round with no mode rounds halves to even. A troop in
                                    // percent mode with 42.5 % left sends "42", and one with 43.5
                                    // sends "44". Outside percent mode the remaining pressure is
                                    // rounded the same way.
                                    troopEntry.Add("REMAINING_CAPACITY", remainingCapacity.ToString(CultureInfo.InvariantCulture));

                                    troopEntry.Add("TYPE", ((int)troop.Type).ToString(CultureInfo.InvariantCulture));
                                    // The CALLSIGN text comes from the protocol database, looked
                                    // up by troop number.
                                    troopEntry.Add("CALLSIGN", CbProtocolDatabase.Instance.GetActualTroopListAttributes(troop.Number));
                                    // PMODE here is the global PERCENT_MODE parameter. The other
                                    // views send the troop's own IsInPercentMode as "1" or "0".
                                    troopEntry.Add("PMODE", cbPar.PERCENT_MODE.Value);
                                    troopEntry.Add("MCOUNT", troop.MemberCount.ToString());

                                    teamEntries.Add(troopEntry);
                                }

                                keyVal.Add("TEAM", teamEntries);
                                break;

                            // Idle sends the department name, the serial number and the checkbox
                            // version. The version gets " X" appended whenever LOCK_CHECKBOX is
                            // above zero, so a lock value of 0 shows the plain version.
                            case UiViewId.Idle:
                                keyVal.Add("FFNAME", cbPar.FireDepartmentName.Value);
                                keyVal.Add("SERIAL", cbPar.SerialNumber.Value.ToString());
                                String versionString = CbSystem.GetCheckboxVersion().ToString();
                                if (cbPar.LOCK_CHECKBOX.Value > 0) versionString += " X";
                                keyVal.Add("VERSION", versionString);
                                break;

                            case UiViewId.Settings:
                                // FW_LOCK is "1" when CbCommon.IsBitSet reports bit index 3 of the
                                // byte-cast LOCK_CHECKBOX as set, and "0" otherwise. The cast
                                // keeps only the low byte of the parameter. This view has no
                                // default for the selection in arg2, so a null arg2 throws and is
                                // logged.
                                int fw_lock = 0;   // default
                                if (CbCommon.IsBitSet((byte)cbPar.LOCK_CHECKBOX.Value, 3))
                                {
                                    fw_lock = 1;
                                }

                                // Add firmware update lock
                                keyVal.Add("SELECTED", arg2.ToString());
                                keyVal.Add("FW_LOCK", fw_lock.ToString(CultureInfo.InvariantCulture));
                                break;

                            case UiViewId.DutyTimeSelect:
                                // A missing selection defaults to 0. arg3 must be a
                                // Dictionary<int,int>, and a null arg3 throws in the foreach
                                // below.
                                if (arg2 == null) { arg2 = (uint)0; }   // default

                                Dictionary<int, int> pairs = (Dictionary<int, int>)arg3;
                                keyVal.Add("SELECTED", arg2.ToString());

                                foreach (KeyValuePair<int, int> pair in pairs)
                                {
                                    // Each pair becomes a numbered key holding the value. For
                                    // example {1:30, 2:60} adds DTIME1 = 30 and DTIME2 = 60, in
                                    // the dictionary's enumeration order.
                                    keyVal.Add("DTIME" + pair.Key, pair.Value.ToString(CultureInfo.InvariantCulture));
                                }

                                keyVal.Add("PMODE", cbPar.PERCENT_MODE.Value);
                                break;

                            case UiViewId.AirCylinderSelect:
                                // A missing selection defaults to 0. UNIT is the raw PRESSURE_UNIT
                                // parameter. CYLINDER1 and CYLINDER2 are the two configured bottle
                                // pressures, formatted invariantly.
                                if (arg2 == null) { arg2 = (uint)0; }   // default

                                keyVal.Add("SELECTED", arg2.ToString());
                                keyVal.Add("UNIT", cbPar.PRESSURE_UNIT.Value);
                                keyVal.Add("CYLINDER1", cbPar.PRESS_AIR_BOTTLE_1.Value.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("CYLINDER2", cbPar.PRESS_AIR_BOTTLE_2.Value.ToString(CultureInfo.InvariantCulture));
                                break;

                            case UiViewId.TroopMemberList:
                                // Unlike the other views, this default selection is 1, not 0.
                                if (arg2 == null) { arg2 = (uint)1; }    // default

                                keyVal.Add("SELECTED", arg2.ToString());

                                string[] names = (string[])arg3;
                                List<TTKeyValueStr> memberEntries = new List<TTKeyValueStr>();
                                // Walks the names backwards, so ["A","B","C"] produces TEAM
                                // entries C, B, A. arg3 must be a string array. LNAME is always
                                // empty because each member is passed as a single string.
                                for (int z = names.Length - 1; z >= 0; z--)
                                {
                                    TTKeyValueStr troopEntry = new TTKeyValueStr();
                                    troopEntry.Add("FNAME", names[z]);
                                    troopEntry.Add("LNAME", string.Empty);
                                    memberEntries.Add(troopEntry);
                                }

                                keyVal.Add("TEAM", memberEntries);

                                break;

                            case UiViewId.PressureChange:
                            {
                                // arg2 must be the Troop, because its members are read without a
                                // null check. arg3 is optional, and anything that is not a
                                // TroopMember is treated as no member. arg4 is the unit text, and
                                // arg5 must be a PressureChangeHeaderTextType, or the cast throws.
                                Troop troop = arg2 as Troop;
                                TroopMember member = null;

                                if (arg3 is TroopMember)
                                {
                                    member = arg3 as TroopMember;
                                }

                                // The UNIT sent below comes from this argument, not from the
                                // PRESSURE_UNIT parameter that other views read.
                                string telegramPressureUnit = arg4.ToString();

                                _ = (PressureChangeHeaderTextType)arg5;

                                // Check whether a new second has come
                                seconds = DateTimeOffset.Now.Second;
                                // Uses the same shared oldSecond as the other NEWSEC views.
                                newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                // Add entry for "AIRCYLINDER"
                                keyVal.Add("AIRCYLINDER", troop.IsInPercentMode ? "100" : troop.SelectedPressure.ToString());

                                // Add entry for "RESERVE_PERCENT" with the percentage value for the reserve
                                keyVal.Add("RESERVE_PERCENT", (100.0m * troop.SelectedPressureReserve / troop.SelectedPressure).ToString());

                                // Add entry for "DB_ENABLED" with the current state of Drawback mode
                                keyVal.Add("DB_ENABLED", troop.IsDrawbackModeEnabled ? "1" : "0");

                                // Add the reached level percentage (REACHED_LEVEL is for drawing the visual indicator on the display)
                                keyVal.Add("REACHED_LEVEL", troop.TargetReachedPercent.ToString(CultureInfo.InvariantCulture));

                                // Add entries for all the alarm levels
                                foreach (Alarm alarm in troop.AllAlarmLevels)
                                {
                                    // One field per alarm level, keyed by the alarm id's ToString
                                    // text and holding the level. The set of keys therefore
                                    // depends on what AllAlarmLevels returns.
                                    keyVal.Add(alarm.Id.ToString(), alarm.Level.ToString());
                                }

                                // Add the unit string (usually 'bar')
                                keyVal.Add("UNIT", telegramPressureUnit);

                                // Add 'PMODE' entry with the appropriate value
                                keyVal.Add("PMODE", troop.IsInPercentMode ? "1" : "0");

                                // These four values come from the member when one was passed and
                                // from the troop otherwise. They feed only ReachedLevelValue and
                                // DrawbackLevelValue at the end of this case.
                                decimal reachedLevelPercent;
                                decimal reachedLevelValue;
                                decimal drawbackLevelPercent;
                                decimal drawbackLevelValue;

                                // Differ between individual target reached or complete troop target reached
                                if (member != null)
                                {
                                    // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                    decimal remainingCapacity = troop.IsInPercentMode ? Math.Round(troop.RemainingPercent) : Math.Round(troop.RemainingPressure);
                                    // REMAINING_CAPACITY always comes from the troop, even in the
                                    // member branch. REMAINING_TIME and REMAINING_PERCENT come
                                    // from the member.
                                    keyVal.Add("REMAINING_CAPACITY", remainingCapacity.ToString(CultureInfo.InvariantCulture));
                                    keyVal.Add("REMAINING_TIME", member.RemainingDutyTimeString);
                                    keyVal.Add("REMAINING_PERCENT", member.RemainingPercent.ToString());

                                    reachedLevelPercent = member.TargetReachedPercent;
                                    reachedLevelValue = member.TargetReachedValue;
                                    drawbackLevelPercent = member.DrawbackPercent;
                                    drawbackLevelValue = member.DrawbackValue;
                                }
                                else
                                {
                                    // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                    decimal remainingCapacity = troop.IsInPercentMode ? Math.Round(troop.RemainingPercent) : Math.Round(troop.RemainingPressure);
                                    keyVal.Add("REMAINING_CAPACITY", remainingCapacity.ToString(CultureInfo.InvariantCulture));
                                    keyVal.Add("REMAINING_TIME", troop.RemainingDutyTimeString);
                                    keyVal.Add("REMAINING_PERCENT", troop.RemainingPercent.ToString());

                                    reachedLevelPercent = troop.TargetReachedPercent;
                                    reachedLevelValue = troop.TargetReachedValue;
                                    drawbackLevelPercent = troop.DrawbackPercent;
                                    drawbackLevelValue = troop.DrawbackValue;
                                }

                                // In percent mode the text is the rounded percentage subtracted
                                // from 100, with "%". A reached percent of 33.4 rounds to 33 and
                                // sends "67%". Otherwise it is the rounded value followed directly
                                // by the pressure unit string with no space, so 180.6 with unit
                                // "bar" sends "181bar". DrawbackLevelValue on the next line
                                // follows the same rule.
                                keyVal.Add("ReachedLevelValue", troop.IsInPercentMode ? $"{100 - Math.Round(reachedLevelPercent)}%" : $"{Math.Round(reachedLevelValue)}{cbPar.GetPressureUnitString()}");
                                keyVal.Add("DrawbackLevelValue", troop.IsInPercentMode ? $"{100 - Math.Round(drawbackLevelPercent)}%" : $"{Math.Round(drawbackLevelValue)}{cbPar.GetPressureUnitString()}");

                                break;
                            }

                            case UiViewId.NotificationForm:
                                // arg2, arg3 and arg4 are unboxed to int and sent as TYPE, MSG_ID
                                // and BUTTONS. Passing 2, 4 and 2, matching Warning,
                                // DuplicateMember and YesNo, sends "2", "4" and "2".
                                keyVal.Add("TYPE", ((int)arg2).ToString());
                                keyVal.Add("MSG_ID", ((int)arg3).ToString());
                                keyVal.Add("BUTTONS", ((int)arg4).ToString());

                                // SELECTED is added only when arg5 is given. Otherwise the
                                // telegram has no SELECTED field at all.
                                if (arg5 != null)
                                {
                                    keyVal.Add("SELECTED", ((int)arg5).ToString());
                                }
                                break;

                            case UiViewId.AlarmForm:
                                // arg2 must be the alarming Troop and arg3 the Alarm that fired,
                                // and neither is null-checked. TEAM lists only member names, taken
                                // from MemberNames.
                                Troop sendingTroop = arg2 as Troop;
                                Alarm alarmLevel = arg3 as Alarm;

                                List<TTKeyValueStr> namesList = new List<TTKeyValueStr>();
                                foreach (String memberName in sendingTroop.MemberNames)
                                {
                                    TTKeyValueStr tempKeyVal = new TTKeyValueStr();
                                    tempKeyVal.Add("NAME", memberName);
                                    namesList.Add(tempKeyVal);
                                }

                                keyVal.Add("TEAM", namesList);
                                keyVal.Add("REMAINING_TIME", sendingTroop.RemainingDutyTimeString);

                                // AIRCYLINDER is "100" in percent mode, so the display scale is a
                                // percentage. Otherwise it is the troop's selected cylinder
                                // pressure.
                                keyVal.Add("AIRCYLINDER", sendingTroop.IsInPercentMode ? "100" : sendingTroop.SelectedPressure.ToString());

                                decimal alarmFormRemainingCapacity = sendingTroop.IsInPercentMode ? Math.Round(sendingTroop.RemainingPercent) : Math.Round(sendingTroop.RemainingPressure);

                                keyVal.Add("REMAINING_CAPACITY", alarmFormRemainingCapacity.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_PERCENT", sendingTroop.RemainingPercent.ToString());

                                // Add entry for "RESERVE_PERCENT" with the percentage value for the reserve
                                keyVal.Add("RESERVE_PERCENT", (100.0m * sendingTroop.SelectedPressureReserve / sendingTroop.SelectedPressure).ToString());

                                // TYPE is the triggering alarm's id as an int, and TROOP is the
                                // troop number. The per-level alarm fields added below also
                                // include that same alarm.
                                keyVal.Add("TYPE", ((int)alarmLevel.Id).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("UNIT", cbPar.PRESSURE_UNIT.Value.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("DB_ENABLED", sendingTroop.IsDrawbackModeEnabled ? "1" : "0");
                                keyVal.Add("REACHED_LEVEL", sendingTroop.TargetReachedPercent.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("TROOP", sendingTroop.Number);

                                foreach (Alarm alarm in sendingTroop.AllAlarmLevels)
                                {
                                    keyVal.Add(alarm.Id.ToString(), alarm.Level.ToString());
                                }

                                // Add 'PMODE' entry with the appropriate value
                                keyVal.Add("PMODE", sendingTroop.IsInPercentMode ? "1" : "0");

                                // This follows the same 100-minus rule as the pressure change
                                // view, but always uses the troop's values because no member is
                                // involved here.
                                keyVal.Add("ReachedLevelValue", sendingTroop.IsInPercentMode ? $"{100 - Math.Round(sendingTroop.TargetReachedPercent)}%" : $"{Math.Round(sendingTroop.TargetReachedValue)}{cbPar.GetPressureUnitString()}");
                                keyVal.Add("DrawbackLevelValue", sendingTroop.IsInPercentMode ? $"{100 - Math.Round(sendingTroop.DrawbackPercent)}%" : $"{Math.Round(sendingTroop.DrawbackValue)}{cbPar.GetPressureUnitString()}");

                                break;

                            case UiViewId.EditOperation:
                                // arg2 is the selection, and any type works because only ToString
                                // is used. arg3 is a UiMenuEntries array or null. arg4 must be the
                                // Troop.
                                string selected = arg2.ToString();
                                UiMenuEntries[] menuEntries = (UiMenuEntries[])arg3;
                                Troop editTroop = arg4 as Troop;

                                seconds = DateTimeOffset.Now.Second;
                                newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                keyVal.Add("NAME", editTroop.Number);
                                keyVal.Add("STATE", ((int)editTroop.Status).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_TIME", editTroop.RemainingDutyTimeString);

                                // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                decimal editOpRemainingCapacity = editTroop.IsInPercentMode ? Math.Round(editTroop.RemainingPercent) : Math.Round(editTroop.RemainingPressure);
                                keyVal.Add("REMAINING_CAPACITY", editOpRemainingCapacity.ToString(CultureInfo.InvariantCulture));

                                keyVal.Add("REMAINING_PERCENT", editTroop.RemainingPercent.ToString());
                                keyVal.Add("TYPE", ((int)editTroop.Type).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("CALLSIGN", CbProtocolDatabase.Instance.GetActualTroopListAttributes(editTroop.Number));
                                keyVal.Add("SELECTED", selected);
                                keyVal.Add("PMODE", editTroop.IsInPercentMode ? "1" : "0");
                                keyVal.Add("MCOUNT", editTroop.MemberCount.ToString());

                                // MENU is sent only when an array was passed. For example
                                // {ChangeToAttack, Back} produces two entries with MENU_ID 3 and
                                // 20.
                                if (menuEntries != null)
                                {
                                    List<TTKeyValueStr> menuEntriesStrings = new List<TTKeyValueStr>();

                                    foreach (UiMenuEntries entry in menuEntries)
                                    {
                                        TTKeyValueStr menuKeyVal = new TTKeyValueStr();
                                        menuKeyVal.Add("MENU_ID", ((int)entry).ToString(CultureInfo.InvariantCulture));
                                        menuEntriesStrings.Add(menuKeyVal);
                                    }

                                    keyVal.Add("MENU", menuEntriesStrings);
                                }

                                break;

                            case UiViewId.UnregisterToop:
                                Troop unreg = arg2 as Troop;
                                // This is the only path that returns null. A missing or non-Troop
                                // arg2 makes SendRequest throw its ArgumentException, which it
                                // then logs.
                                if (unreg == null) { return null; }

                                seconds = DateTimeOffset.Now.Second;
                                newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                keyVal.Add("NAME", unreg.Number);
                                keyVal.Add("STATE", ((int)unreg.Status).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_TIME", unreg.RemainingDutyTimeString);

                                // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                decimal unregRemainingCapacity = unreg.IsInPercentMode ? Math.Round(unreg.RemainingPercent) : Math.Round(unreg.RemainingPressure);
                                keyVal.Add("REMAINING_CAPACITY", unregRemainingCapacity.ToString(CultureInfo.InvariantCulture));

                                keyVal.Add("REMAINING_PERCENT", unreg.RemainingPercent.ToString());
                                keyVal.Add("TYPE", ((int)unreg.Type).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("CALLSIGN", CbProtocolDatabase.Instance.GetActualTroopListAttributes(unreg.Number));

                                List<TTKeyValueStr> memberList = new List<TTKeyValueStr>();
                                // One MEMBER entry for each troop member, with its name and MARKED
                                // set to 1 or 0 from IsMarked.
                                foreach (TroopMember member2 in unreg.Member)
                                {
                                    TTKeyValueStr memberKeyVal = new TTKeyValueStr();
                                    memberKeyVal.Add("NAME", member2.Name);
                                    memberKeyVal.Add("MARKED", member2.IsMarked ? 1 : 0);
                                    memberList.Add(memberKeyVal);
                                }
                                keyVal.Add("MEMBER", memberList);

                                // Add 'PMODE' entry with the appropriate value
                                keyVal.Add("PMODE", unreg.IsInPercentMode ? "1" : "0");
                                keyVal.Add("MCOUNT", unreg.MemberCount.ToString());
                                break;

                            // arg2 is the selection and arg3 must be the Troop. Besides the usual
                            // troop fields, the detail view sends the member list, the cylinder
                            // and reserve data, and all alarm levels.
                            case UiViewId.TroopDetail:
                                string sel1 = arg2.ToString();
                                Troop detailTroop = arg3 as Troop;

                                seconds = DateTimeOffset.Now.Second;
                                newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                keyVal.Add("NAME", detailTroop.Number);
                                keyVal.Add("STATE", ((int)detailTroop.Status).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_TIME", detailTroop.RemainingDutyTimeString);

                                // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                decimal detailsRemainingCapacity = detailTroop.IsInPercentMode ? Math.Round(detailTroop.RemainingPercent) : Math.Round(detailTroop.RemainingPressure);
                                keyVal.Add("REMAINING_CAPACITY", detailsRemainingCapacity.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_PERCENT", detailTroop.RemainingPercent.ToString());
                                keyVal.Add("TYPE", ((int)detailTroop.Type).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("CALLSIGN", CbProtocolDatabase.Instance.GetActualTroopListAttributes(detailTroop.Number));
                                keyVal.Add("SELECTED", sel1);

                                List<TTKeyValueStr> memberList1 = new List<TTKeyValueStr>();
                                foreach (TroopMember member2 in detailTroop.Member)
                                {
                                    TTKeyValueStr memberKeyVal = new TTKeyValueStr();
                                    memberKeyVal.Add("NAME", member2.Name);
                                    memberKeyVal.Add("SERIAL", string.Empty); // Unused
                                    memberKeyVal.Add("STATE", string.Empty); // Unused
                                    memberList1.Add(memberKeyVal);
                                }
                                keyVal.Add("MEMBER", memberList1);

                                keyVal.Add("AIRCYLINDER", detailTroop.IsInPercentMode ? "100" : detailTroop.SelectedPressure.ToString());
                                // The reserve as a percentage of the selected pressure. A reserve
                                // of 60 with a cylinder of 300 gives 100 × 60 ÷ 300 = 20. A
                                // SelectedPressure of 0 makes the decimal division throw, and the
                                // exception ends in SendRequest's log. The value is formatted with
                                // the current culture.
                                keyVal.Add("RESERVE_PERCENT", (100.0m * detailTroop.SelectedPressureReserve / detailTroop.SelectedPressure).ToString());
                                keyVal.Add("UNIT", cbPar.PRESSURE_UNIT.Value);
                                keyVal.Add("DB_ENABLED", detailTroop.IsDrawbackModeEnabled ? "1" : "0");
                                keyVal.Add("REACHED_LEVEL", detailTroop.TargetReachedPercent.ToString(CultureInfo.InvariantCulture));

                                foreach (Alarm alarm in detailTroop.AllAlarmLevels)
                                {
                                    keyVal.Add(alarm.Id.ToString(), alarm.Level.ToString());
                                }

                                // Add 'PMODE' entry with the appropriate value
                                keyVal.Add("PMODE", detailTroop.IsInPercentMode ? "1" : "0");
                                keyVal.Add("MCOUNT", detailTroop.MemberCount.ToString());

                                keyVal.Add("ReachedLevelValue", detailTroop.IsInPercentMode ? $"{100 - Math.Round(detailTroop.TargetReachedPercent)}%" : $"{Math.Round(detailTroop.TargetReachedValue)}{cbPar.GetPressureUnitString()}");
                                keyVal.Add("DrawbackLevelValue", detailTroop.IsInPercentMode ? $"{100 - Math.Round(detailTroop.DrawbackPercent)}%" : $"{Math.Round(detailTroop.DrawbackValue)}{cbPar.GetPressureUnitString()}");

                                break;

                            // arg2 is the selection, arg3 the Troop, arg4 the TroopMember and arg5
                            // a bool for ATTR. Apart from MEMBERNAME, every field comes from the
                            // troop, not the member.
                            case UiViewId.MemberDetail:
                                string sel2 = arg2.ToString();
                                // Assigns the detailTroop variable declared in the TroopDetail
                                // section. Switch sections share one scope, so renaming or moving
                                // that declaration also affects this case.
                                detailTroop = arg3 as Troop;
                                TroopMember curMember = arg4 as TroopMember;

                                seconds = DateTimeOffset.Now.Second;
                                newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                keyVal.Add("NAME", detailTroop.Number);
                                keyVal.Add("MEMBERNAME", curMember.Name);
                                keyVal.Add("STATE", ((int)detailTroop.Status).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_TIME", detailTroop.RemainingDutyTimeString);

                                // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                decimal memberRemainingCapacity = detailTroop.IsInPercentMode ? Math.Round(detailTroop.RemainingPercent) : Math.Round(detailTroop.RemainingPressure);
                                keyVal.Add("REMAINING_CAPACITY", memberRemainingCapacity.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_PERCENT", detailTroop.RemainingPercent.ToString());

                                keyVal.Add("TYPE", ((int)detailTroop.Type).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("CALLSIGN", CbProtocolDatabase.Instance.GetActualTroopListAttributes(detailTroop.Number));
                                keyVal.Add("SELECTED", sel2);
                                keyVal.Add("PMODE", detailTroop.IsInPercentMode ? "1" : "0");
                                keyVal.Add("MCOUNT", detailTroop.MemberCount.ToString());

                                // arg5 must be a boxed bool. A null or other type throws and is
                                // logged.
                                bool isPerson = (bool)arg5;
                                keyVal.Add("ATTR", isPerson ? "1" : "0");

                                break;

                            case UiViewId.SelectionMask:
                                // arg2 must be a string or null and becomes HEADER. arg3 must be
                                // an int selection index. arg5 to arg7 are optional bools that
                                // default to false and are sent as APPLIED, NOENTRY and INIT.
                                string headerText = (string)arg2;
                                int mainScreenSelectionIndex = (int)arg3;
                                bool applied = false;
                                bool isNoEntryVisible = false;
                                bool isInit = false;

                                if (arg5 != null)
                                {
                                    applied = (bool)arg5;
                                }

                                if (arg6 != null)
                                {
                                    isNoEntryVisible = (bool)arg6;
                                }

                                if (arg7 != null)
                                {
                                    isInit = (bool)arg7;
                                }

                                List<TTKeyValueStr> dataEntries = new List<TTKeyValueStr>();
                                // The runtime type of arg4 chooses which property fills VALUE:
                                // Name for attribute definitions and Text for list texts. Any
                                // other type, or null, leaves DATA as an empty list.
                                if (arg4 is List<CbDbAttributeDef>)
                                {
                                    List<CbDbAttributeDef> attrList = (List<CbDbAttributeDef>)arg4;

                                    foreach (CbDbAttributeDef attrEntry in attrList)
                                    {
                                        TTKeyValueStr dataEntryKeyVal = new TTKeyValueStr();
                                        dataEntryKeyVal.Add("VALUE", attrEntry.Name);
                                        dataEntries.Add(dataEntryKeyVal);
                                    }
                                }
                                else if (arg4 is List<CbDbAttributeDefListText>)
                                {
                                    List<CbDbAttributeDefListText> attrList = (List<CbDbAttributeDefListText>)arg4;

                                    foreach (CbDbAttributeDefListText attrEntry in attrList)
                                    {
                                        TTKeyValueStr dataEntryKeyVal = new TTKeyValueStr();
                                        dataEntryKeyVal.Add("VALUE", attrEntry.Text);
                                        dataEntries.Add(dataEntryKeyVal);
                                    }
                                }

                                keyVal.Add("HEADER", headerText);
                                keyVal.Add("SELECTED", mainScreenSelectionIndex.ToString());
                                keyVal.Add("DATA", dataEntries);
                                keyVal.Add("APPLIED", applied ? "1" : "0");
                                keyVal.Add("NOENTRY", isNoEntryVisible ? "1" : "0");
                                keyVal.Add("INIT", isInit ? "1" : "0");

                                break;

                            case UiViewId.OperationsMask:
                                // arg3 must be a bool, and Convert.ToInt32 turns it into RELOAD
                                // "1" or "0". PROTOCOL is one string already built by the protocol
                                // database and added as a single value.
                                bool reloadProtocol = (bool)arg3;
                                keyVal.Add("SELECTED", arg2.ToString());
                                keyVal.Add("RELOAD", Convert.ToInt32(reloadProtocol).ToString());
                                keyVal.Add("PROTOCOL", CbProtocolDatabase.Instance.GetAllOperationsOverviewKeyValueString());

                                break;

                            case UiViewId.DrawbackForm:
                                // arg2 is the selection and arg3 must be the Troop, which is
                                // dereferenced without a check.
                                keyVal.Add("SELECTED", arg2.ToString());

                                // Check whether a new second has come
                                seconds = DateTimeOffset.Now.Second;
                                newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                Troop drawbackTroop = arg3 as Troop;
                                keyVal.Add("NAME", drawbackTroop.Number.ToString(CultureInfo.InvariantCulture));

                                keyVal.Add("REMAINING_TIME", drawbackTroop.RemainingDutyTimeString);

                                // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                decimal drbRemainingCapacity = drawbackTroop.IsInPercentMode ? Math.Round(drawbackTroop.RemainingPercent) : Math.Round(drawbackTroop.RemainingPressure);
                                keyVal.Add("REMAINING_CAPACITY", drbRemainingCapacity.ToString(CultureInfo.InvariantCulture));

                                keyVal.Add("REMAINING_PERCENT", drawbackTroop.RemainingPercent.ToString());
                                keyVal.Add("TYPE", ((int)drawbackTroop.Type).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("CALLSIGN", CbProtocolDatabase.Instance.GetActualTroopListAttributes(drawbackTroop.Number));
                                keyVal.Add("STATE", ((int)drawbackTroop.Status).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("PMODE", drawbackTroop.IsInPercentMode ? "1" : "0");
                                keyVal.Add("MCOUNT", drawbackTroop.MemberCount.ToString());

                                break;

                            case UiViewId.TroopMemberTargetReached:
                                // arg2 must be the Troop. The drawback and reached values come
                                // from its CalculateActual methods, not from the stored
                                // DrawbackPercent and TargetReached properties the other views
                                // read.
                                Troop pressChangeTroop = arg2 as Troop;

                                seconds = DateTimeOffset.Now.Second;
                                newSec = (seconds != this.oldSecond);
                                this.oldSecond = seconds;
                                keyVal.Add("NEWSEC", newSec ? 1 : 0);

                                // The values are read once, so capacity, retreat and level strings
                                // all use the same numbers within one telegram.
                                decimal remainingPressure = pressChangeTroop.RemainingPressure;
                                decimal remainingPercentage = pressChangeTroop.RemainingPercent;
                                decimal drawbackPressure = pressChangeTroop.CalculateActualDrawbackPressure();
                                decimal drawbackPercentage = pressChangeTroop.CalculateActualDrawbackPercent();

                                keyVal.Add("NAME", pressChangeTroop.Number.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("TYPE", ((int)pressChangeTroop.Type).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("CALLSIGN", CbProtocolDatabase.Instance.GetActualTroopListAttributes(pressChangeTroop.Number));
                                keyVal.Add("STATUS", ((int)pressChangeTroop.Status).ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("REMAINING_TIME", pressChangeTroop.RemainingDutyTimeString);

                                // Calculate remaining capacity. Depends on whether the unit is in percent mode or not.
                                decimal prsRemainingCapacity = pressChangeTroop.IsInPercentMode ? Math.Round(remainingPercentage) : Math.Round(remainingPressure);
                                keyVal.Add("REMAINING_CAPACITY", prsRemainingCapacity.ToString(CultureInfo.InvariantCulture));

                                keyVal.Add("REMAINING_PERCENT", pressChangeTroop.RemainingPercent.ToString());
                                keyVal.Add("TOTALPRESSURE", pressChangeTroop.IsInPercentMode ? "100" : pressChangeTroop.SelectedPressure.ToString());
                                // In percent mode the retreat value is 100 minus the drawback
                                // percentage, so 35 sends 65. Otherwise it is the drawback
                                // pressure itself. Neither is rounded, unlike the level strings
                                // below.
                                decimal retreatPressure = pressChangeTroop.IsInPercentMode ? (100 - drawbackPercentage) : drawbackPressure;
                                keyVal.Add("RETREAT_PRESSURE", retreatPressure.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("RETREAT_TIME", pressChangeTroop.CalculateActualDrawbackAsTimeString());
                                // Same reserve formula as the other views, e.g. reserve 50 with a
                                // cylinder of 200 sends 25. A SelectedPressure of 0 throws in the
                                // division.
                                keyVal.Add("RESERVE_PERCENT", (100.0m * pressChangeTroop.SelectedPressureReserve / pressChangeTroop.SelectedPressure).ToString());

                                keyVal.Add("DB_ENABLED", pressChangeTroop.IsDrawbackModeEnabled ? "1" : "0");

                                // Add entries for all the alarm levels
                                foreach (Alarm alarm in pressChangeTroop.AllAlarmLevels)
                                {
                                    keyVal.Add(alarm.Id.ToString(), alarm.Level.ToString());
                                }

                                keyVal.Add("UNIT", cbPar.PRESSURE_UNIT.Value.ToString());
                                keyVal.Add("REACHED_LEVEL", pressChangeTroop.CalculateActualTargetReachedPercent().ToString(CultureInfo.InvariantCulture));
                                // DrawbackAlarm carries the raw drawback percentage, not the
                                // 100-minus form used for RETREAT_PRESSURE.
                                keyVal.Add("DrawbackAlarm", drawbackPercentage.ToString(CultureInfo.InvariantCulture));

                                // Add 'PMODE' entry with the appropriate value
                                keyVal.Add("PMODE", pressChangeTroop.IsInPercentMode ? "1" : "0");
                                keyVal.Add("MCOUNT", pressChangeTroop.MemberCount.ToString());

                                // In this view ReachedLevelValue shows the remaining amount
                                // directly, without subtracting from 100. A remaining 72.5 %
                                // rounds to even and sends "72%". DrawbackLevelValue still uses
                                // the 100-minus form in percent mode.
                                keyVal.Add("ReachedLevelValue", pressChangeTroop.IsInPercentMode ? $"{Math.Round(remainingPercentage)}%" : $"{Math.Round(remainingPressure)}{cbPar.GetPressureUnitString()}");
                                keyVal.Add("DrawbackLevelValue", pressChangeTroop.IsInPercentMode ? $"{100 - Math.Round(drawbackPercentage)}%" : $"{Math.Round(drawbackPressure)}{cbPar.GetPressureUnitString()}");

                                break;

                            case UiViewId.EditNumeric:
                                // Example telegram:
                                //   "{ESC};02;view_id=<x>(Hex),HEADER=<text>,VALUE=<x>,APPLIED=<x>,<... more params>;<EOT>"
                                // Example telegram with params 'MIN'+'MAX' (<x> = optional; {add param} = depends whether a param is defined):
                                //   "{ESC};02;view_id=13,HEADER=Druckwarnung / Rückzugdruck,VALUE=50,MIN={add param},MAX={add param};<EOT>"
                                // Example telegram with param 'APPLIED':
                                //   "{ESC};02;view_id=13,HEADER=Druckwarnung / Rückzugdruck,VALUE=50,MIN={add param},MAX={add param},APPLIED=<value>;<EOT>"

                                bool isApplyPressed = (bool)arg6;

                                // arg2 to arg5 are sent through ToString, so MIN and MAX must be
                                // non-null even when no limit applies. arg6 must be a bool for
                                // APPLIED.
                                keyVal.Add("HEADER", arg2.ToString());
                                keyVal.Add("VALUE", arg3.ToString());
                                keyVal.Add("MIN", arg4.ToString());
                                keyVal.Add("MAX", arg5.ToString());
                                keyVal.Add("APPLIED", isApplyPressed ? "1" : "0");

                                break;

                            case UiViewId.TransponderReadMask:
                                // Example telegram:
                                // "{ESC};02;view_id=1f,HEADER=Messaufnehmer lesen/schreiben,VALUE=Messaufnehmer 1 lesen,APPLIED=1;<EOT>"

                                bool isRead = (bool)arg4;

                                // arg2 and arg3 become HEADER and VALUE. arg4 must be a bool, and
                                // it sets APPLIED to 1 or 0.
                                keyVal.Add("HEADER", arg2.ToString());
                                keyVal.Add("VALUE", arg3.ToString());
                                keyVal.Add("APPLIED", isRead ? "1" : "0");

                                break;

                            case UiViewId.FirmwareUpdateMask:
                                // STATE: { AUS, AKTIV, WARTE, ENDE }
                                // PROGRESS: In %

                                keyVal.Add("STATE", arg2.ToString());
                                // arg2 to arg5 are sent through ToString. VERSION always gets a
                                // "V" prefix in front of arg3's text.
                                keyVal.Add("VERSION", "V" + arg3.ToString());
                                keyVal.Add("FIRMWARE", arg4.ToString());
                                keyVal.Add("PROGRESS", arg5.ToString());
                                break;

                            case UiViewId.SettingDisplayMask:
                                // DISP_ENABLE comes from the auto-brightness parameter and
                                // DISP_VALUE from arg5. Convert.ToInt32 turns arg3 and arg4 into
                                // ALARM_ENABLE and LED_ENABLE, giving true → 1, false → 0 and null
                                // → 0.
                                keyVal.Add("SELECTED", arg2.ToString());
                                keyVal.Add("DISP_ENABLE", cbPar.DisplayAutoBrightness.Value.ToString());
                                keyVal.Add("DISP_VALUE", arg5.ToString());
                                keyVal.Add("ALARM_ENABLE", Convert.ToInt32(arg3).ToString());
                                keyVal.Add("LED_ENABLE", Convert.ToInt32(arg4).ToString());
                                break;

                            case UiViewId.SettingWifiMask:
                                string wifiConnDescr = string.Empty;
                                string blConnDescr = string.Empty;

                                // BL_CONN is the name of the connected Bluetooth device, or empty
                                // when DeviceControl returns none. WIFI_CONN is the text that
                                // DeviceControl supplies.
                                CbCommon.CbBluetoothDevice device = DeviceControl.GetConnectedBluetoothDevice();

                                if (device != null)
                                {
                                    blConnDescr = device.Name;
                                }

                                wifiConnDescr = DeviceControl.GetWifiConnectionInfo();

                                keyVal.Add("SELECTED", arg2.ToString());
                                keyVal.Add("WIFI_ENABLED", cbPar.EnableWifi.Value.ToString());
                                keyVal.Add("WIFI_CONN", wifiConnDescr);
                                keyVal.Add("BL_ENABLED", cbPar.EnableBluetooth.Value.ToString());
                                keyVal.Add("BL_CONN", blConnDescr);
                                // arg3 must be a boxed bool, and it is sent as 1 or 0.
                                keyVal.Add("WIFI_BUSY", ((bool)arg3) ? 1 : 0);
                                break;

                            case UiViewId.SettingLanguageMask:
                                // arg2 is sent as VIEW. arg3 is sent as SEL and also unboxed to
                                // int, so it must hold an int. That index decides which lists are
                                // sent in full. arg4 to arg7 are optional SelectLists for
                                // continents, countries, timezones and language names.
                                keyVal.Add("VIEW", arg2.ToString());
                                keyVal.Add("SEL", arg3.ToString());

                                // Get index
                                int sel = (int)arg3;

                                if (arg4 != null)
                                {
                                    // Only a snippet is taken, and its own SelectIndex is sent as
                                    // CONTS_IDX. The name list goes out only when sel is 0.
                                    SelectList conts = ((SelectList)arg4).GetSnippet(SelectListMaxViewItems);

                                    if (sel == 0)
                                    {
                                        List<TTKeyValueStr> contEntries = new List<TTKeyValueStr>();
                                        foreach (string cont in conts)
                                        {
                                            TTKeyValueStr contKeyVal = new TTKeyValueStr();
                                            contKeyVal.Add("NAME", cont);
                                            contEntries.Add(contKeyVal);
                                        }
                                        keyVal.Add("CONTS", contEntries);
                                    }

                                    keyVal.Add("CONTS_IDX", conts.SelectIndex.ToString());
                                }

                                if (arg5 != null)
                                {
                                    // When sel is 0 or 1 the country names are sent. COUNTRIES_IDX
                                    // is sent whenever arg5 is given. For example, sel 1 with all
                                    // four lists sends COUNTRIES and LANGNAMES in full and all
                                    // four _IDX fields.
                                    SelectList countries = ((SelectList)arg5).GetSnippet(SelectListMaxViewItems);

                                    if (sel == 0 || sel == 1)
                                    {
                                        List<TTKeyValueStr> contryEntries = new List<TTKeyValueStr>();
                                        foreach (string contry in countries)
                                        {
                                            TTKeyValueStr contryKeyVal = new TTKeyValueStr();
                                            contryKeyVal.Add("NAME", contry);
                                            contryEntries.Add(contryKeyVal);
                                        }
                                        keyVal.Add("COUNTRIES", contryEntries);
                                    }

                                    keyVal.Add("COUNTRIES_IDX", countries.SelectIndex.ToString());
                                }

                                if (arg6 != null)
                                {
                                    // Timezone names are sent when sel is 0 or 2, and
                                    // TIMEZONES_IDX whenever arg6 is given. A sel of 3 or more
                                    // sends only the index fields, plus language names.
                                    SelectList timezones = ((SelectList)arg6).GetSnippet(SelectListMaxViewItems);

                                    if (sel == 0 || sel == 2)
                                    {
                                        List<TTKeyValueStr> timezoneEntries = new List<TTKeyValueStr>();
                                        foreach (string timezone in timezones)
                                        {
                                            TTKeyValueStr timezoneKeyVal = new TTKeyValueStr();
                                            timezoneKeyVal.Add("NAME", timezone);
                                            timezoneEntries.Add(timezoneKeyVal);
                                        }

                                        keyVal.Add("TIMEZONES", timezoneEntries);
                                    }

                                    keyVal.Add("TIMEZONES_IDX", timezones.SelectIndex.ToString());
                                }

                                if (arg7 != null)
                                {
                                    // Language names do not depend on sel. They are sent whenever
                                    // arg7 is given, together with their snippet index.
                                    SelectList langNames = ((SelectList)arg7).GetSnippet(SelectListMaxViewItems);

                                    List<TTKeyValueStr> langNamesEntries = new List<TTKeyValueStr>();
                                    foreach (string langName in langNames)
                                    {
                                        TTKeyValueStr langNameKeyVal = new TTKeyValueStr();
                                        langNameKeyVal.Add("NAME", langName);
                                        langNamesEntries.Add(langNameKeyVal);
                                    }
                                    keyVal.Add("LANGNAMES_IDX", langNames.SelectIndex.ToString());
                                    keyVal.Add("LANGNAMES", langNamesEntries);
                                }

                                break;

                            case UiViewId.SettingTransponderMask:
                                // arg2 is a Transponder or null, and null sends all four fields
                                // empty. arg3 must be an int holding a GPIO list value.
                                Transponder transponder = arg2 as Transponder;
                                int keyID = (int)arg3;

                                if (transponder != null)
                                {
                                    keyVal.Add("SERIAL", transponder.Serial);
                                    keyVal.Add("UID", transponder.Uid);
                                    keyVal.Add("NAME", transponder.Name);
                                    // EXPIRY is left empty when the date matches, by ticks, the
                                    // 1900 DateTime built in this condition, or equals
                                    // DateTimeOffset.MinValue. Any other value is sent as
                                    // day.month.four-digit year.
                                    if (transponder.ExpiryDate.Ticks != new DateTime(1900, 1, 1).Ticks && transponder.ExpiryDate != DateTimeOffset.MinValue)
                                    {
                                        keyVal.Add("EXPIRY", transponder.ExpiryDate.ToString("dd.MM.yyyy"));
                                    } else
                                    {
                                        keyVal.Add("EXPIRY", string.Empty);
                                    }
                                }
                                else
                                {
                                    keyVal.Add("SERIAL", string.Empty);
                                    keyVal.Add("UID", string.Empty);
                                    keyVal.Add("NAME", string.Empty);
                                    keyVal.Add("EXPIRY", string.Empty);
                                }

                                // Only TRPKEY1 to TRPKEY4 add KEY_ID, as "1" to "4". Any other
                                // GPIO value omits KEY_ID entirely.
                                switch ((CbCommon.GpioList)keyID)
                                {
                                    case CbCommon.GpioList.TRPKEY1: keyVal.Add("KEY_ID", "1"); break;
                                    case CbCommon.GpioList.TRPKEY2: keyVal.Add("KEY_ID", "2"); break;
                                    case CbCommon.GpioList.TRPKEY3: keyVal.Add("KEY_ID", "3"); break;
                                    case CbCommon.GpioList.TRPKEY4: keyVal.Add("KEY_ID", "4"); break;
                                }

                                break;

                            case UiViewId.ErrorMask:
                                // TEXT is added only when arg2 is given. An error mask without
                                // text sends view_id alone.
                                if (arg2 != null)
                                {
                                    keyVal.Add("TEXT", arg2.ToString());
                                }
                                break;

                            case UiViewId.ShutDownMask:
                                // arg2 is required. A null selection throws and is logged.
                                keyVal.Add("SELECTED", arg2.ToString());
                                break;
                        }
                        break;

                    case UiReq.Set_MainStatus:
                        // arg1 is unboxed to int, sent as TYPE, then cast to the enum to choose
                        // the extra fields. A value without a case, such as Footer or
                        // Blank_Screen, sends TYPE only.
                        int statusType = (int)arg1;
                        keyVal.Add("TYPE", statusType.ToString(CultureInfo.InvariantCulture));
                        UiMainStatus mainStatus = (UiMainStatus)statusType;
                        switch (mainStatus)
                        {
                            case UiMainStatus.SignalsStatus:
                                // All eight arguments are required. arg2 (battery) and arg5 (Wi-Fi
                                // metric) go out through ToString. arg3, arg4 and arg6 to arg9
                                // must be bools and become 1 or 0.
                                keyVal.Add("BATT_LEVEL", arg2.ToString());
                                keyVal.Add("BATT_CHARGE", (bool)arg3 ? 1 : 0);
                                keyVal.Add("WIFI_AP_ENABLE", (bool)arg4 ? 1 : 0);
                                keyVal.Add("WIFI_METRIC", arg5.ToString());
                                keyVal.Add("SHOW_BT_SYMBOL", (bool)arg6 ? 1 : 0);
                                keyVal.Add("SHOW_CONNECT_SYMBOL", (bool)arg7 ? 1 : 0);
                                keyVal.Add("PWR_SUPPLIED", (bool)arg8 ? 1 : 0);
                                keyVal.Add("SHOW_BATT_WARN", (bool)arg9 ? 1 : 0);
                                break;

                            case UiMainStatus.Header_Idle:
                                keyVal.Add("FOOTER1", cbPar.FireDepartmentName.Value);
                                break;

                            case UiMainStatus.Header_Debug:
                                // ROTATION is always sent as 0.
                                keyVal.Add("ROTATION", 0);
                                break;

                            case UiMainStatus.Header_Register_Troop:
                                // arg2 must be an int troop number and becomes HEADER_MIDDLE. arg3
                                // is an optional string for HEADER_RIGHT and defaults to empty.
                                int monitoringScreenSelectedTroopNumber = (int)arg2;    // eg.: 1
                                string headerRightString = string.Empty;
                                if (arg3 != null)
                                {
                                    headerRightString = (string)arg3;
                                }

                                keyVal.Add("HEADER_MIDDLE", monitoringScreenSelectedTroopNumber.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("HEADER_RIGHT", headerRightString);
                                keyVal.Add("FOOTER_LEFT", cbPar.FireDepartmentName.Value);
                                break;

                            case UiMainStatus.Header_Register:
                                // Reads OperationContext's opening troop rather than an argument.
                                // HEADER_RIGHT is built in the same way as in Header_Operation
                                // below.
                                string unit = CbParameters.GetInstance().GetPressureUnitString();

                                keyVal.Add("HEADER_MIDDLE", OperationContext.Instance.OpeningTroop.Number.ToString(CultureInfo.InvariantCulture));
                                keyVal.Add("HEADER_RIGHT", string.Format("{0}min = {1} {2}   {3} ", OperationContext.Instance.OpeningTroop.SelectedDutyTime.TotalMinutes.ToString(CultureInfo.InvariantCulture), OperationContext.Instance.OpeningTroop.SelectedPressure, OperationContext.Instance.OpeningTroop.IsInPercentMode ? "%" : unit, OperationContext.Instance.OpeningTroop.MemberCount));
                                keyVal.Add("FOOTER_LEFT", cbPar.FireDepartmentName.Value);
                                break;

                            case UiMainStatus.Header_Operation:
                                Troop selectedTroop = arg2 as Troop;
                                // With no troop, -1 is passed as the troop number for both
                                // attribute lookups.
                                string headerLeftString = CbProtocolDatabase.Instance.GetActualAttributesViewString(AttributeViewPosition.OperationScreenHeaderLeft, selectedTroop == null ? -1 : selectedTroop.Number);
                                string footerMiddleString = CbProtocolDatabase.Instance.GetActualAttributesViewString(AttributeViewPosition.OperationScreenFooterMiddle, selectedTroop == null ? -1 : selectedTroop.Number);
                                keyVal.Add("HEADER_LEFT", headerLeftString);
                                keyVal.Add("FOOTER_MIDDLE", footerMiddleString);

                                if (selectedTroop == null)
                                {
                                    keyVal.Add("HEADER_RIGHT", string.Empty);
                                }
                                else
                                {
                                    // HEADER_MIDDLE is the status enum's name from ToString, not
                                    // the numeric STATE used elsewhere. It is omitted entirely
                                    // when no troop is selected, and HEADER_RIGHT is then empty.
                                    keyVal.Add("HEADER_MIDDLE", selectedTroop.Status.ToString());
                                    string unit1 = CbParameters.GetInstance().GetPressureUnitString();
                                    // A troop with 30 minutes, pressure 300, unit "bar" and 2
                                    // members gives "30min = 300 bar   2 ". In percent mode the
                                    // unit is "%". SelectedPressure is formatted with the current
                                    // culture.
                                    keyVal.Add("HEADER_RIGHT", string.Format("{0}min = {1} {2}   {3} ", selectedTroop.SelectedDutyTime.TotalMinutes.ToString(CultureInfo.InvariantCulture), selectedTroop.SelectedPressure, selectedTroop.IsInPercentMode ? "%" : unit1, selectedTroop.MemberCount));
                                }
                                keyVal.Add("FOOTER_LEFT", cbPar.FireDepartmentName.Value);

                                break;
                        }


                        break;

                    case UiReq.Set_Language:
                        // arg1 must be a boxed short for the unboxing cast. LANG_ID is the text id
                        // that CbCommon returns for it.
                        keyVal.Add("LANG_ID", CbCommon.GetLanguageTxtId((short)arg1));
                        break;
                }

                // Null is returned only from the UnregisterToop path. Every other path returns the
                // collection, even if it holds nothing beyond view_id or TYPE.
                return keyVal;
            }

            /// <summary>
            /// The public entry point. It builds the data, frames it and passes it to the send
            /// processor. Every exception, from casts, missing arguments or the processor itself,
            /// is caught and logged, so callers never get an error back.
            /// </summary>
            public void SendRequest(UiReq requestId, object param1 = null, object param2 = null, object param3 = null, object param4 = null, object param5 = null, object param6 = null, object param7 = null, object param8 = null, object param9 = null)
            {
                try
                {
                    TTKeyValueStr result = GetUiData(requestId, param1, param2, param3, param4, param5, param6, param7, param8, param9);

                    // The request id as two upper-case hex digits, e.g. Set_MainStatus with value
                    // 3 becomes "03".
                    string reqTypeString = ((int)requestId).ToString("X2");

                    // Turns the null result from GetUiData into an exception so it reaches the
                    // same log path as other failures.
                    if (result == null)
                    {
                        throw new ArgumentException("Couldn't create user interface data from passed arguments!");
                    }

                    // Frame layout: STX character, ";", hex request id, ";", key/value text, ";",
                    // ETX character. A Set_View call therefore produces STX;02;view_id=…;ETX.
                    StringBuilder str = new StringBuilder();
                    str.Append((char)CbCommon.Remote.STX); // STX
                    str.Append(";");
                    str.Append(reqTypeString);
                    str.Append(";");
                    str.Append(result.ToString());
                    str.Append(";");
                    str.Append((char)CbCommon.Remote.ETX);

                    // The request id is passed along with the finished frame string.
                    this.sendProcessor.SendRequest(requestId, str.ToString());
                }
                catch (Exception e)
                {
                    // Logged under the UI type. Nothing is sent for this request and nothing is
                    // retried here.
                    CbLogger.Error(typeof(UI), e);
                }
            }

            #endregion Helper functions
        }

        #endregion UI Remote Control
    }
}

namespace CbRemote { }
