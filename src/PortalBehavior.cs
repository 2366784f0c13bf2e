/// <summary>
/// Keeps the PortalManager's behavior list in step with enablement: added on enable, removed on
/// disable.
/// </summary>
public class PortalBehavior : ActorBehavior
{
	protected override void OnEnable()
	{
		base.OnEnable();
		Manager<PortalManager>.Instance.AddBehavior(this);
	}

	protected override void OnDisable()
	{
		Manager<PortalManager>.Instance.RemoveBehavior(this);
		base.OnDisable();
	}
}
