/*
 * Tracks every debris actor and emitter, and sorts debris actors into per-tile DebrisTile buckets
 * keyed by tile position, so that volume, merge, step-in, rain and cleaning queries scan only one
 * tile's actors. AddActor and RemoveActor keep the actor list and the bucket dictionary in step: a
 * bucket is created for a tile's first actor and destroyed once the tile is empty. Tick decays
 * randomly sampled buckets and then ticks all actors and emitters. Blob debris GameObjects are
 * created and shown or hidden on add, after load and on level change. Data objects register debris
 * and emitter types, which are looked up by name.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class DebrisManager : Manager<DebrisManager>
{
    /// <summary>
    /// Bucket per tile. AddActor creates an entry for a tile's first actor, and RemoveActor drops
    /// it once that tile's actor list is empty. Several lookups pass a Vector3 or QtrTilePos, which
    /// become TilePos keys through implicit conversion.
    /// </summary>
    private Dictionary<TilePos, DebrisTile> tiles = new Dictionary<TilePos, DebrisTile>();
    public List<DebrisActor> actors
    {
        get;
        private set;
    }

    public List<BlobDebrisEmitterActor> emitters
    {
        get;
        private set;
    }

    /// <summary>
    /// Skipped when saving, unlike the unmarked actors and emitters lists.
    /// </summary>
    [field: OctSaveIgnoreField]
    public List<BlobDebrisBehavior> behaviors
    {
        get;
        private set;
    }

    [field: OctSaveIgnoreField]
    public List<DebrisType> types
    {
        get;
        private set;
    }

    [field: OctSaveIgnoreField]
    public List<BlobDebrisEmitterType> emitterTypes
    {
        get;
        private set;
    }

    public DebrisManager()
    {
        actors = new List<DebrisActor>();
        emitters = new List<BlobDebrisEmitterActor>();
        behaviors = new List<BlobDebrisBehavior>();
        types = new List<DebrisType>();
        emitterTypes = new List<BlobDebrisEmitterType>();
    }

    /// <summary>
    /// Adds the actor to the flat list and to the bucket at its debrisTilePos, creating the bucket
    /// if needed, then builds or shows/hides its GameObject through RefreshDebrisBehavior.
    /// </summary>
    public void AddActor(DebrisActor actor)
    {
        actors.Add(actor);
        DebrisTile debrisTile;
        if (!tiles.TryGetValue(actor.debrisTilePos, out debrisTile))
        {
            debrisTile = new DebrisTile(actor.debrisTilePos);
            tiles[actor.debrisTilePos] = debrisTile;
        }

        debrisTile.AddActor(actor);
        RefreshDebrisBehavior(actor);
    }

    /// <summary>
    /// Uses the bucket the actor holds rather than recomputing one from its position. An actor with
    /// no bucket is still dropped from the flat list.
    /// </summary>
    public void RemoveActor(DebrisActor actor)
    {
        DebrisTile debrisTile = actor.tile;
        if (debrisTile != null)
        {
            debrisTile.RemoveActor(actor);
            if (debrisTile.actors.Count == 0)
            {
                debrisTile.Destroy();
                tiles.Remove(debrisTile.tile);
            }
        }
        actors.Remove(actor);
    }

    public void AddEmitter(BlobDebrisEmitterActor emitter)
    {
        emitters.Add(emitter);
    }

    public void RemoveEmitter(BlobDebrisEmitterActor emitter)
    {
        emitters.Remove(emitter);
    }

    public void AddBehavior(BlobDebrisBehavior behavior)
    {
        behaviors.Add(behavior);
    }

    public void RemoveBehavior(BlobDebrisBehavior behavior)
    {
        behaviors.Remove(behavior);
    }

    public void AddType(DebrisType type)
    {
        types.Add(type);
    }

    public void AddEmitterType(BlobDebrisEmitterType emitterType)
    {
        emitterTypes.Add(emitterType);
    }

    /// <summary>
    /// Walks from the end, so the loop stays correct if Destroy takes the actor out of this list.
    /// </summary>
    public override void ResetGame()
    {
        for (int i = actors.Count - 1; i >= 0; i--)
        {
            actors[i].Destroy();
        }

        for (int j = emitters.Count - 1; j >= 0; j--)
        {
            emitters[j].Destroy();
        }

        base.ResetGame();
    }

    /// <summary>
    /// Merges decal debris that share a spot after loading. For each decal actor, a same-type decal
    /// in the same tile within 0.1 horizontally, which wins a coin flip, takes its volume, and the
    /// first one is destroyed. For example, volumes 1 and 2 at one spot become a single decal of
    /// volume 3. The loop runs backwards so removals do not skip entries.
    /// </summary>
    public override void PostLoad()
    {
        base.PostLoad();
        for (int num = actors.Count - 1; num >= 0; num--)
        {
            DecalDebrisActor decalDebrisActor;
            if ((decalDebrisActor = actors[num] as DecalDebrisActor) != null)
            {
                DecalDebrisActor mergeableDecalDebris;
                if ((mergeableDecalDebris = GetMergeableDecalDebris(decalDebrisActor.type, decalDebrisActor.pos, decalDebrisActor)) != null)
                {
                    mergeableDecalDebris.SetVolume(mergeableDecalDebris.volume + decalDebrisActor.volume);
                    decalDebrisActor.Destroy();
                }
            }
        }

        RefreshVisible();
    }

    /// <summary>
    /// Counts every non-blob actor and every resting blob at one eighth of its volume. Blobs still
    /// in flight are left out. For example, a resting blob of 4 plus a decal of 2 gives 0.5 + 0.25
    /// = 0.75. A tile with no bucket gives 0.
    /// </summary>
    public float GetTileDebrisVolume(TilePos tilePos)
    {
        float num = 0f;
        DebrisTile value;
        if (tiles.TryGetValue(tilePos, out value))
        {
            foreach (DebrisActor actor in value.actors)
            {
                BlobDebrisActor blobDebrisActor;
                if ((blobDebrisActor = (actor as BlobDebrisActor)) == null || blobDebrisActor.resting)
                {
                    num += actor.volume / 8f;
                }
            }
        }
        return num;
    }

    /// <summary>
    /// Linear search that returns the first type with a matching name, or null if none matches.
    /// </summary>
    public DebrisType GetDebrisTypeByName(string name)
    {
        foreach (DebrisType type in types)
        {
            if (type.name == name)
            {
                return type;
            }
        }
        return null;
    }

    /// <summary>
    /// The ignore parameter keeps an actor from matching itself. Height is zeroed so only
    /// horizontal distance counts. Each qualifying candidate passes only on a 50% roll, so the
    /// result can be null even when matches exist, and it can be a later match instead of the
    /// first.
    /// </summary>
    public DecalDebrisActor GetMergeableDecalDebris(DebrisType type, Vector3 pos, DecalDebrisActor ignore = null)
    {
        DebrisTile value;
        if (tiles.TryGetValue(pos, out value))
        {
            foreach (DebrisActor actor in value.actors)
            {
                if (actor != ignore)
                {
                    DecalDebrisActor decalDebrisActor;
                    if ((decalDebrisActor = (actor as DecalDebrisActor)) != null && decalDebrisActor.type == type)
                    {
                        Vector3 vector = decalDebrisActor.pos - pos;
                        vector.y = 0f;
                        if (vector.magnitude < 0.1f && Random.value < 0.5f)
                        {
                            return decalDebrisActor;
                        }
                    }
                }
            }
        }
        return null;
    }

    public BlobDebrisEmitterType GetEmitterTypeByName(string name)
    {
        foreach (BlobDebrisEmitterType emitterType in emitterTypes)
        {
            if (emitterType.name == name)
            {
                return emitterType;
            }
        }
        return null;
    }

    /// <summary>
    /// Drops the quarter-tile onto the floor below for debris blocking and stores the floored
    /// height in qtr.y. It then asks that tile's bucket for a target. If there is no bucket, or the
    /// bucket gives no target, it picks a random heading and a radius up to 0.15 around the
    /// quarter-tile and snaps y to the floor there.
    /// </summary>
    public Vector3 GetTargetPos(DebrisType type, QtrTilePos qtr)
    {
        BlockingResult blockingResult;
        var floorBelow = Manager<PathingManager>.Instance.GetFloorBelow(null, qtr, BlockingQuery.Debris, out blockingResult);
        qtr.y = OctoberMath.FloorToInt(floorBelow);
        DebrisTile value;
        Vector3 result;
        if (tiles.TryGetValue(qtr, out value) && value.TryGetTargetPos(type, qtr, out result))
        {
            return result;
        }
        Vector3 vector = qtr;
        vector += Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward * Random.value * 0.15f;
        vector.y = Manager<PathingManager>.Instance.GetFloorAt(null, vector, out var _, BlockingQuery.Debris);
        return vector;
    }

    /// <summary>
    /// Random.value never exceeds 1, so the default chance of 1 always passes. An unknown name
    /// yields null even when the roll passes.
    /// </summary>
    public BlobDebrisEmitterActor MaybeSpawnEmitter(string name, Vector3 pos, float chance = 1f)
    {
        if (Random.value <= chance)
        {
            BlobDebrisEmitterType emitterTypeByName = GetEmitterTypeByName(name);
            if (emitterTypeByName != null)
            {
                return new BlobDebrisEmitterActor(emitterTypeByName, pos);
            }
        }
        return null;
    }

    /// <summary>
    /// Decays up to 128 buckets per tick, chosen at random with replacement, so a tile can decay
    /// twice in one tick while another is skipped. ElementAt walks the dictionary for each pick.
    /// Actors and emitters are then ticked from the end, which tolerates removal during their Tick.
    /// </summary>
    public override void Tick(float dt)
    {
        base.Tick(dt);
        int num = Mathf.Min(tiles.Count, 128);
        for (int i = 0; i < num; i++)
        {
            KeyValuePair<TilePos, DebrisTile> keyValuePair = tiles.ElementAt(Random.Range(0, tiles.Count));
            keyValuePair.Value.TickDecay();
        }
        for (int num2 = actors.Count - 1; num2 >= 0; num2--)
        {
            actors[num2].Tick(dt);
        }
        for (int num3 = emitters.Count - 1; num3 >= 0; num3--)
        {
            emitters[num3].Tick(dt);
        }
    }

    public override void LevelChanged()
    {
        base.LevelChanged();
        RefreshVisible();
    }

    /// <summary>
    /// If the shifted tile is no longer walkable, blob debris falls and all other debris is
    /// destroyed. Otherwise each actor's own position is passed back to SetPos, so anything SetPos
    /// derives from position is recomputed against the new floor. Both loops run from the end in
    /// case an actor leaves the bucket.
    /// </summary>
    public override void FloorShifted(TilePos tilePos)
    {
        base.FloorShifted(tilePos);
        DebrisTile value;
        if (tiles.TryGetValue(tilePos, out value))
        {
            if (!Manager<PathingManager>.Instance.IsWalkable(null, tilePos, BlockingQuery.Movement))
            {
                for (int num = value.actors.Count-1; num >= 0; num--)
                {
                    BlobDebrisActor blobDebrisActor;
                    if ((blobDebrisActor = (value.actors[num] as BlobDebrisActor)) != null)
                    {
                        blobDebrisActor.Fall();
                    }
                    else
                    {
                        value.actors[num].Destroy();
                    }
                }
            }
            else
            {
                for (int num = value.actors.Count - 1;num >= 0;num--)
                {
                    value.actors[num].SetPos(value.actors[num].pos);
                }
            }
        }
    }

    /// <summary>
    /// Only tiles that currently hold debris get a clean command.
    /// </summary>
    public void ScheduleCleaning(TilePos tilePos)
    {
        DebrisTile value;
        if (tiles.TryGetValue(tilePos, out value))
        {
            value.GetOrIssueCleanCommand();
        }
    }

    /// <summary>
    /// Forwards the rain hit to every actor in the tile containing pos, iterating from the end.
    /// </summary>
    public void RainHit(Vector3 pos)
    {
        DebrisTile value;
        if (tiles.TryGetValue(pos, out value))
        {
            for (int num = value.actors.Count - 1; num >= 0; num--)
            {
                value.actors[num].RainHit();
            }
        }
    }

    public DebrisTile GetDebrisTile(TilePos tilePos)
    {
        DebrisTile value;
        if (tiles.TryGetValue(tilePos, out value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Returns the first resting blob in the tile that matches preferredType (null matches any
    /// type), lies in the same quarter-tile as pos and has volume above 1. For example, a blob of
    /// volume 1 is rejected and one of 1.5 is accepted. Returns null if none qualifies.
    /// </summary>
    public BlobDebrisActor StepIn(Vector3 pos, DebrisType preferredType)
    {
        QtrTilePos qtrTilePos = pos;
        DebrisTile value;
        if (tiles.TryGetValue(qtrTilePos, out value))
        {
            foreach (DebrisActor actor in value.actors)
            {
                BlobDebrisActor blobDebrisActor;
                if ((blobDebrisActor = (actor as BlobDebrisActor)) != null && blobDebrisActor.resting && (preferredType == null || blobDebrisActor.type == preferredType) && !((QtrTilePos)blobDebrisActor.pos != qtrTilePos) && !(blobDebrisActor.volume <= 1f))
                {
                    return blobDebrisActor;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only blob debris gets a GameObject. On first call it instantiates the type's prefab, adds a
    /// BlobDebrisBehavior, places it at the actor's position and rotation, and parents it under the
    /// manager root while keeping its world position. Width and depth are sqrt(volume), and resting
    /// blobs are flattened to a height of 0.5, so volume 4 gives (2, 0.5, 2) at rest and (2, 2, 2)
    /// otherwise. The active state then follows whether the tile's layer is hidden, and SetActive
    /// is called only when the state changes.
    /// </summary>
    private void RefreshDebrisBehavior(DebrisActor debris)
    {
        BlobDebrisActor blobDebrisActor;
        if ((blobDebrisActor = (debris as BlobDebrisActor)) != null)
        {
            if (debris.behavior == null)
            {
                GameObject gameObject = Object.Instantiate(debris.type.prefab);
                debris.SetBehavior(gameObject.AddComponent<BlobDebrisBehavior>());
                debris.behavior.transform.position = debris.pos;
                debris.behavior.transform.rotation = blobDebrisActor.rot;
                gameObject.transform.SetParent(ManagerBehavior.Instance.transform, true);
                gameObject.transform.localScale = new Vector3(Mathf.Sqrt(debris.volume), blobDebrisActor.resting ? 0.5f : Mathf.Sqrt(debris.volume), Mathf.Sqrt(debris.volume));
            }
            if (!Manager<PropManager>.Instance.LayerHidden(debris.debrisTilePos))
            {
                if (!debris.behavior.gameObject.activeSelf)
                {
                    debris.behavior.gameObject.SetActive(true);
                }
            }
            else if (debris.behavior.gameObject.activeSelf)
            {
                debris.behavior.gameObject.SetActive(false);
            }
        }
    }

    public void RefreshVisible()
    {
        foreach (DebrisActor actor in actors)
        {
            RefreshDebrisBehavior(actor);
        }
    }
}
