namespace Checkbox20_CommonTypes {
    /// <summary>
    /// The two separator characters must not appear in keys or values, such as member names, or the
    /// records will not split correctly.
    /// </summary>
    public static class CommonConsts {
        /// <summary>Trennzeichen zwischen den KeyValueStr-Records</summary>
        public const char KeyValStrSepChar = '|';

        /// <summary>Zuordnungszeichen für Key-Value im KeyValueStr</summary>
        public const char KeyValStrRelationChar = '~';

        /// <summary>Wartezeit in Minuten, bis ein Host einen Transponder als ungültig ansieht</summary>
        public const int NotifyInvalidTransponderTimeout = 1;

        /// <summary>Wartezeit in Minuten, bis ein Host Inaktivität signalisiert.</summary>
        public const int InactivityTimeout = 300;

        /// <summary>Dauer in Millisekunden zum Anzeigen von Statusänderungen im Client</summary>
        public const int SuccessBlinkDuration = 200;

        /// <summary>Anzahl der Blinks zum Anzeigen von Statusänderungen im Client</summary>
        public const int SuccessBlinkCount = 2;
    }
}
