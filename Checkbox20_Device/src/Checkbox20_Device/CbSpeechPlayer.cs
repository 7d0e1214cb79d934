/*
 * Turns a speech command into the name of a prerecorded clip and hands it to a
 * SpeechPlayScheduler, which returns an id that Stop later uses to cancel that playback. A single
 * shared instance owns the scheduler, so every caller's playbacks and ids go through the same
 * scheduler.
 */
using Checkbox20_CommonTypes;
using Syvetra.Tools;

namespace Checkbox20_Device
{
    class CbSpeechPlayer
    {
        /// <summary>
        /// Holds the scheduled playbacks; the ids returned by Play are only meaningful to this
        /// instance.
        /// </summary>
        private SpeechPlayScheduler scheduler = new SpeechPlayScheduler();

        // Singleton
        private static CbSpeechPlayer _instance;
        /// <summary>
        /// Created lazily on first access, with no lock around the null check.
        /// </summary>
        public static CbSpeechPlayer Instance 
        { 
            get 
            {
                if (_instance == null)
                {
                    _instance = new CbSpeechPlayer();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Reads "speechCmd" as the command and, for the troop commands, "troopId" (plus "alarmId"
        /// for the alarm). It builds the clip name and schedules it with "retryCount" and
        /// "retryPause". Returns the scheduler's id, or -1 when the command has no clip.
        /// </summary>
        public int Play(TTKeyValueStr args) 
        {
            SpeechCommand cmd = (SpeechCommand)(int) args["speechCmd"].ToUInt();
            string speechFile = null;
            // Stays -1 for any command that falls to the default branch, so callers can tell
            // nothing was scheduled.
            int playbackId = -1;
            switch (cmd)
            {
                case SpeechCommand.AlarmOn_FireBrigadeTroops:
                    int alarmId = (int)args["alarmId"].ToUInt();
                    int troopId = (int)args["troopId"].ToUInt();
                    // Only alarm ids 1 and 2 are spoken in the clip name: alarmId 2 with troopId 3
                    // gives "Alarm-2-Trupp-3-Alarm-2", while alarmId 0 or 3 gives
                    // "Alarm-Trupp-3-Alarm".
                    if (alarmId > 0 && alarmId <= 2)
                    {
                        speechFile = $"Alarm-{alarmId}-Trupp-{troopId}-Alarm-{alarmId}";
                    }
                    else
                    {
                        speechFile = $"Alarm-Trupp-{troopId}-Alarm";
                    }
                    break;
                case SpeechCommand.FirebrigadeTroopsRetreat:
                    int retreatTroopId = (int)args["troopId"].ToUInt();
                    speechFile = $"Rueckzug-antreten-Trupp-{retreatTroopId}-Rueckzug-antreten";
                    break;
                case SpeechCommand.EquipmentBoxStandbyControl:
                    int standByTroopId = (int)args["troopId"].ToUInt();
                    speechFile = $"Kontrolliere-ob-Bereitschaftstrupp-noch-in-Bereitschaft-ist-Trupp-{standByTroopId}-Kontrolliere-ob-Bereitschaftstrupp-noch-in-Bereitschaft-ist";
                    break;
                case SpeechCommand.EnforceTransponderOnPlate:
                    speechFile = "Transponder-auflegen";
                    break;
                case SpeechCommand.EnforceTransponderOnPlateForAddedTroopMember:
                    speechFile = "Transponder-Auflegen-fuer-Anmeldung-zusaetzliches-Truppmitglied";
                    break;
                case SpeechCommand.NavigateWithArrowKeysToSelectCylinderPressure:
                    speechFile = "Waehle-mit-der-Pfeiltaste-oben-oder-unten-den-Flaschendruck-aus";
                    break;
                case SpeechCommand.NavigateWithArrowKeysToSelectOperationTime:
                    speechFile = "Waehle-mit-der-Pfeiltaste-oben-oder-unten-eine-Einsatzzeit-aus";
                    break;
                case SpeechCommand.SelectOperationTimeFirst:
                    speechFile = "Waehle-zuerst-eine-Einsatzzeit";
                    break;
                case SpeechCommand.NavigateWithArrowKeysToSelectTroop:
                    speechFile = "Waehle-mit-der-Pfeiltaste-oben-oder-unten-einen-Trupp-fuer-naehere-Informationen-aus";
                    break;
                case SpeechCommand.BatteryLow:
                    speechFile = "Batteriespannung-zu-niedrig-Achtung-Batteriespannung-zu-niedrig";
                    break;
                case SpeechCommand.NoStartPossibleWithThisMenuItem:
                    speechFile = "Aus-diesem-Menuepunkt-kein-Einsatz-moeglich";
                    break;
                default:
                    break;
            }

            // A null speechFile means the command was not mapped; in that case nothing is
            // scheduled and the retry keys are never read.
            if (speechFile != null)
            {
                playbackId = this.scheduler.Schedule(new string[] { speechFile },
                                                     (int)args["retryCount"].ToUInt(),
                                                     (int)args["retryPause"].ToUInt());
            }

            return playbackId;
        }

        /// <summary>
        /// Convenience overload that plays the command once, with retryCount and retryPause both 0.
        /// It supplies no troopId or alarmId, so it only suits the commands whose clip name needs
        /// no ids.
        /// </summary>
        public int Play(SpeechCommand command)
        {
            TTKeyValueStr args = new TTKeyValueStr();
            args.Add("speechCmd", (int)command);
            args.Add("retryCount", 0);
            args.Add("retryPause", 0);

            return Play(args);
        }

        /// <summary>
        /// Takes an id returned by Play; -1 is also passed straight through to the scheduler.
        /// </summary>
        public void Stop(int id)
        {
            this.scheduler.Stop(id);
        }
    }
}
