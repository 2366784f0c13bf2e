/// <summary>
/// Scores 1 only when the time manager's current speed equals the configured speed, and 0
/// otherwise.
/// </summary>
public class TimeSpeedOctScriptCondition : OctScriptCondition
{
	public TimeSpeedOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (Manager<TimeManager>.Instance.currentSpeed != this.speed) ? 0f : 1f;
	}

	public int speed;
}
