/*
 * Grave prop data with lists of filled and tombstone variants. Setup prepares every variant
 * prefab. The icon preview combines the first filled variant and the first tombstone. CanPlace
 * allows a grave only on a tile free of non-wall props and above a full terrain tile of
 * non-mineral substance.
 */
using System.Collections.Generic;
using UnityEngine;
public class GravePropType : TilePropType
{
    public List<GraveFilledVariant> filled = new List<GraveFilledVariant>();
    public List<GraveTombstoneVariant> tombstones = new List<GraveTombstoneVariant>();

    public GravePropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Setup()
    {
        base.Setup();
        foreach (GraveFilledVariant variant in filled)
        {
            SetupPrefab(variant.prefab, false);
        }
        foreach (GraveTombstoneVariant variant in tombstones)
        {
            SetupPrefab(variant.prefab, false);
        }
    }

    public override PropBehavior InstantiateIconPreview()
    {
        // Index 0 is used, so the filled list needs at least one entry.
        var ins = OctBehavior.InstantiatePrefab<PropBehavior>(filled[0].prefab);
        if (tombstones != null)
        {
            var tombstone = OctBehavior.InstantiatePrefab<PropAccentBehavior>(tombstones[0].prefab);
            // Placed at z -0.45, the middle of the random z range used for placed tombstones;
            // parenting keeps that world position.
            tombstone.transform.position = new Vector3(0, 0, -0.45f);
            tombstone.transform.SetParent(ins.transform, true);
        }
        return ins;
    }

    public override bool CanPlace(TilePos tile, int rot)
    {
        if (!base.CanPlace(tile, rot))
        {
            return false;
        }
        bool blocked = false;
        // Walls and wall-attached props may share the tile; any other placed, started or completed
        // prop blocks the grave.
        Manager<PropManager>.Instance.VisitPropsAt((prop) =>
        {
            if (prop is WallPropActor)
            {
                return;
            }
            if (prop is WallAttachedPropActor)
            {
                return;
            }
            blocked = true;
        }, tile, PropState.PlacedStartedOrCompleted);
        if (blocked)
        {
            return false;
        }

        TilePos boneyardTile = tile + TilePos.StepYNeg;
        // The tile below must be full terrain whose substance is not mineral.
        if (Manager<TerrainManager>.Instance.TileType(boneyardTile) != TerrainTileType.Full)
        {
            return false;
        }
        if (Manager<TerrainManager>.Instance.TileSubstance(boneyardTile).mineral)
        {
            return false;
        }

        return true;
    }
}
