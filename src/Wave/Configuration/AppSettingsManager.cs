using System;
using System.Collections;
using Wave.Platform;

namespace Wave.Configuration
{
	/// <summary>
	/// The application's settings by key name, in the store that SettingsManager reads: machine
	/// policy over the user's values. Added values are written at user scope by Save.
	/// </summary>
	public class AppSettingsManager
	{
		private static AppSettingsManager manager = null;
		private ComboSettingsManager store = new ComboSettingsManager(
			"BelnoDex Corp", "Key Transfer Manager",
			"KeyTransferManager", PolicyManager.Scope.MachineOverUser);
		private Hashtable added = new Hashtable();

		public static AppSettingsManager GetManager()
		{
			if (manager == null)
			{
				manager = new AppSettingsManager();
			}
			return manager;
		}

		public string GetValue(string key)
		{
			return (string)store.GetValue(key, TypeCode.String);
		}

		public void AddValue(string key, string value)
		{
			added[key] = value;
		}

		public void Save()
		{
			foreach (DictionaryEntry e in added)
			{
				store.SetValue((string)e.Key, TypeCode.String, e.Value);
			}
			added.Clear();
		}
	}
}
