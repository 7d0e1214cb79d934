using Checkbox20_CommonTypes;

namespace Checkbox20Device
{
    internal class CbStandbyControl
    {
        public void KeepAlive() { }
        public void ChangeMode(StandbyMode mode) { }
    }

    internal static class CbStandbyManager
    {
        public static bool Enabled { get; set; } = true;
        public static CbStandbyControl AcquireStandbyControl(string name) => new CbStandbyControl();
    }
}
