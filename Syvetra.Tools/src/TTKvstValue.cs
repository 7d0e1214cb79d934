/*
 * Holds one value of a key/value string: either text in strValue, where numbers are kept as
 * uppercase hex, or nested TTKeyValueStr instances in a list. BackFieldType records the form
 * chosen, and ToString(bool) uses it to write the value back in the bracket syntax the string
 * constructor reads. That constructor sorts raw text by its outer brackets and by whether it
 * parses as hex, recursing into TTKeyValueStr for nested parts. The implicit conversions read the
 * stored text back as signed or unsigned numbers, a flag, or the nested instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Syvetra.Tools
{
    public class TTKvstValue
    {
        /// <summary>
        /// Stays empty for nested values, so for them the string conversion gives "" and the number
        /// conversions give zero.
        /// </summary>
        string strValue = string.Empty;

        /// <summary>
        /// Empty for text and numbers; one element for a single nested instance, any count for a
        /// list.
        /// </summary>
        List<TTKeyValueStr> keyValueStrValues = new List<TTKeyValueStr>();

        /// <summary>
        /// value must not be null. The order of checks is list, single nested, hex number, plain
        /// string. Example: "-5" and "" stay strings, because HexNumber allows no sign and needs at
        /// least one digit.
        /// </summary>
        public TTKvstValue(char separatorChar, char relationChar, string value)
        {
            long dummyParsedLong = 0L;
            int bracketCount = 0;
            if (value.StartsWith("[") && value.EndsWith("]"))
            {
                // Trim removes all leading and trailing '[' and ']', so "[{a=1,},{a=2,},]" leaves
                // "{a=1,},{a=2,}," for the loop.
                value = value.Trim('[', ']');
                keyValueStrValues.Clear();
                var rawStrBuilder = new StringBuilder();
                foreach (var ch in value)
                {
                    // Only braces are counted here; square brackets inside an element are copied
                    // as text.
                    if (ch == '{')
                    {
                        bracketCount++;
                    }
                    else if (ch == '}')
                    {
                        bracketCount--;
                    }

                    // A brace opening depth 1 starts an element and discards text gathered since
                    // the last one, such as the comma in "},{". A brace closing back to depth 0
                    // ends the element. Deeper braces are copied, so nested instances stay intact,
                    // and text after the last closing brace is never used.
                    if (ch == '{' && bracketCount == 1)
                    {
                        rawStrBuilder.Remove(0, rawStrBuilder.Length);
                    }
                    else if (ch == '}' && bracketCount == 0)
                    {
                        // Elements get the same separator and relation characters but the default
                        // encoding.
                        keyValueStrValues.Add(new TTKeyValueStr(separatorChar, relationChar, rawStrBuilder.ToString()));
                    }
                    else
                    {
                        rawStrBuilder.Append(ch);
                    }
                }
                BackFieldType = typeof(List<TTKeyValueStr>);
            }
            else if (value.StartsWith("{") && value.EndsWith("}"))
            {
                // Exactly one character is cut from each end, so inner braces survive.
                value = value.Substring(1, value.Length - 2);
                keyValueStrValues.Clear();
                keyValueStrValues.Add(new TTKeyValueStr(separatorChar, relationChar, value));
                BackFieldType = typeof(TTKeyValueStr);
            }
            else if (long.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out dummyParsedLong))
            {
                strValue = value;
                BackFieldType = dummyParsedLong.GetType();
            }
            else
            {
                strValue = value;
                BackFieldType = value.GetType();
            }
        }

        public TTKvstValue(string value)
            : this(',', '=', value)
        { }

        public TTKvstValue(int value)
        {
            // Stored as uppercase two's-complement hex. For example, -1 becomes "FFFFFFFF" as an
            // int and "FFFFFFFFFFFFFFFF" as a long. A positive value whose first digit has its top
            // bit set gets a leading zero, so the readers don't take it for a negative one.
            strValue = value.ToString("X", CultureInfo.InvariantCulture);
            if (value >= 0 && strValue[0] >= '8') strValue = "0" + strValue;
            BackFieldType = value.GetType();
        }

        /// <summary>
        /// Example: 8 gives "8", padded to "08", so the long reader sees length 2 with bit 0x80
        /// clear and returns 8, not -8; 200 gives "C8", then "0C8".
        /// </summary>
        public TTKvstValue(long value)
        {
            strValue = value.ToString("X", CultureInfo.InvariantCulture);
            if (value >= 0 && strValue[0] >= '8') strValue = "0" + strValue;
            BackFieldType = value.GetType();
        }

        public TTKvstValue(TTKeyValueStr value)
        {
            keyValueStrValues.Clear();
            keyValueStrValues.Add(value);
            BackFieldType = value.GetType();
        }

        /// <summary>
        /// The sequence is copied into a new list, and ToString writes it bracketed even with one
        /// or zero elements.
        /// </summary>
        public TTKvstValue(IEnumerable<TTKeyValueStr> value)
        {
            keyValueStrValues = new List<TTKeyValueStr>(value);
            BackFieldType = typeof(List<TTKeyValueStr>);
        }

        /// <summary>
        /// Only the first nested instance is searched; a missing key there throws
        /// KeyNotFoundException.
        /// </summary>
        public TTKvstValue this[string key]
        {
            get
            {
                if (keyValueStrValues.Count > 0)
                {
                    return keyValueStrValues[0][key];
                }
                throw new TTKeyValueStrException("No nested key-value-string with " + key + " found!");
            }
        }

        public TTKeyValueStr this[int i]
        {
            get
            {
                if (keyValueStrValues.Count == 0)
                {
                    throw new TTKeyValueStrException("No nested key-value-string-array found!");
                }
                if (keyValueStrValues.Count > i)
                {
                    return keyValueStrValues[i];
                }
                throw new TTKeyValueStrException(string.Format("Index {0} is out of range!", i));
            }
        }

        public static implicit operator string(TTKvstValue value)
        {
            return value.strValue;
        }

        /// <summary>
        /// Text of length 1, 2, 4 or 8 is read as two's complement of that width, by subtracting 2
        /// to the power of its bit count when the top bit is set. "FFFFFFFF" parses to 4294967295
        /// and becomes -1, and "F" gives 15 - 16 = -1. "0C8" has length 3 and stays 200. Sixteen
        /// digits need no adjustment, since long.Parse already reads them as two's complement.
        /// </summary>
        public static implicit operator long(TTKvstValue value)
        {
            if (string.IsNullOrEmpty(value.strValue))
            {
                return 0L;
            }
            var parsedVal = long.Parse(value.strValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            switch (value.strValue.Length)
            {
                case 1:
                    if ((parsedVal & 0x8) > 0)
                        parsedVal -= 16L;
                    break;
                case 2:
                    if ((parsedVal & 0x80) > 0)
                        parsedVal -= 256L;
                    break;
                case 4:
                    if ((parsedVal & 0x8000) > 0)
                        parsedVal -= 65536L;
                    break;
                case 8:
                    if ((parsedVal & 0x80000000) > 0)
                        parsedVal -= 4294967296L;
                    break;
                default:
                    break;
            }
            return parsedVal;
        }

        /// <summary>
        /// No sign adjustment: "FF" gives 255 here but -1 through the long reader.
        /// </summary>
        public static implicit operator ulong(TTKvstValue value)
        {
            if (string.IsNullOrEmpty(value.strValue))
            {
                return 0UL;
            }
            return ulong.Parse(value.strValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The same widths as the long reader except 8, where int.Parse itself already gives the
        /// negative value, as with "FFFFFFFF" giving -1.
        /// </summary>
        public static implicit operator int(TTKvstValue value)
        {
            if (string.IsNullOrEmpty(value.strValue))
            {
                return 0;
            }
            var parsedVal = int.Parse(value.strValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            switch (value.strValue.Length)
            {
                case 1:
                    if ((parsedVal & 0x8) > 0)
                        parsedVal -= 16;
                    break;
                case 2:
                    if ((parsedVal & 0x80) > 0)
                        parsedVal -= 256;
                    break;
                case 4:
                    if ((parsedVal & 0x8000) > 0)
                        parsedVal -= 65536;
                    break;
                default:
                    break;
            }
            return parsedVal;
        }

        public static implicit operator uint(TTKvstValue value)
        {
            if (string.IsNullOrEmpty(value.strValue))
            {
                return 0U;
            }
            return uint.Parse(value.strValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True only for the value 1, so "1" and "01" are true, while "2" or "FF" are false.
        /// </summary>
        public static implicit operator bool(TTKvstValue value)
        {
            if (string.IsNullOrEmpty(value.strValue))
            {
                return false;
            }
            return long.Parse(value.strValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture) == 1L;
        }

        /// <summary>
        /// For a text or number value the list is empty and List's indexer throws.
        /// </summary>
        public static implicit operator TTKeyValueStr(TTKvstValue value)
        {
            return value.keyValueStrValues[0];
        }

        /// <summary>
        /// Returns a copy, so changing the array leaves this value unchanged.
        /// </summary>
        public static implicit operator TTKeyValueStr[](TTKvstValue value)
        {
            return value.keyValueStrValues.ToArray();
        }

        /// <summary>
        /// Runs the string constructor's full classification with ',' and '=', so assigned text can
        /// become a number or a nested value.
        /// </summary>
        public static implicit operator TTKvstValue(string value)
        {
            return new TTKvstValue(value);
        }

        /// <summary>
        /// An int also lands here through the standard int-to-long conversion, so it is stored with
        /// BackFieldType long.
        /// </summary>
        public static implicit operator TTKvstValue(long value)
        {
            return new TTKvstValue(value);
        }

        /// <summary>
        /// Each To method below applies the matching implicit conversion to this instance.
        /// </summary>
        public long ToLong()
        {
            return this;
        }

        public ulong ToULong()
        {
            return this;
        }

        public int ToInt()
        {
            return this;
        }

        public uint ToUInt()
        {
            return this;
        }

        public bool ToBool()
        {
            return this;
        }

        public TTKeyValueStr ToKeyValueStr()
        {
            return this;
        }

        public TTKeyValueStr[] ToKeyValueStrArray()
        {
            return (TTKeyValueStr[])this;
        }

        /// <summary>
        /// Numbers and strings return their stored text. internalComposite adds braces around a
        /// single nested instance, which TTKeyValueStr.ToString requests for values in pairs. Lists
        /// are always bracketed, and each element is written as {...} with a literal comma that the
        /// list parser discards.
        /// </summary>
        internal string ToString(bool internalComposite)
        {
            if (BackFieldType == typeof(string))
            {
                return strValue;
            }
            else if (BackFieldType == typeof(int) || BackFieldType == typeof(long))
            {
                return strValue;
            }
            else if (BackFieldType == typeof(TTKeyValueStr))
            {
                var strBuilder = new StringBuilder();
                if (internalComposite)
                {
                    strBuilder.Append('{');
                }
                strBuilder.Append(keyValueStrValues[0].ToString());
                if (internalComposite)
                {
                    strBuilder.Append('}');
                }
                return strBuilder.ToString();
            }
            else if (BackFieldType == typeof(List<TTKeyValueStr>))
            {
                var strBuilder = new StringBuilder();
                strBuilder.Append('[');
                foreach (var kvs in keyValueStrValues)
                {
                    strBuilder.Append('{');
                    strBuilder.Append(kvs.ToString());
                    strBuilder.Append("},");
                }
                strBuilder.Append(']');
                return strBuilder.ToString();
            }
            else
            {
                // Reached only when the public BackFieldType setter has put another type or null
                // there.
                return string.Empty;
            }
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Set by every constructor to the form the value was stored in.
        /// </summary>
        public Type BackFieldType { get; set; }

        public TTKeyValueStr[] Array => keyValueStrValues.ToArray();

        /// <summary>
        /// With no nested instance, returns a fresh empty one that is not stored, so adding to it
        /// does not change this value.
        /// </summary>
        public TTKeyValueStr KeyValStr => keyValueStrValues.Count > 0 ? keyValueStrValues[0] : new TTKeyValueStr();
    }
}
