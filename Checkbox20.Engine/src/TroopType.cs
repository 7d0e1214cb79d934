namespace Checkbox20.Engine {
    /// <summary>
    /// Numbering starts at 1, so 0 is not a defined type.
    /// </summary>
    public enum TroopType { Default = 1, Safety = 2, Chemical = 3, LongTerm = 4, Special = 5,
        // device app (002) names (the quick troop is the safety troop)
        Quick = Safety, SafetyTroop = Safety};
}
