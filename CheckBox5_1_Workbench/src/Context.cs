/*
 * Holds one shared RuntimeContext, built and initialized by the static constructor the first time
 * Context is used.
 */
using log4net;

namespace CheckBox5_1_Workbench
{
    internal static class Context
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Context));

        internal static RuntimeContext RuntimeContext { get; private set; }

        static Context()
        {

                RuntimeContext = new RuntimeContext();
                RuntimeContext.Init();
        }
    }
}
