/*
 * Map actor for one decal, snapped to surfaces, which may expire. Setup places it and registers it
 * with DecalManager. The manager later attaches a pooled DecalBehavior, whose decal fade follows
 * GetFade. Recycle and Destroyed return that behavior to the manager's pool.
 */
using Knife.DeferredDecals;
using UnityEngine;

public class DecalActor : Actor
{
    private float fade;

    public DecalBehavior decalBeh
    {
        get
        {
            return this.behavior as DecalBehavior;
        }
    }

    public override bool SnapToSurface
    {
        get
        {
            return true;
        }
    }

    public override float SurfaceOffset
    {
        get
        {
            return 0.25f;
        }
    }

    public override float SurfaceUpStrength
    {
        get
        {
            return 0f;
        }
    }

    public DecalType type { get; private set; }

    public Color color { get; private set; }

    public void SetFade(float fade)
    {
        this.fade = fade;
        if (this.decalBeh != null)
        {
            this.decalBeh.decal.Fade = this.GetFade();
        }
    }

    /// <summary>
    /// A zero lifetime means the decal is permanent, so the base fade is returned. Otherwise the
    /// base fade is scaled by an ease-out curve between 0 and 0.5 driven by the remaining seconds
    /// divided by 5, so the decal dims as its expiry nears.
    /// </summary>
    public float GetFade()
    {
        if (this.lifetime.IsZero())
        {
            return this.fade;
        }
        return this.fade * EasingFunction.EaseOutCirc(0f, 0.5f, (float)((this.lifetime - Manager<TimeManager>.Instance.seconds) / 5f));
    }

    public void SetScale(float scale)
    {
        this.scale = scale;
    }

    public TimeStamp lifetime { get; private set; }

    public float scale { get; private set; } = 1f;

    public DecalActor()
    {
    }

    public DecalActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public void Setup(Vector3 pos, Rotator rot, float scale, DecalType type, Color color, float lifetime)
    {
        this.PlaceOnMap(pos);
        this.SetRot(rot, false);
        this.scale = scale;
        this.type = type;
        this.color = color;
        this.fade = 1f;
        // A lifetime of zero or less gives TimeStamp.Zero, meaning no expiry. A positive lifetime
        // becomes an absolute expiry time, so at 100 seconds a lifetime of 10 expires at 110.
        this.lifetime = ((lifetime > 0f) ? (Manager<TimeManager>.Instance.seconds + (double)lifetime) : TimeStamp.Zero);
        Manager<DecalManager>.Instance.AddActor(this);
    }

    /// <summary>
    /// Takes itself off the map, which frees its behavior, leaves the manager's lists and joins the
    /// pool for AllocActor to reuse.
    /// </summary>
    public void Recycle()
    {
        this.SetOffMap();
        Manager<DecalManager>.Instance.RemoveActor(this);
        Manager<DecalManager>.Instance.RecycleActor(this);
    }

    public override void SetOffMap()
    {
        if (this.decalBeh != null)
        {
            Manager<DecalManager>.Instance.RecycleBehavior(this.decalBeh);
            this.SetBehavior(null);
        }
        base.SetOffMap();
    }

    protected override void Destroyed()
    {
        if (this.decalBeh != null)
        {
            Manager<DecalManager>.Instance.RecycleBehavior(this.decalBeh);
            this.SetBehavior(null);
        }
        // Off-map actors are not removed here; Recycle removes itself from the manager together
        // with going off the map.
        if (!this.offMap)
        {
            Manager<DecalManager>.Instance.RemoveActor(this);
        }
        base.Destroyed();
    }

    public void Tick()
    {
        if (!this.lifetime.IsZero() && this.decalBeh != null)
        {
            this.decalBeh.decal.Fade = this.GetFade();
        }
    }
}
