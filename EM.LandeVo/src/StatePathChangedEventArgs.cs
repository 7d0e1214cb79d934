using System;

namespace EM.LandeVo
{
    /// <summary>
    /// Active path of the machine before and after a cycle, names joined with '.' from the root.
    /// </summary>
    public class StatePathChangedEventArgs : EventArgs
    {
        public StatePathChangedEventArgs(string oldStatePath, string newStatePath)
        {
            OldStatePath = oldStatePath;
            NewStatePath = newStatePath;
        }

        public string OldStatePath { get; }

        public string NewStatePath { get; }
    }
}
