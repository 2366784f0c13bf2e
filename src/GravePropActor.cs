/*
 * A grave prop that holds a corpse in its inventory and carries a tombstone accent. The
 * constructor picks a random filled variant and a tombstone with a small random offset, scale and
 * tilt relative to the grave's rotation. Moves and rotations carry the tombstone with the grave.
 * Once placed, the grave cancels any dig of the ground below and watches its inventory. The first
 * CorpseItem it holds sets corpse and filled, and filled switches the prefab to the filled
 * variant. Breaking tells the buried pawn it was exhumed by the breaking character, then drops all
 * contents.
 */
using System;
using UnityEngine;
public class GravePropActor : TilePropActor
{
    public GravePropType graveType
    {
        get
        {
            return type as GravePropType;
        }
    }

    public CorpseItem corpse
    {
        get;
        private set;
    }

    public bool filled
    {
        get;
        private set;
    }

    private void SetFilled(bool filled)
    {
        this.filled = filled;
        Manager<PropManager>.Instance.AddDirty(this);
    }

    public GraveFilledVariant filledVariant
    {
        get;
        private set;
    }

    public PropAccentActor tombstone
    {
        get;
        private set;
    }

    public GravePropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw, faction)
    {
        // Both variant lists need at least one entry; the integer Random.Range excludes its upper
        // bound, so the index stays within the list.
        this.filledVariant = this.graveType.filled[UnityEngine.Random.Range(0, this.graveType.filled.Count)];
        // The tombstone offset in grave space is x within ±0.1, y from -0.1 to -0.05 and z from
        // -0.5 to -0.4. Its scale is 0.75 to 1.25 and its tilt is up to ±10 on each axis, composed
        // with the grave's rotation.
        this.tombstone = new PropAccentActor(this.graveType.tombstones[UnityEngine.Random.Range(0, this.graveType.tombstones.Count)], pos + this.rot * new Vector3(UnityEngine.Random.value * 0.2f - 0.1f, -0.05f + UnityEngine.Random.value * -0.05f, -0.45f + UnityEngine.Random.value * 0.1f - 0.05f), UnityEngine.Random.value * 0.5f + 0.75f, this.rot * new Rotator(UnityEngine.Random.value * 20f - 10f, UnityEngine.Random.value * 20f - 10f, UnityEngine.Random.value * 20f - 10f));
        this.AddAccent(this.tombstone);
    }

    public GravePropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Moved(Vector3 from, Vector3 to)
    {
        // The offset is taken before base.Moved, so the tombstone keeps the same place relative to
        // the grave.
        Vector3 tombstoneMovement = tombstone.pos - from;
        base.Moved(from, to);
        tombstone.SetPos(to + tombstoneMovement);
    }

    protected override void Rotated(Rotator from, Rotator to)
    {
        // The old rotation is undone from the tombstone's offset and rotation before base.Rotated,
        // and the new rotation is applied afterwards.
        Rotator rotatedBy = from.inverse;
        Vector3 tombstoneMovement = rotatedBy * (tombstone.pos - pos);
        Rotator tombstoneRotatedBy = tombstone.rot * rotatedBy;
        base.Rotated(from, to);
        tombstone.SetPos(pos + to * tombstoneMovement);
        tombstone.SetRot(to * tombstoneRotatedBy);
    }

    protected override void Placed()
    {
        base.Placed();
        // Cancels a pending dig of the tile the grave rests on.
        DigTerrainCommand command = Manager<TerrainManager>.Instance.GetDigCommand(tilePos + TilePos.StepYNeg);
        if (command != null)
        {
            command.Cancel();
        }
        inventory.AddOnChange(OnInventoryChange);
    }

    protected override void Broken(Actor by)
    {
        // Exhumed is called only when the corpse has a character with a pawn and the breaker is a
        // Character with a pawn.
        if (corpse != null && corpse.character != null && corpse.character.pawn != null)
        {
            Character ch = by as Character;
            if (ch != null && ch.pawn != null)
            {
                corpse.character.pawn.Exhumed(ch.pawn);
            }
        }
        // Contents are dropped before base breaking.
        inventory.DropAll(true);
        base.Broken(by);
    }

    private void OnInventoryChange()
    {
        corpse = inventory.GetFirstOfClass<CorpseItem>();
        // Each inventory change sets filled again and marks the prop dirty with the prop manager.
        SetFilled(corpse != null);
    }

    public override PropBehavior GetPrefab()
    {
        if (!filled)
        {
            return base.GetPrefab();
        }
        return filledVariant.prefab;
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        if (corpse != null)
        {
            visitor.VisitSingleTextProperty("Contents", corpse.character.GetName());
        }
    }

    public override string GetName()
    {
        if (corpse != null)
        {
            // Forms the character's name, then "'s ", then the grave's own name.
            return corpse.character.GetName() + "'s " + base.GetName();
        }
        else
        {
            return base.GetName();
        }
    }
}
