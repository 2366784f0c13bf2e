/// <summary>
/// Holds a petition type, an optional petitioner and an optional context for later use, taking a
/// reference on the context when one is given.
/// </summary>
public struct QueuedPetition {

	public PetitionType type;

	public Pawn petitioner;

	public OctScriptContext context;

	public QueuedPetition(PetitionType type, Pawn petitioner = null, OctScriptContext context = null) {
		this.type = type;
		this.petitioner = petitioner;
		this.context = context;
		if (context != null) {
			context.Reference();
		}
	}
}
