using System;
using Microsoft.Win32;
using Wave.Platform;

namespace Wave.Configuration
{
	/// <summary>
	/// Settings in the registry: machine policy under HKLM\Software\Policies\company\product\application,
	/// the user's values under HKCU\Software\company\product\application. Under MachineOverUser a
	/// value that policy sets outranks the user's and can't be changed; writes go to the user's key.
	/// Values come back converted to the type asked for, null when unset.
	/// </summary>
	public class ComboSettingsManager : ISettingsManager
	{
		private string subKey;
		private PolicyManager.Scope scope;

		public ComboSettingsManager(string company, string product, string application, PolicyManager.Scope scope)
		{
			this.subKey = company + "\\" + product + "\\" + application;
			this.scope = scope;
		}

		public object GetValue(string key, System.TypeCode code, out Type source)
		{
			source = Type.MachinePolicy;
			object value = PolicyValue(key);
			if (value == null)
			{
				source = Type.User;
				value = ReadValue(Registry.CurrentUser, "Software\\" + subKey, key);
			}
			return value == null ? null : Convert.ChangeType(value, code);
		}

		public object GetValue(string key, System.TypeCode code)
		{
			Type source;
			return GetValue(key, code, out source);
		}

		public bool IsMutable(string key, System.TypeCode code)
		{
			return PolicyValue(key) == null;
		}

		public void SetValue(string key, System.TypeCode code, object value)
		{
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\" + subKey))
			{
				k.SetValue(key, Convert.ChangeType(value, code));
			}
		}

		private object PolicyValue(string key)
		{
			if (scope != PolicyManager.Scope.MachineOverUser)
				return null;
			return ReadValue(Registry.LocalMachine, "Software\\Policies\\" + subKey, key);
		}

		private static object ReadValue(RegistryKey root, string path, string name)
		{
			using (RegistryKey k = root.OpenSubKey(path))
			{
				return k == null ? null : k.GetValue(name);
			}
		}
	}
}
