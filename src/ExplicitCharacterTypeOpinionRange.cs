/// <summary>
/// Opinion range covering exactly one configured subject, matched by reference equality.
/// </summary>
public class ExplicitCharacterTypeOpinionRange : CharacterTypeOpinionRange
{
    public ISubject subject;

    public ExplicitCharacterTypeOpinionRange (OctDatGlobalInitializer initializer) : base(initializer) {}

    public override bool Affects (ISubject subject)
    {
        return this.subject == subject;
    }
}
