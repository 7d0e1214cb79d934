using System;
using System.Collections.Generic;
using CheckBox5_1_Workbench.Data;

namespace CheckBox5_1_Workbench
{
    /// <summary>
    /// Rights of the current session: set at start-up (no login, /torvedex_service) or by the
    /// login window, read by the screens that edit data.
    /// </summary>
    internal class Authorization
    {
        /// <summary>
        /// Lowest user level that may edit in a window; windows not listed need ADMIN.
        /// </summary>
        private static readonly Dictionary<string, USERLEVEL> _windowLevels = new Dictionary<string, USERLEVEL>
        {
            { "EditProtocolWindow", USERLEVEL.USER3 },
            { "EditDeviceWindow", USERLEVEL.USER3 },
            { "EditUserWindow", USERLEVEL.USER5 },
        };

        public USERLEVEL Userlevel { get; set; } = USERLEVEL.NONE;
        public DISP_USERDATA DispUserData { get; set; } = DISP_USERDATA.NONE;
        public Guid Organisation { get; set; } = Guid.Empty;
        public Guid LoggedInUserId { get; set; } = Guid.Empty;

        /// <summary>
        /// True when the current user level reaches the level the named window needs.
        /// </summary>
        public static bool IsAuthorized(string windowName)
        {
            USERLEVEL needed;
            if (!_windowLevels.TryGetValue(windowName, out needed))
            {
                needed = USERLEVEL.ADMIN;
            }
            return Context.RuntimeContext.Authorization.Userlevel >= needed;
        }
    }
}
