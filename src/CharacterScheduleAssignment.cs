/*
 * Game data entry holding a name, code and colour that registers itself with the character manager
 * unless built for defaults.
 */
using UnityEngine;

public class CharacterScheduleAssignment : OctDatGlobal
{
    public string name;
    public string code;
    public Color color;

    public CharacterScheduleAssignment(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
            Manager<CharacterManager>.Instance.AddScheduleAssignment(this);
    }
}
