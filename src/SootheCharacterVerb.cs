/// <summary>
/// Repeatedly tries to soothe a target character. Each Nursing interval rolls for success; a
/// success raises the target's comfort and tolerance and records or refreshes a moral interaction
/// memory. Tick never calls Complete or Failed, so the verb runs until a transition or the base
/// "Complete" notification ends it.
/// </summary>
public class SootheCharacterVerb : Verb {
	Character target;
	TimeStamp timeToSoothe;

	public SootheCharacterVerb(OctSaveInitializer initializer) : base(initializer) { }

	public SootheCharacterVerb(Character target) {
		this.target = target;
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		// Modifier 1 gives the base interval, and the animation speed is left unchanged so the
		// treat animation plays at its normal rate.
		timeToSoothe = RollRate("Nursing", 1.0f, false);
		this.executor.character.animations.PlayAnimation("Armature|Treat");
		this.executor.character.inventory.StowAll();
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (Manager<TimeManager>.Instance.seconds >= this.timeToSoothe) {
			// The next interval is rolled before the success roll, so timing does not depend on
			// the outcome.
			this.timeToSoothe = RollRate("Nursing", 1.0f, false);
			if (this.executor.character.SuccessRoll("Nursing", 0.5f, 1.0f)) {
				this.executor.character.AwardExperience("Nursing", 2.0f);

				if (this.executor.character.pawn != null) {
						if (this.target.pawn != null) {
                            // Allies are judged by shared faction with the executor; anyone else
                            // gets the foreigner variant.
                            string variant = "Oct.Information.MoralInteraction.SoothedForeigner";
                            if (this.target.faction == this.executor.character.faction) {
                                variant = "Oct.Information.MoralInteraction.SoothedAlly";
                            }
                            bool existing = false;
                            this.target.pawn.VisitShortTermMemories((FeelingMemory memory) => {
                                if (memory is FeelingMemory asFMemory) {
                                    if (asFMemory.reason.info is MoralInteractionInformation asInfo) {
                                        if (asInfo.type.id == variant) {
                                            // A memory matches if it has this variant and comes
                                            // from anyone in the executor's faction, not only this
                                            // executor, so soothing by any member of that faction
                                            // refreshes it instead of adding another.
                                            if (asInfo.interacter.pawn.character.faction == this.executor.character.faction) {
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
				}

				// The Soothed reason is added only when the target has a Comfort need; the Comfort
				// stat change below applies regardless.
				CharacterNeed comfort = this.target.needs.GetNeed("Comfort");
				if (comfort != null) {
					comfort.AddDeltaReason(new NeedDeltaReason("Soothed", 100.0f, 60.0f));
				}
				this.target.stats.DeltaStat("Comfort", 100.0f);

                // Tolerance gets +25 under the Soothed key with a duration of 240.
                this.target.stats.AddStatModifier("Tolerance", "Soothed", 25, 240.0f);
            } else {
				// A failed roll pays 10/3 ≈ 3.33 experience, more than the 2 of a success.
				this.executor.character.AwardExperience("Nursing", 10.0f/3.0f);
			}
		}
	}
}
