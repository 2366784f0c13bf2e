/*
 * Data definition for a debris emitter, registered with DebrisManager unless loaded for defaults;
 * the emitter reads its ranges to size bursts, pick directions, volumes and air times, and vary
 * its emission rate over its lifetime.
 */
using UnityEngine;
using SimpleJSON;

public class BlobDebrisEmitterType : OctDatGlobal {
    public string name;
    public string debrisType;
    public Vector3 directionMin;
    public Vector3 directionMax;
    public bool directionWorldSpace;
    public float volumeMin;
    public float volumeMax;
    public float range;
    public int burstMin;
    public int burstMax;
    public float airTimeMin;
    public float airTimeMax;
    public bool randomRotation;
    public int tickPerSecondStart;
    public int tickPerSecondEnd;
    public int emitPerTick;
    public float lifetime;

    public BlobDebrisEmitterType(OctDatGlobalInitializer initializer) : base(initializer) {
        if(!initializer.forDefaults) {
            Manager<DebrisManager>.Instance.AddEmitterType(this);
        }
    }
}
