/*
 * A single shared string-keyed dictionary of objects, created on first read of Instance and reused
 * afterwards.
 */
using System.Collections.Generic;

namespace EM.LandeVo
{
    class VarsDictionary : Dictionary<string, object>
    {
        private static VarsDictionary _instance;

        public static VarsDictionary Instance => _instance ?? (_instance = new VarsDictionary());
        
    }
}
