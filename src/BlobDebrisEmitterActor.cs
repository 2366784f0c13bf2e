using UnityEngine;
using SimpleJSON;

/// <summary>
/// Throws a random burst on creation, then keeps emitting at a rate that moves from start to end
/// over its lifetime.
/// </summary>
public class BlobDebrisEmitterActor : Actor {
    public DebrisType debrisType { get; private set; }
    public BlobDebrisEmitterType type { get; private set; }

    public BlobDebrisEmitterActor(BlobDebrisEmitterType type, Vector3 pos) : base(pos) {
        this.type = type;
        this.debrisType = Manager<DebrisManager>.Instance.GetDebrisTypeByName(type.debrisType);
        // Starts at zero so the first Tick cannot end the emitter through the rate check before
        // any time passes.
        lifetime = 0.0f;
        // burstMax is inclusive because the int Random.Range excludes its upper bound.
        int burstTotal = Random.Range(type.burstMin, type.burstMax + 1);
        for(int i = 0; i < burstTotal; i++) {
            EmitDebris();
        }
        Manager<DebrisManager>.Instance.AddEmitter(this);
    }

    public BlobDebrisEmitterActor(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Destroyed() {
        Manager<DebrisManager>.Instance.RemoveEmitter(this);
        base.Destroyed();
    }

    private void EmitDebris() {
        Vector3 direction = type.directionMin;
        direction.x = Mathf.Lerp(type.directionMin.x, type.directionMax.x, Random.value);
        // Direction is kept horizontal; the arc comes from the blob's gravity solve.
        direction.y = 0.0f;
        direction.z = Mathf.Lerp(type.directionMin.z, type.directionMax.z, Random.value);

        new BlobDebrisActor(debrisType, pos, type.volumeMin + Random.value * (type.volumeMax - type.volumeMin), type.directionWorldSpace ? direction : rot * direction, type.range, type.airTimeMin + Random.value * (type.airTimeMax - type.airTimeMin));
    }

    public float lifetime { get; private set; }
    public float emissionTimer { get; private set; }

    public override void Tick(float dt) {
        base.Tick(dt);

        lifetime += Time.deltaTime;
        // A lifetime of zero or less sets no time limit: the rate stays at its start, and a start
        // of zero ends the emitter after its burst.
        if(type.lifetime > 0 && lifetime > type.lifetime) {
            Destroy();
            return;
        }

        emissionTimer += Time.deltaTime;
        // Rate is interpolated by the fraction of lifetime elapsed (none without a lifetime) and
        // rounded; e.g. start 10, end 0, halfway gives 5 per second.
        int ticksPerSecond = Mathf.RoundToInt(Mathf.Lerp(type.tickPerSecondStart, type.tickPerSecondEnd, type.lifetime > 0 ? lifetime / type.lifetime : 0f));
        if(ticksPerSecond > 0) {
            float tickTime = 1.0f / ticksPerSecond;
            // At most one tick fires per frame; leftover time carries into the next frame.
            if(emissionTimer > tickTime) {
                emissionTimer -= tickTime;
                for(int i = 0; i < type.emitPerTick; i++) {
                    EmitDebris();
                }
            }
        } else {
            if(lifetime > 0.0f) {
                Destroy();
            }
        }
    }
}
