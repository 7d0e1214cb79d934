/*
 * Stores a set of key/value pairs and converts it to and from flat text such as a=1,b={c=2,},.
 * Parsing walks the text one character at a time and switches between key and value on the
 * relation and separator characters. A bracket depth counter stops characters inside {} or [] from
 * ending a key or value. Each raw value goes to TTKvstValue, which makes it a number, a string,
 * one nested instance or a list of them, so nesting recurses through both classes. ToString
 * reverses this, and incoming strings first pass through ConvertEncoding.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Syvetra.Tools
{
    public class TTKeyValueStr : IEnumerable<KeyValuePair<string, TTKvstValue>>
    {
        const char DefaultSepChar = ',';

        const char DefaultRelationChar = '=';

        /// <summary>
        /// Target encoding for strings entering through Add and FromString, fixed at construction;
        /// nested instances built by TTKvstValue get the default choice instead of this one.
        /// </summary>
        readonly Encoding encoding;

        /// <summary>
        /// Add and FromString throw ArgumentException on a repeated key, while the indexer setter
        /// overwrites.
        /// </summary>
        Dictionary<string, TTKvstValue> backDict = new Dictionary<string, TTKvstValue>();

        char separatorChar = DefaultSepChar;

        char relationChar = DefaultRelationChar;

        /// <summary>
        /// Without an encoding, code page 1252 is used when the runtime lists it, else UTF-8. A
        /// null or empty raw string leaves the instance empty; otherwise it is parsed at once.
        /// </summary>
        public TTKeyValueStr(char separatorChar, char relationChar, string keyValueRawStr, Encoding encoding)
        {
            this.separatorChar = separatorChar;
            this.relationChar = relationChar;
            if (encoding != null)
            {
                this.encoding = encoding;
            }
            else if (Encoding.GetEncodings().SingleOrDefault(en => en.CodePage == 1252) != null)
            {
                this.encoding = Encoding.GetEncoding(1252);
            }
            else
            {
                this.encoding = Encoding.UTF8;
            }
            if (!string.IsNullOrEmpty(keyValueRawStr))
            {
                FromString(keyValueRawStr);
            }
        }

        public TTKeyValueStr(char separatorChar, char relationChar, Encoding encoding)
            : this(separatorChar, relationChar, null, encoding)
        { }

        public TTKeyValueStr(char separatorChar, char relationChar, string keyValueRawStr)
            : this(separatorChar, relationChar, keyValueRawStr, null)
        { }

        public TTKeyValueStr(char separatorChar, char relationChar)
            : this(separatorChar, relationChar, null, null)
        { }

        public TTKeyValueStr(string keyValueRawStr, Encoding encoding)
            : this(DefaultSepChar, DefaultRelationChar, keyValueRawStr, encoding)
        { }

        public TTKeyValueStr(string keyValueRawStr)
            : this(DefaultSepChar, DefaultRelationChar, keyValueRawStr, null)
        { }

        public TTKeyValueStr(Encoding encoding)
            : this(DefaultSepChar, DefaultRelationChar, null, encoding)
        { }

        public TTKeyValueStr()
            : this(DefaultSepChar, DefaultRelationChar, null, null)
        { }

        /// <summary>
        /// Reading a missing key throws KeyNotFoundException. Assigning a string or number goes
        /// through TTKvstValue's implicit conversions, so "1A" is stored as a hex long.
        /// </summary>
        public TTKvstValue this[string key]
        {
            get { return backDict[key]; }
            set { backDict[key] = value; }
        }

        /// <summary>
        /// Changing either character affects later parsing and ToString only; nested instances
        /// already parsed keep the characters they were built with.
        /// </summary>
        public char SeparatorChar
        {
            get { return separatorChar; }
            set { separatorChar = value; }
        }

        public char RelationChar
        {
            get { return relationChar; }
            set { relationChar = value; }
        }

        /// <summary>
        /// Encodes with srcEncoding, converts the bytes to the instance encoding and decodes them.
        /// Characters either encoding cannot represent are replaced by its fallback, even when both
        /// encodings are the same.
        /// </summary>
        private string ConvertEncoding(string srcStr, Encoding srcEncoding)
        {
            var srcBytes = srcEncoding.GetBytes(srcStr);
            var convertedBytes = Encoding.Convert(srcEncoding, encoding, srcBytes);
            return encoding.GetString(convertedBytes);
        }

        public bool ContainsKey(string key)
        {
            return backDict.ContainsKey(key);
        }

        /// <summary>
        /// The value is parsed exactly like text read by FromString, so "10" becomes a long that
        /// reads back as 16, "{x=1,}" a nested instance and "hello" a string.
        /// </summary>
        public void Add(string key, string value, Encoding encoding)
        {
            value = ConvertEncoding(value, encoding);
            backDict.Add(key, new TTKvstValue(separatorChar, relationChar, value));
        }

        public void Add(string key, string value)
        {
            Add(key, value, this.encoding);
        }

        public void Add(string key, int value)
        {
            backDict.Add(key, new TTKvstValue(value));
        }

        public void Add(string key, long value)
        {
            backDict.Add(key, new TTKvstValue(value));
        }

        /// <summary>
        /// The nested instance is kept by reference, so later changes to it appear in this
        /// instance's ToString.
        /// </summary>
        public void Add(string key, TTKeyValueStr nestedKeyValueStr)
        {
            backDict.Add(key, new TTKvstValue(nestedKeyValueStr));
        }

        public void Add(string key, IEnumerable<TTKeyValueStr> nestedKeyValueStrArray)
        {
            backDict.Add(key, new TTKvstValue(nestedKeyValueStrArray));
        }

        public void FromString(string keyValueRawStr, Encoding encoding)
        {
            keyValueRawStr = ConvertEncoding(keyValueRawStr, encoding);
            // Counts { and [ together as one depth, across both key and value text.
            var bracketCount = 0;
            var keyStrBuilder = new StringBuilder();
            var valueStrBuilder = new StringBuilder();
            ParseState state = ParseState.PARSE_KEY;
            foreach (var ch in keyValueRawStr)
            {
                switch (state)
                {
                    case ParseState.PARSE_KEY:
                        // The relation character ends the key only outside brackets and is not
                        // kept.
                        if (ch == this.relationChar && bracketCount == 0)
                        {
                            state = ParseState.PARSE_VALUE;
                        }
                        else
                        {
                            keyStrBuilder.Append(ch);
                        }
                        if (ch == '{' || ch == '[')
                        {
                            bracketCount++;
                        }
                        else if (ch == '}' || ch == ']')
                        {
                            bracketCount--;
                        }
                        break;
                    case ParseState.PARSE_VALUE:
                        // In a=1,b={c=2,}, the comma inside the braces is at depth 1 and stays in
                        // b's value; the comma after } stores b with raw value {c=2,}. A pair is
                        // stored only when this separator is met, and ToString ends every pair,
                        // including the last, with one.
                        if (ch == this.separatorChar && bracketCount == 0)
                        {
                            // A duplicate key throws here, leaving the pairs stored before it in
                            // place.
                            backDict.Add(keyStrBuilder.ToString(), new TTKvstValue(this.separatorChar, this.relationChar, valueStrBuilder.ToString()));
                            keyStrBuilder.Remove(0, keyStrBuilder.Length);
                            valueStrBuilder.Remove(0, valueStrBuilder.Length);
                            state = ParseState.PARSE_KEY;
                        }
                        else
                        {
                            valueStrBuilder.Append(ch);
                        }
                        if (ch == '{' || ch == '[')
                        {
                            bracketCount++;
                        }
                        else if (ch == '}' || ch == ']')
                        {
                            bracketCount--;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        public void FromString(string keyValueRawStr)
        {
            FromString(keyValueRawStr, this.encoding);
        }

        /// <summary>
        /// ToString(true) wraps a single nested instance in braces and a list in brackets, the
        /// forms FromString reads back. Pair order follows the dictionary's enumeration.
        /// </summary>
        public override string ToString()
        {
            var strBuilder = new StringBuilder();
            foreach (var pair in backDict)
            {
                strBuilder.Append(pair.Key);
                strBuilder.Append(this.relationChar);
                strBuilder.Append(pair.Value.ToString(true));
                strBuilder.Append(this.separatorChar);
            }
            return strBuilder.ToString();
        }

        public IEnumerator<KeyValuePair<string, TTKvstValue>> GetEnumerator()
        {
            return backDict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return backDict.GetEnumerator();
        }

        enum ParseState
        {
            PARSE_KEY = 0,
            PARSE_VALUE = 1,
        }
    }
}
