/*
 * Simulates debris flung along a ballistic arc to a ground target, where it either merges into a
 * resting blob of the same kind or comes to rest itself. The spawning constructor and Fall both
 * pick a target, solve for a launch velocity that lands there after a fixed air time, and register
 * with DebrisManager. Tick then integrates the flight under ProjectileGravity until landTime
 * passes. From then on the resting flag changes the actor's shape, shadows, surface snapping,
 * cleaning and rain behaviour.
 */
using UnityEngine;
using System.Linq;
using SimpleJSON;

public class BlobDebrisActor : DebrisActor {
    /// <summary>
    /// Seconds a resting blob takes to drop to its new target after Fall.
    /// </summary>
    public const float FallTime = 1.0f;
    public Vector3 targetPos { get; private set; }
    /// <summary>
    /// Game time after which Tick treats the blob as landed; set at launch to the current seconds
    /// plus the air time.
    /// </summary>
    private TimeStamp landTime;
    public Vector3 velocity;
    public bool resting { get; private set; }

    public BlobDebrisActor(OctSaveInitializer initializer) : base(initializer) { }

    public BlobDebrisActor(DebrisType type, Vector3 pos, float volume, Vector3 direction, float range, float airTime) : base(type, pos, volume) {
        SetRot(new Rotator(Random.value * 360, Random.value * 360, Random.value * 360), true);

        // A zero direction means no preferred heading, so a random horizontal one is drawn.
        if(direction == default(Vector3)) {
            direction = Quaternion.Euler(0.0f, Random.value * 360.0f, 0.0f) * Vector3.forward;
        }
        // Squaring the random value biases throws toward short distances: a draw of 0.5 travels a
        // quarter of range.
        Vector3 rayResult = pos + direction.normalized * Mathf.Pow(Random.value, 2.0f) * range;
        Manager<PathingManager>.Instance.Sweep(null, pos, ref rayResult, 0.1f, BlockingQuery.Debris, 0.01f);
        this.targetPos = Manager<DebrisManager>.Instance.GetTargetPos(type, rayResult);
        Vector3 distanceToTravel = targetPos - pos;

        float speed = distanceToTravel.magnitude / airTime;
        Vector3 direction2 = distanceToTravel.normalized;
        // Solves d = v·t + ½·g·t² for v, so the arc ends at targetPos after airTime; e.g. 10 units
        // in 2 s gives 5 units/s toward the target minus one g.
        velocity = direction2 * speed - (0.5f * ProjectileManager.ProjectileGravity * airTime);
        landTime = Manager<TimeManager>.Instance.seconds + airTime;
        Manager<DebrisManager>.Instance.AddActor(this);
    }

    public void Fall() {
        if(!resting) {
            return;
        }
        // Only a resting blob can fall; the flag is cleared first so the rendering update and
        // SetVolume below use the in-flight shape.
        resting = false;
        if(behavior != null) {
            behavior.UpdateRenderignAndShadows();
        }
        // Removed while the old targetPos, which debrisTilePos returns, still holds, and added
        // back once the new target is set.
        Manager<DebrisManager>.Instance.RemoveActor(this);

        // Halfway between a random horizontal heading and straight down, so the drop slants
        // downward and travels at most half a unit before the sweep.
        Vector3 direction = Vector3.Lerp(Quaternion.Euler(0.0f, Random.value * 360.0f, 0.0f) * Vector3.forward, Vector3.down, 0.5f);
        Vector3 rayResult = pos + direction.normalized * Mathf.Pow(Random.value, 2.0f) * 0.5f;
        Manager<PathingManager>.Instance.Sweep(null, pos, ref rayResult, 0.1f, BlockingQuery.Debris, 0.01f);
        this.targetPos = Manager<DebrisManager>.Instance.GetTargetPos(type, rayResult);
        Vector3 distanceToTravel = targetPos - pos;

        float speed = distanceToTravel.magnitude / FallTime;
        Vector3 direction2 = distanceToTravel.normalized;
        velocity = direction2 * speed - (0.5f * ProjectileManager.ProjectileGravity * FallTime);
        landTime = Manager<TimeManager>.Instance.seconds + FallTime;
        SetVolume(volume);
        Manager<DebrisManager>.Instance.AddActor(this);
    }

    public override TilePos debrisTilePos {
        get {
            return targetPos;
        }
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        if(resting) {
            return;
        }
        // Exact position step for constant acceleration, taken before velocity is advanced.
        Vector3 newPos = pos + velocity * dt + 0.5f * ProjectileManager.ProjectileGravity * dt * dt;
        velocity += ProjectileManager.ProjectileGravity * dt;
        SetPos(newPos);

        // Debris that reaches a water tile is removed outright.
        if(Manager<WaterManager>.Instance.WaterAt(tilePos)) {
            Destroy();
            return;
        }

        if(Manager<TimeManager>.Instance.seconds > landTime) {
            Manager<AudioManager>.Instance.PlayOneShot(targetPos, Manager<AudioManager>.Instance.global.GetHandle("DebrisSplat"), 1.0f, 1.0f);
            // TryMerge destroys this actor when it joins a resting blob on the same quarter tile;
            // only an unmerged blob settles here.
            if(!tile.TryMerge(this)) {
                resting = true;
                velocity = Vector3.zero;
                SetPos(targetPos);
                // Keeps only the yaw so the resting blob lies flat.
                SetRot(new Rotator(rawRot.iyaw, 0.0f, 0.0f), false);
                // Reapplies the current volume so the scale switches to the flattened resting
                // height.
                SetVolume(volume);
                if(behavior != null) {
                    behavior.UpdateRenderignAndShadows();
                }
                // Debris settling inside the home zone gets a clean command issued on its tile.
                if(Manager<ZoneManager>.Instance.home.tiles.Contains(tilePos)) {
                    tile.GetOrIssueCleanCommand();
                }
            }
        }
    }

    public override bool SnapToSurface {
        get {
            return resting;
        }
    }

    public override BlockingQuery SurfaceQuery {
        get {
            return BlockingQuery.Debris;
        }
    }

    public override float SurfaceOffset {
        get {
            return type.offset;
        }
    }

    public override void SetVolume(float volume) {
        base.SetVolume(volume);
        if(behavior) {
            // Square root of volume capped at 8; e.g. volume 4 gives scale 2, and any volume of 64
            // or more gives 8. Resting blobs are squashed to a fixed 0.75 height.
            float scale = Mathf.Min(Mathf.Sqrt(volume), 8.0f);
            behavior.transform.localScale = new Vector3(scale, resting ? 0.75f : scale, scale);
        }
    }

    public override bool Clean() {
        // In-flight debris can't be cleaned: it reports false without losing volume.
        return resting && base.Clean();
    }

    public override void RainHit() {
        base.RainHit();

        // A resting blob takes the base hit twice, losing two volume per hit instead of one.
        if(resting) {
            base.RainHit();
        }
    }

    public override string GetMultiselectName() {
        return "Debris";
    }

    public override void VisitProperties(IActorPropertyVisitor visitor) {
        base.VisitProperties(visitor);

        if(!Manager<SelectionManager>.Instance.IsTactical()) {
            visitor.VisitSharedCommandProperty("Clean", tile.GetOrIssueCleanCommand, tile.command, true);
        }
    }

    public override void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor) {
        base.VisitThirdPersonInteractions(forCharacter, visitor);

        visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Clean", () => {
            return new CleanDebrisVerb(tile);
        }, 50.0f, true));
    }

    public override void SetBehavior(ActorBehavior behavior) {
        base.SetBehavior(behavior);
        // Color.clear marks a type with no tint; otherwise the first renderer's material is
        // recolored.
        if(behavior != null && type.color != Color.clear) {
            Renderer renderer = behavior.renderers[0];
            if(renderer != null) {
                renderer.material.color = type.color;
            }
        }
    }
}
