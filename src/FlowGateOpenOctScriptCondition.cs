/// <summary>
/// Registers its named gate with the flow manager after initialization. It then scores 1 while that
/// gate is open and 0 otherwise.
/// </summary>
public class FlowGateOpenOctScriptCondition : OctScriptCondition
{
	public FlowGateOpenOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (!Manager<FlowManager>.Instance.IsGateOpen(this.gate)) ? 0f : 1f;
	}

	public override void PostInit()
	{
		base.PostInit();
		Manager<FlowManager>.Instance.AddGate(this.gate, null);
	}

	public string gate;
}
