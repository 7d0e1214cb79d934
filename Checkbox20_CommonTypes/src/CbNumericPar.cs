/*
 * Adds a short ParId to the base numeric and string parameter types. The full constructors pass
 * the defaults, limits and user level to the base and then set ParId, while the empty constructors
 * leave it at 0.
 */
using Syvetra.Tools;

namespace Checkbox20_CommonTypes;

[Serializable]
public class CbNumericPar<T> : NumericPar<T> where T : struct
{
    public CbNumericPar(short parId, T defaultValue, T minValue, T maxValue, short userlevel) : base(defaultValue,
        minValue, maxValue, userlevel)
    {
        ParId = parId;
    }

    public CbNumericPar()
    {
    }

    public short ParId { get; set; }
}

[Serializable]
public class CbStringPar : StringPar
{
    public CbStringPar(short parId, string defaultValue, short maxLength, short userlevel) : base(defaultValue,
        maxLength, userlevel)
    {
        ParId = parId;
    }

    // ReSharper disable once UnusedMember.Global
    public CbStringPar()
    {
    }

    public short ParId { get; set; }
}
