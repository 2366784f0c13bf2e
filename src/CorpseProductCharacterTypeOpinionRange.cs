/// <summary>
/// Opinion range covering only subjects that implement ICorpseProduct and report themselves as a
/// product of the configured character type.
/// </summary>
public class CorpseProductCharacterTypeOpinionRange : CharacterTypeOpinionRange
{
    public CharacterType characterType;

    public CorpseProductCharacterTypeOpinionRange (OctDatGlobalInitializer initializer) : base(initializer) {}

    public override bool Affects (ISubject subject)
    {
        if (subject is ICorpseProduct product)
            return product.IsProductOf(characterType);
        return false;
    }
}
