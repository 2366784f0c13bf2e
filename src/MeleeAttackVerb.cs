/*
 * Plays an attack animation and applies its damage once, either when the animation notifies
 * "Damage" or when layer 0 of the animation completes. Types with a melee hit bone strike an area:
 * enemy characters inside a radius around the bone take damage and knockback, props in the
 * surrounding tiles take damage, and the camera shakes. Other attackers hit only their target,
 * within a forgiving range, for damage from the type or the equipped weapon. Humanoids then gain
 * Melee experience unless they hit a character.
 */
using UnityEngine;

public class MeleeAttackVerb : Verb
{
    /// <summary>
    /// Scales the experience awarded in DealDamage: 0.5 when training, 2.0 otherwise.
    /// </summary>
    private bool training;
    /// <summary>
    /// Set on the first DealDamage call, so the Notify path and the Tick fallback together still
    /// apply damage at most once.
    /// </summary>
    private bool damageDealt;
    
    public Actor target { get; private set; }
    public Vector3 direction { get; private set; }
    public string animation { get; private set; }
    /// <summary>
    /// Set by the "Chain" notify, and once it is true CanInterrupt accepts any next verb.
    /// </summary>
    public bool canChain { get; private set; }

    public MeleeAttackVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    public MeleeAttackVerb(Actor target, string animation, bool training) {
        this.target = target;
        this.animation = animation;
        this.training = training;
        staminaCost = 15.0f;
    }
    
    public MeleeAttackVerb(Vector3 direction, string animation) {
        this.animation = animation;
        this.direction = direction;
        staminaCost = 15.0f;
    }
    
    public override void Notify(string message)
    {
        base.Notify(message);

        if (message == "Damage")
        {
            DealDamage();
        }
        else if (message == "Chain")
        {
            canChain = true;
        }
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor) {
        return true;
    }

    public override bool CanInterrupt(Verb nextVerb) {
        if (canChain) {
            return true;
        }

        // Without a chain, only a finished layer-0 animation or one of the listed verb types can
        // cut the attack short, and a null next verb is refused.
        if (executor.character.animations.IsAnimationComplete(0)) {
            return true;
        }
        
        switch (nextVerb)
        {
            case DeadVerb _:
            case DieVerb _:
            case ReactVerb _:
            case ToDownedVerb _:
            case DownedVerb _:
            case CastAbilityVerb _:
            case InterpVerb _:
                return true;
            case null:
            default:
                return false;
        }
    }
    
    private void DealDamage()
    {
        if (damageDealt)
        {
            return;
        }

        damageDealt = true;
        
        if (executor.character.type.meleeHitTestBone != null)
        {
            Vector3 hit = executor.character.pos;
            // If there is no behavior or the bone is not found, the hit centre stays at the
            // character position without the offset.
            if (executor.character.behavior != null && executor.character.behavior.GetChildTransform(executor.character.type.meleeHitTestBone, out var hitBoneTransform))
            {
                hit = hitBoneTransform.position;
                hit += executor.character.type.meleeHitTestOffset;
            }
            
            Manager<CharacterManager>.Instance.VisitCharacters(character => {
                // We want to know if the closest point of their hitbox is touching.
                var diff = character.pos - hit;
                // Halving the vertical difference stretches the hit sphere vertically: a character
                // 1.0 above the hit point counts as 0.5 away.
                diff.y *= 0.5f;
                if (diff.magnitude < executor.character.type.meleeHitTestRadius) {
                    if (executor.character.AreEnemies(character)) {
                        // Each enemy gets its own roll, from 0.5 to 1.5 times meleeDamage.
                        character.Damage(executor.actor, (0.5f + Random.value) * executor.character.type.meleeDamage);
                        Manager<CharacterManager>.Instance.KnockBack(character, executor.character.pos, executor.character.type.meleeHitTestKnockbackStrength);
                    }
                }
            });

            // Every tile from min to max inclusive on each axis is visited, and each prop found
            // there in the started-or-completed state is damaged with its own roll.
            var hitTestAABBMin = (TilePos)(hit - Vector3.one * executor.character.type.meleeHitTestRadius);
            var hitTestAABBMax = (TilePos)(hit + Vector3.one * executor.character.type.meleeHitTestRadius);

            // Traverse the volume of the axis aligned bounding box, which is conservative, then test our sphere...
            for (int x = hitTestAABBMin.x; x <= hitTestAABBMax.x; x++) {
                for (int y = hitTestAABBMin.y; y <= hitTestAABBMax.y; y++) {
                    for (int z = hitTestAABBMin.z; z <= hitTestAABBMax.z; z++) {
                        var tilePos = new TilePos(x, y, z);
                        
                        Manager<PropManager>.Instance.VisitPropsAt(
                            new PropVisitor(prop => {
                                prop.Damage(executor.actor, (0.5f + Random.value) * executor.character.type.meleeDamage);
                            }),
                            tilePos,
                            PropState.StartedOrCompleted);
                    }
                }
            }
            
            Manager<CameraManager>.Instance.TriggerCameraShake(hit, 0.25f, executor.character.type.meleeHitTestRadius * 2.0f);

            // The area path returns here, so it awards no Melee experience.
            return;
        }

        bool playerIsTarget = false;
        
        // Forgiving ranges all around, this is especially useful for hitting moving targets
        // One major known bug is that our forward gets set after we hit, which can make us not directly face the target.
        if (target != null)
        {
            var diff = Vector3.zero;
            if (target is Character) {
                // Characters are measured from their position and other actors from their pathing
                // target position, in both cases ignoring floor height.
                diff = OctoberMath.DiffIgnoreFloorHeight(target.pos, executor.actor.pos);
            } else if (target != null) {
                target.GetPathingTargetPos(executor.actor, executor.actor.pos, out var tempPos);
                diff = OctoberMath.DiffIgnoreFloorHeight(tempPos, executor.actor.pos);
            }
            var dist = diff.magnitude;

            var extraRadius = 1.0f;
            if (executor.character.type.scale > 1.0f)
            {
                // Example: an attacker of scale 2 gives Lerp(1, 2, 0.5) = 1.5, and a target of
                // scale 3 multiplies by 2, giving a reach of 3.0.
                extraRadius *= Mathf.Lerp(1.0f, executor.character.type.scale, 0.5f);
            }
            if (target is Character tempCharacter && tempCharacter.type.scale > 1.0f)
            {
                extraRadius *= Mathf.Lerp(1.0f, tempCharacter.type.scale, 0.5f);
            }
            
            // Large bonus against fleeing targets
            if (target is Character fleeingCharacter && executor.character.TargetIsFleeing(fleeingCharacter))
            {
                // A fleeing target sets the reach to exactly 2.0, replacing any scaled value,
                // including one above 2.
                extraRadius = 2.0f;
            }

            if (dist <= extraRadius) {
                var damage = 0.0f;

                if (executor.character.type.genus != CharacterType.Genus.Humanoid) {
                    // Wildlife uses its native bite damage
                    damage = (0.5f + Random.value) * executor.character.type.meleeDamage;
                }
                else {
                    // Get the equipped item weapon stat, if it has one

                    InstancedItem weapon = null;
                    if (executor.character.inventory != null) {
                        weapon = executor.character.inventory.GetEquipped("Primary") as InstancedItem;
                    }

                    if (weapon != null && weapon.HasStat("Damage")) {
                        // The weapon value is capped at 3 * (Melee + 1). Example: Melee 2 caps a
                        // Damage of 12 at 9, which is then scaled by the damage roll.
                        damage = Mathf.Min(weapon.GetStat("Damage"), 3.0f * (executor.character.stats.GetStatValue("Melee") + 1));
                            // Limit the item power to 3 * Melee
                    }
                    else {
                        damage = executor.character.type.meleeDamage;
                            // No item, no weapon, this is a fist, shouldn't really happen. Can you kill someone with a fist tho?
                    }

                    damage *= executor.character.DistributedDamageRoll("Melee");
                }

                Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 0.125f, 1.0f);
                
                if (target is Character tempTargetCharacter)
                {
                    // Any character hit in range sets this, so the experience block below is
                    // skipped for that attack.
                    playerIsTarget = true;
                    Manager<CameraManager>.Instance.TriggerCameraShake(tempTargetCharacter, 0.25f, 1.0f);
                }
            
                target.Damage(executor.actor, damage);
            }
        }

        // Assign some exp for attacking stuff if we haven't already for civilians
        if (executor != null && executor.character.type.genus == CharacterType.Genus.Humanoid && !playerIsTarget)
        {
            if (executor.character.SuccessRoll("Melee"))
            {
                // Success gives 4 normally or 1 when training, and failure gives about 6.67 or
                // 1.67.
                executor.character.AwardExperience("Melee", 2 * (training ? 0.5f : 2.0f));
            }
            else
            {
                executor.character.AwardExperience("Melee", 10.0f / 3 * (training ? 0.5f : 2.0f));
            }
        }
    }
    
    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);
        
        // A target takes precedence over a direction, and a zero direction leaves the facing
        // unchanged.
        if (target != null)
        {
            executor.character.SetForward((target.pos - executor.actor.pos).normalized, false);
        }
        else if (direction.magnitude > 0.0f)
        {
            executor.character.SetForward(direction.normalized, false);
        }

        // The animation rate comes from the character type's attack speed.
        executor.character.animations.PlayAnimation(animation, executor.character.type.attackSpeed);
    }

    // Called whenever we are given a new verb to execute, or are stopped without any new verb
    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        if (from.character.charBeh != null)
        {
            from.character.charBeh.DisableWeaponTrail("RightHandSlot");
        }

        from.character.audio.StopVoice("Verb");

        base.Unassigned(from, nextVerb);
    }

    // Called every frame to let the verb act
    public override void Tick(float dt)
    {
        base.Tick(dt);

        // This is the fallback for an animation that never sent "Damage", and damageDealt keeps it
        // from hitting twice.
        if (executor.character.animations.IsAnimationComplete(0))
        {
            DealDamage();
            Complete();
        }
    }
}
