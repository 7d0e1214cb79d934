using System;
using System.Collections;
using System.Collections.Specialized;

namespace Util
{
    /// <summary>
    /// Take a string[] and allows indexing of switches (case insensitive) and a few other things.
    /// 
    /// Indexing by "/x" allows access to "switches"
    /// "test.exe /switch1 parm1 /switch2"
    ///    cmdLine["switch1"] -> "parm1"
    ///    cmdLine["switch2"] -> null
    ///    cmdLine["switch3"] -> null
    /// Switches can be delimited by '-' or '/'. Only the first character is used to denote a "switch".
    /// "test.exe -switch1 /switch2" -> both considered switches
    /// "test.exe -switch=123" -> one switch, "switch" -- see below
    /// 
    /// Simple inline testing with "=" gets added as switches with vals
    /// "test.exe /switch1=123 /switch2=hello"
    ///    cmdLine["switch1"] -> "123"
    ///    cmdLine["switch2"] -> "hello"
    ///    
    ///    "test.exe ?" -> cmdLine["?"] -> "true"
    /// </summary>
    public class CommandLine
    {
        // Holds the command-line arguments.
        private ArrayList _args = new ArrayList();

        // Holds the command-line "switches".
        private StringDictionary _switches = new StringDictionary();

        /// <summary>
        /// Built on first access from Environment.GetCommandLineArgs and reused afterwards. That
        /// array starts with the program path, which therefore lands in Args.
        /// </summary>
        private static CommandLine _theCommandLine;
        /// <summary>
        /// Static call returns a readonly object representing the command line for this application
        /// </summary>
        public static CommandLine TheCommandLine
        {
            get
            {
                if (_theCommandLine == null)
                    _theCommandLine = new CommandLine(Environment.GetCommandLineArgs());
                return _theCommandLine;
            }
        }

        /// <summary>
        /// Gets the command-line args as an array.
        /// </summary>
        public string[] Args
        {
            get
            {
                Array val = _args.ToArray(typeof(string));
                // Tiny bit of vodoo to get around a bug where ToArray(typeof(string)) doesn't appear to be returning
                // a string[] type.  Basically it is doing what ToArray is supposed to, and casting is required.
                return (string[])val;
            }
        }
        public StringDictionary Switches
        {
            get
            {
                return _switches;
            }
        }

        /// <summary>
        /// Indexer to access an individual command-line arg.
        /// </summary>
        public string this[string key]
        {
            get
            {
                return _switches[key];
            }
        }

        /// <summary>
        /// Bare words count as positional args only until the first switch; later bare words that
        /// are not taken as a switch value are dropped. StringDictionary.Add throws on a repeated
        /// key, so "/a /A" or "/a /a" makes the constructor throw.
        /// </summary>
        public CommandLine(string[] args)
        {
            bool bLookForParms = false;
            for (int i=0;i<args.Length;i++)
            {
                // Get trimmed arg
                string arg = args[i].Trim();

                if ((arg.StartsWith("/")) || (arg.StartsWith("-")) )
                {
                    bLookForParms = true;

                    // The prefix is removed before trimming, so "/ x" gives the key "x".
                    string key = arg.Substring(1).Trim();
                    string val=null;

                    // Splits at the first '=' only: "/a=b=c" gives key "a" and value "b=c".
                    string[] toks = key.Split(new char[]{ '=' },2);
                    if (toks.Length == 2)
                    {
                        key = toks[0];
                        val = toks[1];
                        _switches.Add(key, val);
                    }
                    else
                    {
                        // A following word that starts with '/' or '-' is never taken as a value,
                        // so "/n -5" gives two switches, "n" with no value and "5". The next arg
                        // is tested untrimmed, while the arg itself is trimmed.
                        if ( (i+1 < args.Length ) &&
                            !args[i+1].StartsWith("/") && !args[i+1].StartsWith("-") )
                        {
                            _switches.Add(key, args[i+1]);
                            // Skips the word just used as the value.
                            i +=1;
                        }
                        else
                            _switches.Add(key, null);
                    }
                }
                else
                {
                    // "?" is only turned into a switch before any other switch has been seen.
                    if (!bLookForParms)
                    {
                    //    Single "?" are switches...
                        if (arg == "?")
                            _switches.Add("?", "true");
                        else
                            _args.Add(arg);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the switch was found.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool ContainsSwitch(string key)
        {
            // StringDictionary keys are case-insensitive, so "Debug" and "debug" are the same
            // switch.
            return _switches.ContainsKey(key);
        }

        /// <summary>
        /// Returns the value of a switch as a string
        /// </summary>
        /// <param name="key">switch key (without "-" or "/" delimiter)</param>
        /// <param name="defaultValue">default value</param>
        /// <returns></returns>
        public string GetSwitch(string key, string defaultValue)
        {
            // A switch given without a value returns null here, not the default.
            string val;
            if (ContainsSwitch(key))
                val = this[key];
            else
                val = defaultValue;
            return val;
        }

        /// <summary>
        /// Returns the value of a switch as a bool
        /// </summary>
        /// <param name="key">switch key (without "-" or "/" delimiter)</param>
        /// <param name="defaultValue">default value</param>
        /// <returns>If a switch value cannot be read as a number or a bool, the default value is returned</returns>
        public bool GetSwitchAsBoolean(string key, bool defaultValue)
        {
            bool val;
            if (ContainsSwitch(key))
            {
                try
                {
                    string s = this[key];
                    int i=0;
                    // Any integer decides the result, and only 1 is true, so "2" gives false.
                    // Otherwise only "true" or "false" (any case) are read; anything else,
                    // including no value, gives the default.
                    if (Int32.TryParse(s, out i))
                        val = (i == 1);
                    else
                    {
                        bool b2 = defaultValue;
                        if (Boolean.TryParse(s, out b2))
                            val = b2;
                        else
                            val = defaultValue;
                    }
                }
                catch (FormatException)
                {
                    val = defaultValue;
                }
            }
            else
                val = defaultValue;

            return val;
        }
        
        /// <summary>
        /// Returns the value of a switch as a bool
        /// </summary>
        /// <param name="key">switch key (without "-" or "/" delimiter)</param>
        /// <returns>If a switch does not have a value, TRUE is returned (use boolean switches)</returns>
        public bool GetSwitchAsBoolean(string key)
        {
            bool val;
            if (ContainsSwitch(key))
            {
                try
                {
                    string s = this[key];
                    // A bare switch means true. "1" makes Boolean.Parse throw FormatException,
                    // which gives false.
                    if (string.IsNullOrEmpty(s))
                        val = true;
                    else
                        val = Boolean.Parse(s);
                }
                catch (FormatException)
                {
                    val = false;
                }
            }
            else
                val = false;

            return val;
        }
        
        // Returns the value of a command-line switch as an int.
        public int GetSwitchAsInt(string key, int defaultValue)
        {
            int val;
            if (ContainsSwitch(key))
            {
                // Text like "12abc", a missing value or an out-of-range number falls back to
                // the default.
                if (!Int32.TryParse(this[key], out val))
                    val = defaultValue;
            }
            else
                return defaultValue;
            return val;
        }

        /// <summary>
        /// Ad any "switches" in the passed StringDictionary to the current command-line
        /// </summary>
        /// <param name="dic"></param>
        public void MergeSwitches(IDictionary dic)
        {
            // Switches already present win over merged ones. Entries with a non-string key are
            // skipped, and a non-string value is stored as null.
            foreach (DictionaryEntry de in dic)
            {
                string key = de.Key as string;
                string val = de.Value as string;
                if ( key != null && ! _switches.ContainsKey(key))
                    _switches.Add(key, val);
            }
        }
    }
}
