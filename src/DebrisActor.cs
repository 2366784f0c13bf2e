/*
 * Base for debris actors that carry a volume which rain, cleaning and time wear down, destroying
 * the actor when it reaches zero. DebrisTile groups the actors bound to one tile: it merges
 * landing blobs into resting ones, hands out shared landing points, decays volumes by elapsed
 * time, and keeps at most one clean command alive for the tile.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJSON;

public abstract class DebrisActor : Actor {
    public DebrisType type { get; private set; }
    public DebrisTile tile { get; private set; }
    public void SetTile(DebrisTile tile) {
        this.tile = tile;
    }

    public DebrisActor(DebrisType type, Vector3 pos, float volume) : base(pos) {
        this.type = type;
        this.volume = volume;
    }

    public DebrisActor(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Destroyed() {
        Manager<DebrisManager>.Instance.RemoveActor(this);
        base.Destroyed();
    }

    /// <summary>
    /// Tile used to bin the actor; blobs override it with their landing target.
    /// </summary>
    public virtual TilePos debrisTilePos {
        get {
            return pos;
        }
    }

    public float volume { get; private set; }
    public virtual void SetVolume(float volume) {
        this.volume = volume;
        // Zero or negative volume destroys the actor, so any subtraction below can remove it.
        if(this.volume <= 0.0f) {
            Destroy();
        }
    }

    public override string GetName() {
        return type.name;
    }

    public virtual bool Clean() {
        // Each clean removes two volume; the result tells the caller whether that finished the
        // actor.
        SetVolume(volume - 2.0f);
        return destroyed;
    }

    public override void RainHit() {
        base.RainHit();
        SetVolume(volume - 1.0f);
    }
}

public class DebrisTile {
    public TilePos tile { get; private set; }
    public TimeStamp lastAdd { get; private set; }
    public TimeStamp lastDecay { get; private set; }
    public bool indoors { get; private set; }
    public List<DebrisActor> actors { get; private set; } = new List<DebrisActor>();
    public bool destroyed { get; private set; }

    public void Destroy() {
        // Walks backwards so indices stay valid if destroying an actor removes it from this list.
        for(int i = actors.Count - 1; i >= 0; i--) {
            actors[i].Destroy();
        }
        if(command != null) {
            command.Cancel();
        }
        destroyed = true;
    }

    public DebrisTile(TilePos tile) {
        this.tile = tile;
        lastDecay = Manager<TimeManager>.Instance.seconds;
    }

    public DebrisTile(OctSaveInitializer initializer) { }

    public CleanTileCommand command { get; private set; }

    /// <summary>
    /// Handler for the command's onDestroy; clearing the field lets GetOrIssueCleanCommand issue a
    /// fresh command later.
    /// </summary>
    public void ClearCommand(Command command) {
        this.command = null;
    }

    public void AddActor(DebrisActor actor) {
        lastAdd = Manager<TimeManager>.Instance.seconds;
        actors.Add(actor);
        actor.SetTile(this);
    }

    public void RemoveActor(DebrisActor actor) {
        actor.SetTile(null);
        actors.Remove(actor);
    }

    /// <summary>
    /// Merges only into another resting blob of the same type whose target falls on the same
    /// quarter tile; the first match absorbs the volume and the incoming actor is destroyed.
    /// </summary>
    public bool TryMerge(BlobDebrisActor actor) {
        QtrTilePos qtr = actor.targetPos;
        foreach(DebrisActor b in actors) {
            if(b == actor) {
                continue;
            }
            BlobDebrisActor blob;
            if((blob = b as BlobDebrisActor) != null && blob.resting && b.type == actor.type && (QtrTilePos)blob.targetPos == qtr) {
                lastAdd = Manager<TimeManager>.Instance.seconds;
                blob.SetVolume(blob.volume + actor.volume);
                actor.Destroy();
                return true;
            }
        }
        return false;
    }

    public void Clean() {
        for(int i = actors.Count - 1; i >= 0; i--) {
            actors[i].Clean();
        }
    }

    /// <summary>
    /// Returns the target of the first blob of this type on the quarter tile, resting or not, so
    /// new debris lands on the same point; zero and false otherwise.
    /// </summary>
    public bool TryGetTargetPos(DebrisType type, QtrTilePos qtr, out Vector3 targetPos) {
        foreach(DebrisActor d in actors) {
            BlobDebrisActor actor;
            if((actor = d as BlobDebrisActor) != null && actor.type == type && (QtrTilePos)actor.targetPos == qtr) {
                targetPos = actor.targetPos;
                return true;
            }
        }
        targetPos = Vector3.zero;
        return false;
    }

    public void TickDecay() {
        // Volume drops by elapsed seconds over 720 outdoors or 2880 indoors; e.g. 720 seconds
        // outdoors costs one volume, and the same time indoors a quarter.
        float decayTime = (float)(Manager<TimeManager>.Instance.seconds - lastDecay);
        if(decayTime > 0.0f) {
            RoomActor room = Manager<RoomManager>.Instance.GetRoomAt(tile);
            indoors = room != null && room.indoors;
            for(int i = actors.Count - 1; i >= 0; i--) {
                actors[i].SetVolume(actors[i].volume - (decayTime / (indoors ? 2880.0f : 720.0f)));
            }
            lastDecay = Manager<TimeManager>.Instance.seconds;
        }
    }

    public CleanTileCommand GetOrIssueCleanCommand() {
        if(command == null) {
            command = new CleanTileCommand(Manager<FactionManager>.Instance.playerFaction, this);
            command.onDestroy += ClearCommand;
        }
        return command;
    }
}
