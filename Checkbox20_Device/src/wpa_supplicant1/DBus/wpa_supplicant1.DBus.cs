/*
 * Declares a typed C# view of a wpa_supplicant1 D-Bus object's properties using Tmds.DBus. The
 * dictionary-marked class holds all seven properties together as one snapshot. The extension
 * methods instead read or write a single property at a time, by passing its D-Bus name to GetAsync
 * or SetAsync on an IWpaSupplicant1 proxy.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using global::Tmds.DBus;
using ObjectPath = global::Tmds.DBus.ObjectPath;

namespace wpa_supplicant1.DBus
{
	/// <summary>
	/// The Dictionary attribute lets Tmds.DBus fill these members from a name-to-value property
	/// dictionary; any property that is absent keeps its C# default, such as null arrays or false.
	/// </summary>
	[Dictionary]
	class WpaSupplicant1Properties
	{
		private string _debugLevel = default(string);
		public string DebugLevel
		{
			get
			{
				return _debugLevel;
			}

			set
			{
				_debugLevel = value;
			}
		}

		private bool _debugTimestamp = default(bool);
		public bool DebugTimestamp
		{
			get
			{
				return _debugTimestamp;
			}

			set
			{
				_debugTimestamp = value;
			}
		}

		private bool _debugShowKeys = default(bool);
		public bool DebugShowKeys
		{
			get
			{
				return _debugShowKeys;
			}

			set
			{
				_debugShowKeys = value;
			}
		}

		private ObjectPath[] _interfaces = default(ObjectPath[]);
		public ObjectPath[] Interfaces
		{
			get
			{
				return _interfaces;
			}

			set
			{
				_interfaces = value;
			}
		}

		private string[] _eapMethods = default(string[]);
		public string[] EapMethods
		{
			get
			{
				return _eapMethods;
			}

			set
			{
				_eapMethods = value;
			}
		}

		private string[] _capabilities = default(string[]);
		public string[] Capabilities
		{
			get
			{
				return _capabilities;
			}

			set
			{
				_capabilities = value;
			}
		}

		private byte[] _wFDIEs = default(byte[]);
		public byte[] WFDIEs
		{
			get
			{
				return _wFDIEs;
			}

			set
			{
				_wFDIEs = value;
			}
		}
	}

	static class WpaSupplicant1Extensions
	{
		/// <summary>
		/// Each getter sends only the property name string, so a misspelled name compiles fine and
		/// fails only when the call runs.
		/// </summary>
		public static Task<string> GetDebugLevelAsync(this IWpaSupplicant1 o) => o.GetAsync<string> ("DebugLevel");
		public static Task<bool> GetDebugTimestampAsync(this IWpaSupplicant1 o) => o.GetAsync<bool> ("DebugTimestamp");
		public static Task<bool> GetDebugShowKeysAsync(this IWpaSupplicant1 o) => o.GetAsync<bool> ("DebugShowKeys");
		public static Task<ObjectPath[]> GetInterfacesAsync(this IWpaSupplicant1 o) => o.GetAsync<ObjectPath[]> ("Interfaces");
		public static Task<string[]> GetEapMethodsAsync(this IWpaSupplicant1 o) => o.GetAsync<string[]> ("EapMethods");
		public static Task<string[]> GetCapabilitiesAsync(this IWpaSupplicant1 o) => o.GetAsync<string[]> ("Capabilities");
		public static Task<byte[]> GetWFDIEsAsync(this IWpaSupplicant1 o) => o.GetAsync<byte[]> ("WFDIEs");

		/// <summary>
		/// Only four properties get setters here; Interfaces, EapMethods and Capabilities can be
		/// read through these extensions but not written.
		/// </summary>
		public static Task SetDebugLevelAsync(this IWpaSupplicant1 o, string val) => o.SetAsync ("DebugLevel", val);
		public static Task SetDebugTimestampAsync(this IWpaSupplicant1 o, bool val) => o.SetAsync ("DebugTimestamp", val);
		public static Task SetDebugShowKeysAsync(this IWpaSupplicant1 o, bool val) => o.SetAsync ("DebugShowKeys", val);
		public static Task SetWFDIEsAsync(this IWpaSupplicant1 o, byte[] val) => o.SetAsync ("WFDIEs", val);
	}
}
