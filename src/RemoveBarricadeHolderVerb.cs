/// <summary>
/// Tells the target door to remove its barricade holder as soon as the verb is assigned and
/// completes in the same call, with no animation or timing.
/// </summary>
public class RemoveBarricadeHolderVerb : Verb {
	public DoorPropActor target { get; private set; }

	public RemoveBarricadeHolderVerb(DoorPropActor target) {
		this.target = target;
    }

    public RemoveBarricadeHolderVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		target.RemoveBarricadeHolder();
		Complete();
	}
}
