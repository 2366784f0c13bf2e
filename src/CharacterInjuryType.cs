/// <summary>
/// Injury type definition loaded as global data: the affected stat and its multiplier,
/// treatability, a limit, a status effect, weight, heal time, pain and the injury left once healed.
/// Non-default instances register with the character manager on construction.
/// </summary>
public class CharacterInjuryType : OctDatGlobal
{
    public string name;
    public string stat;
    public float statMultiplier;
    public bool treatable;
    public int limit;
    public string statusEffect;
    public float weight;
    public float healTime;
    public float pain;
    public string injuryWhenHealed;

    public CharacterInjuryType (OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
            Manager<CharacterManager>.Instance.AddCharacterInjuryType(this);
    }
}
