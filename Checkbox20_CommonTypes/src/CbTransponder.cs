using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using Syvetra.Tools;

namespace Checkbox20_CommonTypes;

/// <summary>
/// Representierung eines Transponders
/// </summary>
public class Transponder
{
    private const char KeyValStrSepChar = '#';
    private const char KeyValStrRelationChar = '+';

    /// <summary>
    /// Seriennummer des Transponders
    /// </summary>
    [AllowNull]
    public string Serial { get; set; } = string.Empty;

    /// <summary>
    /// UID des Transponders
    /// </summary>
    [AllowNull]
    public string Uid { get; set; } = string.Empty;

    /// <summary>
    /// Name des Atemschutzträgers
    /// </summary>
    [AllowNull]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Ob der Transponder gültig ist
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Gibt das Ablaufdatum des Transponders an. Der Ablauf-Status muss bei jeder Abfrage neu berechnet werden.
    /// </summary>
    public DateTimeOffset ExpiryDate { get; set; }

    /// <summary>
    /// Ob der Transponder die Bos-Nummer des Trägers enthält
    /// </summary>
    public bool IsBosNumber { get; set; }

    public Transponder() { }

    /// <summary>
    /// Fills each public property whose name appears as a key in the string, converting with the
    /// invariant culture. Keys with no matching property are ignored and missing ones keep their
    /// defaults; a value that cannot be converted throws.
    /// </summary>
    public Transponder(string rawKvstr)
    {
        var kvstr = new TTKeyValueStr(KeyValStrSepChar, KeyValStrRelationChar, rawKvstr);
        // GetType() returns the runtime type, so a TransponderNfc also reads MaskId, EquipmentId
        // and its other own properties.
        foreach (var propInfo in GetType().GetProperties())
        {
            if (kvstr.ContainsKey(propInfo.Name))
            {
                var converter = TypeDescriptor.GetConverter(propInfo.PropertyType);
                propInfo.SetValue(this, converter.ConvertFromInvariantString((string) kvstr[propInfo.Name]));
            }
        }
    }

    /// <summary>
    /// Writes every public property as text. Values containing '#' or '+' would clash with the
    /// separators, since they are written unescaped.
    /// </summary>
    public string ToKeyValueStr()
    {
        TTKeyValueStr kvstr = new(KeyValStrSepChar, KeyValStrRelationChar);

        foreach (var propInfo in GetType().GetProperties())
            kvstr.Add(propInfo.Name, Convert.ToString(propInfo.GetValue(this), CultureInfo.InvariantCulture) ?? string.Empty);

        return kvstr.ToString();
    }

    public static Transponder FromKeyValueStr(string rawKvstr)
    {
        return new Transponder(rawKvstr);
    }
}

public class TransponderRfid : Transponder
{

}

public class TransponderNfc : Transponder
{
    public string MaskId { get; set; } = string.Empty;
    public string EquipmentId { get; set; } = string.Empty;
    public int AvgLossOfPressure { get; set; }
    public bool IsChemicalQualified { get; set; }
}
