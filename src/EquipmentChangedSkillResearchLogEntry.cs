/*
 * Logs a pawn equipping or unequipping an item; the flag picks the verb when rendered, and the
 * item supplies its own rarity-colored name.
 */
using UnityEngine;

public class EquipmentChangedSkillResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }
  public bool equipped { get; private set; }
  public InstancedItem item { get; private set; }

  public EquipmentChangedSkillResearchLogEntry(Pawn pawn, bool equipped, InstancedItem item) {
    this.pawn = pawn;
    this.equipped = equipped;
    this.item = item;
  }

  public EquipmentChangedSkillResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    // For example, equipped false renders as the time prefix, the link, then 's Unequipped and the
    // item's colored name.
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + "'s " + (equipped ? "Equipped" : "Unequipped") + " " + item.GetRarityColoredName();
  }
}
