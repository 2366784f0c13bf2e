/// <summary>
/// Barricades the target door as soon as the verb is assigned and then marks the verb complete in
/// the same call, with no ticking work.
/// </summary>
public class AddBarricadeVerb : Verb {
    public DoorPropActor target {
        get;
        private set;
    }

    public AddBarricadeVerb(DoorPropActor target) {
        this.target = target;
    }

    public AddBarricadeVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        target.Barricade();
        Complete();
    }
}
