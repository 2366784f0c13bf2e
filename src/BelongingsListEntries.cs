/*
 * Defines the entries a belongings list can show. An abstract base gives each entry a
 * creation-ordered id and a valuation. Its subclasses cover a named equipment slot, one wrapped
 * BelongingFacet (which builds on the slot entry) and a stack of one StackedItemType with a
 * running quantity. Every entry supplies the icon, name, prestige and colours a row needs through
 * the abstract getters. Each entry also builds a layered sort key: id/10000, plus slot priority
 * times 10000 when the manager's sort mode is "Slots", plus prestige for belongings and stacks.
 */
using TMPro;
using UnityEngine;

public abstract class BelongingsListEntry {
	/// <summary>
	/// One counter shared by all subclasses; each constructor takes its current value as the id and
	/// then increments it, so ids rise in creation order.
	/// </summary>
	public static int nextId = 0;

	public int id;
	public float valuation { get; private set; }
	
	public BelongingsListEntry(float valuation) {
		this.valuation = valuation;
		id = nextId++;
	}

	public void UpdateValuation(float valuation) {
		this.valuation = valuation;
	}

	public abstract string GetSlot();
	public abstract Color GetIconColor();
	public abstract Texture GetIconTexture();
	public abstract Color GetIconShadowColor();
	public abstract Color GetDurabilityColor(Color defaultColor);
	public abstract string GetName();
	public abstract string GetEquipped();
	/// <summary>
	/// The base key is id/10000, for example 0.025 for id 250, so creation order only adds a small
	/// fraction to the larger terms that subclasses add.
	/// </summary>
	public virtual float GetSort() {
		return (float) id / 10000;
	}
	public abstract int GetPrestige();
	public abstract Color GetPrestigeColor();
}

public class SlotBelongingsListEntry : BelongingsListEntry {
	public string slot = null;

	public SlotBelongingsListEntry(float valuation) : base(valuation) { }

	public override string GetSlot() {
		return slot;
	}
	public override Color GetIconColor() {
		return Color.clear;
	}
	public override Texture GetIconTexture() {
		return null;
	}
	public override Color GetIconShadowColor() {
		return Color.clear;
	}
	public override Color GetDurabilityColor(Color defaultColor) {
		return Color.clear;
	}
	public override string GetName() {
		return null;
	}
	public override string GetEquipped() {
		return null;
	}
	/// <summary>
	/// Priority*10000 is added only when slot names a known equipment slot and the sort mode is
	/// "Slots". For example, priority 3 and id 7 give 30000.0007. A null or unknown slot falls back
	/// to the id fraction alone.
	/// </summary>
	public override float GetSort() {
		CharacterEquipmentSlot equipSlot;
		if (slot != null && (equipSlot = Manager<CharacterManager>.Instance.GetEquipmentSlotByName(slot)) != null && Manager<BelongingsManager>.Instance.belongingsSort == "Slots") {
			return base.GetSort() + equipSlot.priority * 10000;
		}
		else {
			return base.GetSort();
		}
	}
	public override int GetPrestige() {
		return 0;
	}
	public override Color GetPrestigeColor() {
		return Color.clear;
	}
}

public class BelongingBelongingsListEntry : SlotBelongingsListEntry {
	public BelongingFacet belonging { get; private set; }
	
	public BelongingBelongingsListEntry(BelongingFacet belonging, float valuation) : base(valuation) {
		this.belonging = belonging;
	}

	public override Color GetIconColor() {
		return belonging.GetIconColor();
	}
	public override Texture GetIconTexture() {
		return belonging.GetIconTexture();
	}
	public override Color GetIconShadowColor() {
		return belonging.GetIconShadowColor();
	}
	public override Color GetDurabilityColor(Color defaultColor) {
		return belonging.GetDurabilityColor(defaultColor);
	}
	public override string GetName() {
		return belonging.GetName();
	}
	public override string GetEquipped() {
		return belonging.GetSlotText();
	}
	/// <summary>
	/// Prestige is added on top of the slot-band key, so within one slot priority band a higher
	/// prestige gives a larger key.
	/// </summary>
	public override float GetSort() {
		return base.GetSort() + GetPrestige();
	}
	/// <summary>
	/// Prestige is measured against the pawn of the character whose list the belongings manager
	/// currently holds, so the result depends on that character.
	/// </summary>
	public override int GetPrestige() {
		return belonging.GetTotalPrestige(Manager<BelongingsManager>.Instance.belongingsList.character.pawn);
	}
	public override Color GetPrestigeColor() {
		return belonging.GetIconPrestigeColor(Manager<BelongingsManager>.Instance.belongingsList.character.pawn);
	}
}

public class StackBelongingsListEntry : BelongingsListEntry {
	public int quantity { get; private set; }
	public StackedItemType type { get; private set; }

	/// <summary>
	/// Together with DeltaQuantity, this lets the caller recount by zeroing and then adding.
	/// Quantity starts at 0, and no bound is enforced on it.
	/// </summary>
	public void ResetQuantity() {
		quantity = 0;
	}
	public void DeltaQuantity(int delta) {
		quantity += delta;
	}

	public StackBelongingsListEntry(StackedItemType type, float valuation) : base(valuation) {
		this.type = type;
	}

	public override string GetSlot() {
		return null;
	}
	public override Color GetIconColor() {
		return Color.white;
	}
	public override Texture GetIconTexture() {
		return type.iconTexture;
	}
	public override Color GetIconShadowColor() {
		return Color.clear;
	}
	public override string GetName() {
		return type.GetName();
	}
	public override Color GetDurabilityColor(Color defaultColor) {
		return defaultColor;
	}
	public override string GetEquipped() {
		return "";
	}
	public override float GetSort() {
		return base.GetSort() + GetPrestige();
	}
	public override int GetPrestige() {
		// Prestige is the fraction of a full stack, times the item value and the valuation,
		// floored. For example, value 10, quantity 5, stackLimit 20 and valuation 1.5 give
		// floor(3.75) = 3.
		return OctoberMath.FloorToInt(type.value * quantity / (float) type.stackLimit * valuation);
	}
	public override Color GetPrestigeColor() {
		return Color.yellow;
	}
}
