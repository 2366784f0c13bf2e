/// <summary>
/// Equipment slot definition loaded as global data, with display names, priority, bone, and flags
/// defaulting to belongings and equipment evaluation on. Each non-default instance registers itself
/// with the character manager when constructed; the defaults instance does not.
/// </summary>
public class CharacterEquipmentSlot : OctDatGlobal
{
    public string name;
    public string abbreviation;
    public int priority;
    public string bone;
    public bool refreshCosmetics;
    public bool belongings = true;
    public bool evaluateEquipment = true;

    public CharacterEquipmentSlot (OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
            Manager<CharacterManager>.Instance.AddCharacterEquipmentSlot(this);
    }
}
