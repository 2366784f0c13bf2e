/*
 * Holds the ten outline mesh pieces for one tile: four edges, four corners, a cup and a box, any
 * of which may be null. ClearSlot destroys one piece's GameObject and nulls the field passed by
 * ref. SetVisible only switches the renderers of each non-null piece on or off, leaving the
 * objects alive.
 */
using UnityEngine;

public struct OutlineTileMeshes
{
	public OutlineMeshBehavior xPosEdge;
	public OutlineMeshBehavior xNegEdge;
	public OutlineMeshBehavior zPosEdge;
	public OutlineMeshBehavior zNegEdge;
	public OutlineMeshBehavior xPosZPosCorner;
	public OutlineMeshBehavior xPosZNegCorner;
	public OutlineMeshBehavior xNegZPosCorner;
	public OutlineMeshBehavior xNegZNegCorner;
	public OutlineMeshBehavior cup;
	public OutlineMeshBehavior box;

	// Allows you to take a new preset and update just the visible elements that have changed
	public void ClearSlot(ref OutlineMeshBehavior slot)
	{
		// Null slots are skipped, so clearing an already cleared slot does nothing.
		if (slot != null)
		{
			UnityEngine.Object.Destroy(slot.gameObject);
			slot = null;
		}
	}
	void SetSlotVisible(OutlineMeshBehavior slot, bool visible)
	{
		if (slot != null)
		{
			foreach (var r in slot.renderers)
				r.enabled = visible;
		}
	}
	public void SetVisible(bool visible)
	{
		SetSlotVisible(xPosEdge, visible);
		SetSlotVisible(xNegEdge, visible);
		SetSlotVisible(zPosEdge, visible);
		SetSlotVisible(zNegEdge, visible);
		SetSlotVisible(xPosZPosCorner, visible);
		SetSlotVisible(xPosZNegCorner, visible);
		SetSlotVisible(xNegZPosCorner, visible);
		SetSlotVisible(xNegZNegCorner, visible);
		SetSlotVisible(cup, visible);
		SetSlotVisible(box, visible);
	}
}
