/// <summary>
/// History entry for a status effect being applied to or removed from a character. It renders as a
/// dated line with the character's link and the effect name. The apply flag chooses between the two
/// phrasings.
/// </summary>
public class StatusEffectHistoryEvent : HistoryEntry
{
    public Character effectee;
    public StatusEffectType effect;
    public bool apply;

    public StatusEffectHistoryEvent(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public StatusEffectHistoryEvent(Character effectee, StatusEffectType effect, bool apply)
    {
        this.effectee = effectee;
        this.effect = effect;
        this.apply = apply;
    }

    public override string ToString()
    {
        if (apply)
            return DatePrefix() + " " + UIManager.CharacterLink(effectee) + " is " + effect.name;
        else
            return DatePrefix() + " " + UIManager.CharacterLink(effectee) + " is no longer " + effect.name;
    }
}
