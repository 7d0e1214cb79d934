// Stand-in for the evrilix.Reporting exceptions and the return-code check of the storage API.
using System;

namespace evrilix.Reporting
{
    public class ListLabelException : Exception
    {
        public ListLabelException() { }
        public ListLabelException(string message) : base(message) { }
    }

    /// <summary>The user cancelled a dialog.</summary>
    public class LL_User_Aborted_Exception : ListLabelException
    {
        public LL_User_Aborted_Exception() : base("Aborted by the user.") { }
    }

    /// <summary>A preview or layout storage could not be opened.</summary>
    public class LLSTG_NoStorage_Exception : ListLabelException
    {
        public LLSTG_NoStorage_Exception() : base("No storage.") { }
    }

    public static class LLException
    {
        /// <summary>Negative return codes of the native calls are errors.</summary>
        public static int CheckReturn(int returnValue)
        {
            if (returnValue < 0)
                throw new ListLabelException(string.Format("Reporting library error {0}.", returnValue));
            return returnValue;
        }
    }
}
