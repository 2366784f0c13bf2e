/*
 * Holds the data for one kind of projectile and registers each non-default instance with the
 * projectile manager, so GetTypeByName can find it.
 */
using System.Collections.Generic;
using UnityEngine;

public class ProjectileType : OctDatGlobal {
    public string name;
    public string injury;

    public bool fire;
    public Vector3 firePosition;

    public ProjectileBehavior prefab;

    public EffectType effectType;
    public EffectType landEffectType;

    public float terrainDamageScale;
    /// <summary>
    /// These two scales multiply AOE damage to foliage and to props.
    /// </summary>
    public float foliageDamageScale = 1f;
    public float propDamageScale = 1f;

    public bool attach;
    public ItemType item;

    public IAudioHandle hit;
    public IAudioHandle inFlight;

    public Vector3 trailOffset;
    public Vector3 minForward = new Vector3(-1f, -1f, -1f);

    /// <summary>
    /// Used for sphere casts, line-of-sight tolerance, and hit-point offsets, with a floor of 0.05.
    /// </summary>
    public float radius;
    /// <summary>
    /// Multiplies ProjectileGravity when arcs are traced.
    /// </summary>
    public float gravity = 1f;
    public float trailLength = 1f;
    public float hitCameraShake = 0.03125f;
    public float hitCameraShakeRadius = 1f;

    public bool noHitTest;
    public bool throughUntilDecay;
    public bool hitPortals;
    public bool explicitCollection;

    public List<ProjectileTypeAOE> aoes = new List<ProjectileTypeAOE>();

    public ProjectileType(OctDatGlobalInitializer initializer) : base(initializer) {
        // Instances built for defaults are not registered.
        if (!initializer.forDefaults) {
            Manager<ProjectileManager>.Instance.AddType(this);
        }
    }
}
