/*
 * Door type data: the research entry, item filter and item count used for barricades, and the
 * accent types spawned for a door's barricade and barricade holder.
 */
using UnityEngine;

public class DoorPropType : WallPropType
{
    #region Parsed From Dat
    public ResearchEntry barricadeResearchEntry;
    public IItemFilter barricadeItemFilter;
    public int barricadeItemCount;
    #endregion

    public PropAccentType barricadeAccent { get; private set; }
    public PropAccentType barricadeHolderAccent { get; private set; }

    public DoorPropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
