/*
 * Belonging facet for an area, shown as "Land" and valued from the area's outdoor home tile count.
 */
using UnityEngine;

public class AreaBelongingFacet : BelongingFacet
{
	public AreaActor area;

	public AreaBelongingFacet(OctSaveInitializer initializer) : base(initializer) { }

	public AreaBelongingFacet(Actor actor, BelongingsFacet owner) : base(actor, owner)
	{
		area = (AreaActor) actor;
		// Ownership is not inherited, and the area's existing tiles are dirtied so their belonging
		// parents are recalculated to include it.
		SetCanInheritOwnership(false);
		foreach (var tile in area.tileIndex)
			BelongingsManager.Instance.DirtyParents(tile);
	}

	public override void Destroyed()
	{
		SetOwner(null, OwnerChangeReason.General);
		base.Destroyed();
	}

	protected override int ComputeValue()
	{
		return SizeToValue((actor as AreaActor).outdoorHomeTiles);
	}

	public override string GetName() { return "Land"; }
	/// <summary>
	/// The size and icon text show every tile, while the value counts only outdoor home tiles.
	/// </summary>
	public override string GetSizeText() { return area.tileIndex.Count.ToString(); }
	public override Color GetIconColor() { return ManagerBehavior.Instance.areaColor; }
	public override Texture GetIconTexture() { return ManagerBehavior.Instance.Borders4; }
	public override string GetIconText() { return area.tileIndex.Count.ToString(); }

	/// <summary>
	/// Each counted tile is worth two, so 5 outdoor home tiles give a value of 10.
	/// </summary>
	public static int SizeToValue(int size)
	{
		return 2 * size;
	}
}
