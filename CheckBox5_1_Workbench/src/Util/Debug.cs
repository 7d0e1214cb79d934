/*
 * Scans a log file and, from the first line containing "ESZNR" on, collects lines longer than 50
 * characters into the returned text, each ended with CRLF. Lines containing "ParNr." in that
 * section are also parsed into parameter entries appended to the caller's list.
 */
using CheckBox5_1_Workbench.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace CheckBox5_1_Workbench.Util
{
    class Debug
    {
        public static String LoadErrorLogFile(String filepath, ref List<DbParameterModel> parameterList)
        {
            var CBXerrorLogList = File.ReadAllLines(filepath);
            var TTData = string.Empty;
            bool isModuleErrorLogPart = false;

            foreach (var log in CBXerrorLogList)
            {
                // The flag is never reset, so every line after the first match is part of the
                // section.
                if (log.Contains("ESZNR"))
                    isModuleErrorLogPart = true;

                if (isModuleErrorLogPart)
                {
                    // The length test is separate from the "ParNr." test, so one line can be both
                    // copied and parsed.
                    if (log.Length > 50)
                        TTData += log + "\r\n";

                    if (log.Contains("ParNr."))
                    {
                        // Expects "label:number,label:number". Example: "ParNr.:12,Val:-3" gives
                        // ParameterNr 12 and Value -3. Missing separators or non-numeric text
                        // throw.
                        var parts = log.Split(',');
                        parameterList.Add(new DbParameterModel()
                        {
                            ParameterNr = int.Parse(parts[0].Split(':')[1]),
                            Value = short.Parse(parts[1].Split(':')[1])
                        });
                    }
                }
            }

            return TTData;
        }
    }
}
