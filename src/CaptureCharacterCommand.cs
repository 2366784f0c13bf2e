/*
 * Has a character chase another character and try to make it a prisoner. Assigned draws the
 * executor's Primary item, and Unassigned stows it and turns strafing off. Each Tick cancels on a
 * gone target and completes when the target is already a non-escaping prisoner of the same
 * kingdom. It fights an upset target that is not downed, and otherwise walks within 0.75 and rolls
 * for the capture. A failed attempt angers the target but leaves the command running, so a later
 * Tick tries again.
 */
using UnityEngine;

public class CaptureCharacterCommand : Command {
    public Character target {
        get;
        private set;
    }

    public CaptureCharacterCommand(OctSaveInitializer initializer) : base(initializer) {

    }

    public CaptureCharacterCommand(Actor owner, Character target) : base(owner) {
        this.target = target;
    }

    public override string ToString() {
        if(target != null) {
            return "Capturing "+target.GetName();
        }

        return "Capturing";
    }
    
	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;
        
        if(!this.target.CanPathTo(forExecutor.actor, null)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }

        return true;
    }
    protected override bool Assigned(OctScriptContext castingContext) {
        if(!base.Assigned(castingContext))
            return false;
            
        this.executor.character.inventory.Draw("Primary");

        return true;
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor) {
        fromExecutor.character.SetStrafeMovement(false);
        fromExecutor.character.inventory.Stow("Primary");
        base.Unassigned(fromExecutor);
    }
    
    public override void Tick(float dt) {
        base.Tick(dt);
        Character body = this.executor.actor as Character;

        if(this.target == null || this.target.destroyed || this.target.dead || this.target.offMap) {
            Cancel();
            return;
        }

        bool wasRebelling = false;

        // A prisoner of the executor's own kingdom counts as captured unless its EscapeInstinct
        // reports escaping. Without that instinct, the capture goes ahead as usual.
        if(this.target.pawn.title.kingdom == this.executor.character.pawn.title.kingdom) {
            if(this.target.pawn.title.type == PawnTitleType.Prisoner) {
                EscapeInstinct inst = this.target.instincts.GetInstinctOfType<EscapeInstinct>();
                if(inst != null) {
                    wasRebelling = inst.IsEscaping();
                    if(!wasRebelling) {
                        Complete();
                        return;
                    }
                }
            }
        }

        // A target attached to another actor cannot be captured, so the command blocks.
        if(this.target.attachedTo != null) {
            Blocked();
            return;
        }

        if(this.bodyVerb != null) {
            if(this.bodyVerb.complete) {
                this.bodyVerb = null;
            }
            else if(this.bodyVerb.interrupted) {
                this.bodyVerb = null;
            }
            else if(this.bodyVerb.failed) {
                if(bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                }
                else {
                    // A failed verb other than the walk cancels the capture instead of being
                    // cleared for a retry.
                    Cancel();
                    return;
                }
            }

            if(bodyVerb is GotoVerb) {
                // While walking within 5 units, strafing is on unless the target is fleeing.
                // Beyond 5 units it is off.
                if(this.target.GetPathingTargetDistance(body) < 5.0f) {
                    executor.character.SetStrafeMovement(!body.TargetIsFleeing(this.target));
                }
                else {
                    executor.character.SetStrafeMovement(false);
                }
            }
        }

        if(this.bodyVerb == null) {
            if(this.target.IsUpset() && !this.target.downed) {
                AttemptExecuteChild(new FightCommand(this.executor.actor, this.target, false));
                return;
            }
            if(this.target.GetPathingTargetDistance(body) < 0.75f) {
                // Capture succeeds outright on a downed or resting target, or one flagged
                // preventFightBackOnCapture. A humanoid target can also lose a Melee roll; for
                // example, a target rolling 0.3 against an executor's 0.6 is captured.
                bool instImprisoned = this.target.downed;
                instImprisoned |= this.target.resting;
                instImprisoned |= this.target.preventFightBackOnCapture;
                if(this.target.type.genus == CharacterType.Genus.Humanoid) {
                    instImprisoned |= this.target.DistributedRoll("Melee") < this.executor.character.DistributedRoll("Melee");
                }

                if(instImprisoned) {
                    // Success gives 2 Melee experience, stows the weapon, passes the executor's
                    // pawn to the target pawn's Captured and dumps the executor's aggro toward the
                    // target.
                    executor.character.AwardExperience("Melee", 2.0f);
                    executor.character.SetStrafeMovement(false);
                    executor.character.inventory.Stow("Primary");
                    target.pawn.Captured(executor.character.pawn);
                    
                    if(this.executor != null && this.executor.character.perception != null) {
                        CharacterPerception per = this.executor.character.perception.GetPerception(this.target);
                        if(per != null) per.DumpAggro();
                    }
                    Complete();
                    return;
                }
                else {
                    // A failed attempt gives 10/3 (about 3.33) Melee experience and adds 100 aggro
                    // toward the executor. It also adds an Upset effect lasting 30 to 90 seconds,
                    // since 60 × (0.5 + Random.value) spans that range.
                    executor.character.AwardExperience("Melee", 10.0f/3.0f);
                    this.target.perception.DeltaAggro(body, "Attempted imprisonment", 100.0f, TimeManager.SecondsPerDay, float.MinValue, float.MaxValue);
                    UpsetStatusEffect upset = (UpsetStatusEffect)Manager<StatusEffectManager>.Instance.InstanceEffect(this.target.statusEffects, "Upset");
                    upset.ExpireAfter(60.0f * (0.5f + Random.value));
                    upset.SetReason("Attempted Imprisonment");

                    // A failed capture of an escaping prisoner creates no
                    // AttemptedImprisonmentInformation.
                    if(!wasRebelling && this.target.pawn != null) {
                        new AttemptedImprisonmentInformation(this.target.pawn, this.executor.character.pawn);
                    }
                }
            }
            else {
                // The walk radius of 0.5 lies inside the 0.75 capture range, so the attempt can
                // happen on a Tick after arrival.
                AttemptTransitionToVerb(new GotoVerb(this.target, this.target.pos, true, "Melee", 0.5f));
                return;
            }
        }
    }
}
