namespace Wave.KTM
{
	/// <summary>
	/// One configurable setting as SettingsManager.GetConfigurableSettings lists it.
	/// </summary>
	public class Setting
	{
		public Setting(SettingsManager.TypeCode code, object value, string description)
		{
			Code = code;
			Value = value;
			Description = description;
		}

		public SettingsManager.TypeCode Code { get; }
		public object Value { get; }
		public string Description { get; }
	}

	/// <summary>
	/// A yes/no setting; IsOverridden tells that machine policy set it.
	/// </summary>
	public class BooleanSetting : Setting
	{
		public BooleanSetting(SettingsManager.TypeCode code, bool value, string description)
			: this(code, value, description, false)
		{
		}

		public BooleanSetting(SettingsManager.TypeCode code, bool value, string description, bool overridden)
			: base(code, value, description)
		{
			IsOverridden = overridden;
		}

		public bool IsOverridden { get; }
	}
}
