/*
 * Picks a strafing direction for a character in combat and moves along it for a fixed time while
 * facing the target. Assigned starts from a random heading and adjusts it in place: EngageTarget
 * pulls toward or pushes away from the preferred melee or ranged distance band, AvoidActor steers
 * away from nearby perceived actors and breaches, and EnforceAnchor bends the heading back toward
 * an anchor point when one was given. The result is normalized and stored as dir, and doneTime is
 * set from the start time plus the time limit. Each Tick moves along dir at the stat-based move
 * speed, faces the target, and completes with experience once doneTime passes.
 */
using System;

using UnityEngine;

public class CombatPositioningVerb : Verb {
    /// <summary>
    /// Distance bands to the target; the goal is the band's midpoint, 0.75 for melee and 10 for
    /// ranged.
    /// </summary>
    private const float MeleeMin = 0.5f;
    private const float MeleeMax = 1.0f;
    private const float RangedMin = 5f;
    private const float RangedMax = 15f;

    private FightTarget target;
    /// <summary>
    /// Duration of the maneuver in seconds, added to startTime when the verb is assigned.
    /// </summary>
    private float timeLimit;
    private bool melee;
    private bool anchored;
    private Vector3 anchor;
    private float anchorRange;

    private TimeStamp doneTime;

    public Vector3 dir {
        get;
        private set;
    }

    public CombatPositioningVerb(OctSaveInitializer initializer) : base(initializer) { }

    public CombatPositioningVerb(FightTarget target, bool melee, float timeLimit) {
        this.target = target;
        this.melee = melee;
        this.timeLimit = timeLimit;
    }

    public CombatPositioningVerb(FightTarget target, bool melee, float timeLimit,
        Vector3 anchor, float anchorRange) {
        this.target = target;
        this.melee = melee;
        this.timeLimit = timeLimit;
        this.anchored = true;
        this.anchor = anchor;
        this.anchorRange = anchorRange;
    }

    /// <summary>
    /// Within half the anchor range the heading is left alone; beyond it, it is blended toward the
    /// anchor. With anchorRange 4 the threshold is 2, so at distance 3 the blend factor is (3-2)/2
    /// = 0.5, and at 4 or more Lerp clamps it to a full turn toward the anchor.
    /// </summary>
    private void EnforceAnchor(ref Vector3 dir) {
        var aToStander = OctoberMath.DiffIgnoreFloorHeight(anchor, executor.actor.pos);
        float distToStander = aToStander.magnitude;
        float afterWhichTooFar = anchorRange / 2f;
        if (distToStander > afterWhichTooFar) {
            var normalizedDiffToStander = aToStander / distToStander;
            float currentBuddyness = Vector3.Dot(dir, normalizedDiffToStander);
            dir = Vector3.Lerp(
                dir,
                normalizedDiffToStander,
                (distToStander - afterWhichTooFar) / afterWhichTooFar
                );
        }
    }

    /// <summary>
    /// Only actors within 1 unit matter, and only the part of dir pointing toward them is removed,
    /// scaled by (1 - distance) * 2.5. At distance 0.6 the factor is 1, which cancels that part
    /// exactly; closer than that, the heading is pushed away.
    /// </summary>
    private void AvoidActor(ref Vector3 dir, Actor actor) {
        var dtoAvoid = OctoberMath.DiffIgnoreFloorHeight(actor.pos, executor.actor.pos);
        float distAway = dtoAvoid.magnitude;
        if (distAway < 1f) {
            var normDiff = dtoAvoid / distAway;
            float currentBuddyness = Vector3.Dot(dir, normDiff);
            if (currentBuddyness > 0f) {
                dir = dir - normDiff * currentBuddyness * ((1f - distAway) * 2.5f);
            }
        }
    }

    /// <summary>
    /// Both branches scale by the distance from the band midpoint divided by half the band width.
    /// For ranged, the half width is 5, so at distance 7.5 the factor 2*(10-7.5)/5 = 1 cancels the
    /// movement toward the target.
    /// </summary>
    private void EngageTarget(ref Vector3 dir, float from, float to) {
        Vector3 dtoEngage = Vector3.zero;
        if (target.type == FightTargetType.Actor) {
            dtoEngage = OctoberMath.DiffIgnoreFloorHeight(target.actor.pos, executor.actor.pos);
        } else if (target.type == FightTargetType.Position) {
            dtoEngage = OctoberMath.DiffIgnoreFloorHeight(target.pos, executor.actor.pos);
        }
        float distAway = dtoEngage.magnitude;
        float hm = (to + from) / 2f;
        if (distAway < hm) {
            var normDiff = dtoEngage / distAway;
            float currentBuddyness = Vector3.Dot(dir, normDiff);
            if (currentBuddyness > 0f) {
                dir = dir - normDiff * currentBuddyness * 2f * (hm - distAway) / ((to - from) / 2f);
            }
        } else {
            // Too-far.
            var normDiff = dtoEngage / distAway;
            float currentBuddyness = Vector3.Dot(dir, normDiff);
            if (currentBuddyness < 0f) {
                dir = dir - normDiff * currentBuddyness * 2f * (distAway - hm) / ((to - from) / 2f);
            }

            // When too far, it also blends toward the target by up to 0.75; at distance 12 for
            // ranged, 12-10 = 2 is clamped to 0.75.
            float tooFarAmt = Mathf.Clamp(distAway - hm, 0, 6f / 8f);
            dir = Vector3.Lerp(dir, normDiff, tooFarAmt);
        }
    }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        var character = (Character)executor.actor;

        // A random yaw from 0 to 359 degrees gives each maneuver a different starting direction
        // before the steering terms are applied.
        var dir = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * Vector3.forward;

        if (target.IsValid()) {
            EngageTarget(
                ref dir,
                melee ? MeleeMin : RangedMin,
                melee ? MeleeMax : RangedMax);
        }

        // Downed actors and the target itself are not avoided; the target is handled by
        // EngageTarget instead.
        foreach (var perception in executor.character.perception.perceived) {
            if (!perception.of.downed &&
                (FightTarget)(Actor)perception.of != target) {
                AvoidActor(ref dir, perception.of);
            }
        }

        foreach (BreachActor actor in Manager<BreachManager>.Instance.breaches) {
            if ((FightTarget)(Actor)actor != target) {
                AvoidActor(ref dir, actor);
            }
        }

        if (anchored) {
            // Normalizing first gives the heading the same weight as the unit direction to the
            // anchor that EnforceAnchor blends toward.
            dir.Normalize();
            EnforceAnchor(ref dir);
        }

        this.dir = dir.normalized;
        character.animations.PlayAnimation("Armature|CombatStrafeForward");
        // doneTime is fixed at assignment, so the duration does not depend on how often Tick runs.
        doneTime = startTime + timeLimit;
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        Character character = executor.actor as Character;

        character.Moving();

        if (Manager<TimeManager>.Instance.seconds >= doneTime) {
            executor.character.AwardExperience(melee ? "Melee" : "Ranged", 2f);
            Complete();
            return;
        }

        // Speed comes from the MoveSpeed stat times the ramp, and the animation rate follows it so
        // the steps match the movement.
        float moveSpeed = character.GetFacet<StatFacet>().GetStatValue("MoveSpeed") * character.moveSpeedRamp;

        character.animations.AdjustRate(moveSpeed * character.type.runRate, 0);

        // The character faces the target but moves along dir, which gives the strafing motion;
        // only a target of another type uses dir for facing.
        if (target.type == FightTargetType.Actor) {
            character.SetForward((target.actor.pos - executor.actor.pos).normalized);
        } else if (target.type == FightTargetType.Position) {
            character.SetForward((target.pos - executor.actor.pos).normalized);
        } else {
            character.SetForward(dir);
        }

        Vector3 delta = dir * dt * moveSpeed;
        character.Move(delta, dt, out Actor _dominant);
    }
}
