/// <summary>
/// Scores 1 when the prop manager finds any prop of propType in the configured state
/// (PlacedStartedOrCompleted by default), and 0 otherwise.
/// </summary>
public class HasPropOctScriptCondition : OctScriptCondition
{
	public HasPropOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (Manager<PropManager>.Instance.PropByPred((PropActor prop) => prop.type == this.propType, this.state) != null) ? 1 : 0;
	}

	public PropType propType;

	public PropState state = PropState.PlacedStartedOrCompleted;
}
