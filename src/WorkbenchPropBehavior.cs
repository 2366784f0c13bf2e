/*
 * Shows the workbench type's in-use child transform while the workbench's inUse count is positive.
 * It refreshes on SetActor and when the count crosses zero.
 */
using UnityEngine;

public class WorkbenchPropBehavior : PropBehavior
{
	protected WorkbenchPropActor workbench => prop as WorkbenchPropActor;

	public override void SetActor(Actor actor)
	{
		base.SetActor(actor);
		UpdateInUse();
	}

	public void UpdateInUse()
	{
		if (workbench != null && workbench.workbenchType.inUseTransform != null)
		{
			// The child is looked up by name on each call; if it is missing, nothing changes.
			Transform transform = TransformFindInChildrenExtension.FindInChildren(base.transform, workbench.workbenchType.inUseTransform);
			if ((bool)transform)
			{
				transform.gameObject.SetActive(workbench.inUse > 0);
			}
		}
	}
}
