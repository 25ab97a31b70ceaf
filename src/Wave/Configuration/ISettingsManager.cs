namespace Wave.Configuration
{
	/// <summary>
	/// Where a setting's value came from.
	/// </summary>
	public enum Type
	{
		User,
		MachinePolicy
	}

	public interface ISettingsManager
	{
		object GetValue(string key, System.TypeCode code);
		bool IsMutable(string key, System.TypeCode code);
		void SetValue(string key, System.TypeCode code, object value);
	}
}
