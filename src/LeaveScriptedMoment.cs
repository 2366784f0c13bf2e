/// <summary>
/// After running the base Tick, holds the shot once the target's line is complete.
/// </summary>
public class LeaveScriptedMoment : ScriptedMoment
{
	public LeaveScriptedMoment(MomentType type, OctScriptContext context) : base(type, context) {}

	public LeaveScriptedMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		
		if (ended)
			return;
		
		if (!holdUntil.IsZero())
			return;


		if (targetLineComplete)
		{
			HoldShot();
			return;
		}
	}
}
