/// <summary>
/// Returns the setting's current value as the score when that value is a float. With no setting, or
/// a non-float value, the score is 1.
/// </summary>
public class SettingOctScriptCondition : OctScriptCondition
{
	public SettingOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		if (this.setting == null)
		{
			return 1f;
		}
		float result;
		object value;
		if ((value = this.setting.GetValue()) is float)
		{
			result = (float)value;
		}
		else
		{
			result = 1f;
		}
		return result;
	}

	public SettingDefinition setting;
}
