/*
 * Declares the Tmds.DBus proxy for wpa_supplicant's WPS interface: StartAsync begins a WPS run and
 * returns a result dictionary, CancelAsync stops it, and the watchers report events and received
 * credentials.
 */
using System;
using Tmds.DBus;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace wpa_supplicant1.DBus
{
    [DBusInterface("fi.w1.wpa_supplicant1.Interface.WPS")]
    interface IWPS : IDBusObject
    {
        Task<IDictionary<string, object>> StartAsync(IDictionary<string, object> Args);
        Task CancelAsync();
        Task<IDisposable> WatchEventAsync(Action<(string Name, IDictionary<string, object> Args)> handler, Action<Exception> onError = null);
        Task<IDisposable> WatchCredentialsAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        /// <summary>
        /// Unlike WatchPropertiesAsync, this subscribes to a PropertiesChanged signal declared on
        /// this WPS interface itself.
        /// </summary>
        Task<IDisposable> WatchPropertiesChangedAsync(Action<IDictionary<string, object>> handler, Action<Exception> onError = null);
        Task<T> GetAsync<T>(string prop);
        Task<WPSProperties> GetAllAsync();
        Task SetAsync(string prop, object val);
        Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
    }
}
