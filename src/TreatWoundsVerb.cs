/// <summary>
/// Treats a target's injuries one at a time: each Nursing interval, a success destroys one
/// treatable injury and records or refreshes a moral interaction memory on the target. The verb
/// completes when the target dies or has nothing left to treat. It fails when no injury is returned
/// or the executor is more than 0.75 units away.
/// </summary>
public class TreatWoundsVerb : Verb {
	Character target;

	TimeStamp timeToTreat;
	int count;

	public TreatWoundsVerb(Character target) {
		this.target = target;
	}

	public TreatWoundsVerb(OctSaveInitializer initializer) : base(initializer) { }

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		this.executor.character.inventory.StowAll();
		this.executor.character.SetForward((this.target.pos - this.executor.actor.pos).normalized, false);
		this.executor.character.animations.PlayAnimation("Armature|Pick");
		// Intervals use modifier 5, which gives 5 seconds if rand is 1.0.
		this.timeToTreat = RollRate("Nursing", 5.0f);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		// Both end checks run every tick, before the interval timer.
		if (target.dead) {
			Complete();
			return;
		}

		if (target.TreatableInjuryCount() == 0) {
			Complete();
			return;
		}

		if (Manager<TimeManager>.Instance.seconds >= this.timeToTreat) {
			this.timeToTreat = RollRate("Nursing", 5.0f);

			if (this.executor.character.SuccessRoll("Nursing", 0.5f, 1.0f)) {
				executor.character.AwardExperience("Nursing", 10.0f);

				CharacterInjury injury = this.target.GetTreatableInjury();
				if (injury != null) {

					if (executor.character.pawn != null && target.pawn != null) {
						// Allies share the executor's faction; anyone else gets the foreigner
						// variant.
						string variant = "Oct.Information.MoralInteraction.TreatedForeigner";
                            if (this.target.faction == this.executor.character.faction) {
                                variant = "Oct.Information.MoralInteraction.TreatedAlly";
                            }
                            bool existing = false;
                            this.target.pawn.VisitShortTermMemories((FeelingMemory memory) => {
                                if (memory is FeelingMemory asFMemory) {
                                    if (asFMemory.reason.info is MoralInteractionInformation asInfo) {
                                        if (asInfo.type.id == variant) {
                                            // Unlike soothing, a memory matches only when this
                                            // same executor made it, so each treater keeps a
                                            // separate memory.
                                            if (asInfo.interacter.pawn.character == executor.character.pawn.character) {
                                                // Refresh because it's an active already. 
                                                memory.ResetExpiration();
                                                existing = true;
                                            }
                                        }
                                    }
                                }
                            });

                            if (!existing) {
                                new MoralInteractionInformation(executor.character.pawn, target.pawn, Manager<InformationManager>.Instance.GetMoralInteractionType(variant));
                            }
					}

					injury.Destroy();
					// If the executor has been cleared by this point, stop, since the steps below
					// dereference it.
					if (executor == null) {
						return;
					}
				} else {
					// A treatable count above zero but no injury returned ends the verb as failed.
					Failed();
					return;
				}
			} else {
				// Failure pays 50/3 ≈ 16.7 experience, more than the 10 of a success.
				executor.character.AwardExperience("Nursing", 50.0f/3.0f);
			}

			// Do this always.
			var diff = OctoberMath.DiffIgnoreFloorHeight(executor.character.pos, target.pos);
			if (diff.magnitude > 0.75f) {
				Failed();
				return;
			}
			executor.character.SetForward((target.pos - executor.character.pos).normalized, false);
		}
	}
}
