/// <summary>
/// Holds the current verb of one character slot and ticks it. AttemptTransition switches verbs: it
/// interrupts the running verb when that verb allows it, unassigns it and assigns the next. A
/// switch in a non-upper facet also fails an upper verb that cannot layer over the new verb.
/// CanTransitionTo runs the same checks without side effects.
/// </summary>
public class VerbCharacterFacet : CharacterFacet {
	public string slot { get; private set; }
	public Verb verb { get; private set; }
	[OctSaveIgnoreField]
	bool transitioning = false;

	public void SetVerb(Verb verb) {
		this.verb = verb;
	}

	public bool AttemptTransition(Verb nextVerb) {
		if (this.transitioning) {
			return false;
		}

		// A null target just stops the current verb, interrupting it first if it is still running
		// and allows that; an empty slot counts as success.
		if (nextVerb == null) {
			if (verb != null) {
				this.transitioning = true;

				if (!this.verb.complete && !this.verb.failed) {
					if (!this.verb.CanInterrupt(nextVerb)) {
						this.transitioning = false;
						return false;
					}
					this.verb.Interrupted();
				}

				verb.UnAssign(nextVerb);

				this.transitioning = false;
			}
			return true;
		}
		
		// Finished, interrupted or failed verbs cannot be reassigned.
		if (nextVerb.complete) {
			return false;
		}

		if (nextVerb.interrupted) {
			return false;
		}

		if (nextVerb.failed) {
			return false;
		}

		if (nextVerb.IsCompatible(this)) {
			if (nextVerb.CanTransitionTo(this)) {
				var oldVerb = verb;
				if (verb != null) {
					this.transitioning = true;

					// A verb that is already complete or failed is unassigned without an interrupt
					// check.
					if (!this.verb.complete && !verb.failed) {
						if (!this.verb.CanInterrupt(nextVerb)) {
							this.transitioning = false;
							return false;
						}
						
						this.verb.Interrupted();
					}

					verb.UnAssign(nextVerb);

					this.transitioning = false;
				}
				// The old verb is passed so the new verb's Assigned hook can see what preceded it.
				nextVerb.Assign(this, oldVerb);

				// Runs when this facet is not the character's upper facet.
				if (this.character.upperVerbs != null && this.character.upperVerbs != this) {
					if (this.character.upperVerbs.verb is UpperVerb upVerb) {
						if (!upVerb.CanLayerOver(this)) {
							// Fail the upper body if we're doing something incompatible
							upVerb.Failed();
						}
					}
				}

				return true;
			}
		}

		return false;
	}

	public bool CanTransitionTo(Verb nextVerb) {
		if (nextVerb.complete) {
			return false;
		}

		if (nextVerb.interrupted) {
			return false;
		}

		if (nextVerb.failed) {
			return false;
		}

		if (nextVerb.IsCompatible(this)) {
			if (nextVerb.CanTransitionTo(this)) {
				var oldVerb = verb;
				if (verb != null) {
					if (!verb.complete) {
						if (!verb.failed) {
							if (!this.verb.CanInterrupt(nextVerb)) {
								return false;
							}
						}
					}
				}

				return true;
			}
		}

		return false;
	}

	public VerbCharacterFacet(Character character, string slot) : base(character) {
		this.slot = slot;
	}

	public VerbCharacterFacet(OctSaveInitializer initializer) : base(initializer) { }

	public override void Tick(float dt) {
		base.Tick(dt);

		if (verb != null) {
			verb.Tick(dt);
		}
	}

	public override void VisitProperties(IActorPropertyVisitor visitor) {
		base.VisitProperties(visitor);

		if (Manager<CharacterManager>.Instance.debugEnabled) {
			visitor.VisitSingleTextProperty("Verb [" + this.slot + "]", this.verb == null ? "" : this.verb.ToString());
		}
	}
}
