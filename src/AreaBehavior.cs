/*
 * Scene outline for an area: it registers with AreaManager while enabled, unregisters when
 * disabled and is drawn in the shared area colour.
 */
using UnityEngine;

public class AreaBehavior : OutlineBehavior
{
	public override int SelectionPriority { get { return -4; } }

	protected override void OnEnable()
	{
		base.OnEnable();
		AreaManager.Instance.AddOutlineBehavior(this);
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		AreaManager.Instance.RemoveOutlineBehavior(this);
	}

	public override Color GetColor()
	{
		return ManagerBehavior.Instance.areaColor;
	}
}
