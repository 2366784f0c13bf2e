/// <summary>
/// Debarricades the target door as soon as the verb is assigned and completes in the same call,
/// with no animation or timing.
/// </summary>
public class RemoveBarricadeVerb : Verb {
	public DoorPropActor target { get; private set; }

	public RemoveBarricadeVerb(DoorPropActor target) {
		this.target = target;
    }

    public RemoveBarricadeVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		target.Debarricade();
		Complete();
	}
}
