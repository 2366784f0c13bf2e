/// <summary>
/// A prestige-0 want that ignores belongings: Evaluate reports a match once the character has
/// commands with at least one job. Its notification, toast and detail texts are fixed.
/// </summary>
public class JobAssignmentCharacterWant : CharacterWant {
	public JobAssignmentCharacterWant(WantType type, CharacterWantsFacet wants) : base(type, wants, 0) {
	}
	
	public JobAssignmentCharacterWant(OctSaveInitializer initializer) : base(initializer) {
	}
	
	public override bool Evaluate() {
		if (this.wants.character.commands != null && this.wants.character.commands.JobCount() > 0) {
			// not satisfied until some job assigned.
			return true;
		}
		return false;
	}

	public override string GetNotificationText() {
		return this.wants.character.GetName() + " needs a Job";
	}
	
	public override string GetToastName() {
		return "Job";
	}
	
	public override string GetNotificationDetails() {
		return UIManager.CharacterLink(this.wants.character) + " would like some work to do.";
	}
}
