using System;

namespace Syvetra.Comm
{
    /// <summary>
    /// Classe parte de todo boundle para defininicoes da DLL em geral
    /// </summary>
    public class CommDescriptor
    {
        /// <summary>
        /// Descriptive metadata only; no member in these files reads these strings, so any may be
        /// null.
        /// </summary>
        public String Name { get; set; }
        public String Version { get; set; }
        public String Author { get; set; }
        public String Description { get; set; }
    }
}
