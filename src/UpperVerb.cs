/// <summary>
/// Base for upper-slot verbs, which end without a follow-up verb. They may start only when the body
/// slot is empty or its verb can be layered over, and the default allows no layering.
/// </summary>
public class UpperVerb : Verb {
	public UpperVerb() {

	}

	public UpperVerb(OctSaveInitializer initializer) : base(initializer) { }

	public override bool IsCompatible(VerbCharacterFacet executor) {
		return executor.slot == "upper";
	}


	public override Verb NextVerb() {
		return null;
	}

	public override bool CanTransitionTo(VerbCharacterFacet executor) {
		if (executor.character.bodyVerbs.verb != null) {
			if (!this.CanLayerOver(executor.character.bodyVerbs)) {
				return false;
			}
		}
		return true;
	}

	public virtual bool CanLayerOver(VerbCharacterFacet bodyVerbs) {
		return false;
	}

}
