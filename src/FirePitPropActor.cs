/*
 * A workbench fire pit that is usable only when fully built and not inside an indoors room. Each
 * Tick recomputes usable and a coloured status message, which the property panel shows and
 * GetStatus adds while unusable. While usable and lit, it keeps one smoke effect a quarter unit
 * above the pit. The smoke stops when the fire goes out, the pit becomes unusable, or the pit
 * leaves the world.
 */
using UnityEngine;

public class FirePitPropActor : WorkbenchPropActor
{
    public FirePitPropType firePitType
    {
        get
        {
            return this.type as FirePitPropType;
        }
    }

    private bool usable;
    /// <summary>
    /// Not saved. The message is rebuilt every Tick, as is usable.
    /// </summary>
    [OctSaveIgnoreField]
    private string status;

    public EffectActor smokeActor { get; private set; }

    //Oct: Constructor
    public FirePitPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction)
    {
    }

    //Oct: Constructor
    public FirePitPropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void RemoveFromWorld()
    {
        base.RemoveFromWorld();
        // Stops the smoke so the effect does not outlive the pit.
        if (this.smokeActor != null)
        {
            this.smokeActor.Stop();
            this.smokeActor = null;
        }
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        if (this.status != null)
        {
            visitor.VisitSingleTextProperty("Status", this.status);
        }
    }

    public override CommandStatus GetStatus()
    {
        var ret = base.GetStatus();
        // The base status is kept, and the unusable reason is combined into it with |=.
        if (!this.usable)
        {
            ret |= new CommandStatus(this.status, true);
        }

        return ret;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // Both fields are reset every tick, so the message clears as soon as the pit is usable
        // again.
        this.usable = this.buildComplete;
        this.status = null;
        if (this.usable)
        {
            RoomActor room = Manager<RoomManager>.Instance.GetRoomAt(this.tilePos);
            // A null room counts as outdoors; only a room marked indoors disables the pit.
            if (room != null && room.indoors)
            {
                this.usable = false;
                this.status = UIManager.ColorText("Cannot Use Indoors", ManagerBehavior.Instance.badUIColor);
            }
        }

        if (this.usable)
        {
            if (this.fuelBurner.lit)
            {
                // Created only once per lit period. A type without a smoke effect never smokes.
                if (this.smokeActor == null && this.firePitType.smokeEffect != null)
                {
                    this.smokeActor = new EffectActor(this.firePitType.smokeEffect, new EffectPositioning(this.pos + Vector3.up * 0.25f));
                }
            }
            else if (this.smokeActor != null)
            {
                this.smokeActor.Stop();
                this.smokeActor = null;
            }
        }
        else if (this.smokeActor != null)
        {
            this.smokeActor.Stop();
            this.smokeActor = null;
        }
    }

    public override bool IsUsable()
    {
        return this.usable;
    }
}
