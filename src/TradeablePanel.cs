/*
 * Models the rows of a trade panel, where an entry is either one belonging or a stack of an item
 * type, priced at its base value times a multiplier. ComputeMultiplier sets that multiplier from
 * the trade partner's valuation of the goods and the partner's opinion of the player's ruler, so
 * it must run before GetValue or GetTotal give meaningful numbers. TradeEntrySlot groups the
 * widgets that display one entry. GetValueColor turns the multiplier into a color, mirrored by
 * which side of the trade the entry sits on.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TradeEntrySlot {
	public TradeEntry entry;
	public UIItemIconBehavior icon;
	public UILayoutBehavior row;
	public UILabelBehavior name;
	public UIImageBehavior durability;
	public UIToggleBehavior junk;
	public UILabelBehavior value;
	public UILabelBehavior quantity;
	public UIInputBoxBehavior included;
	public UIIconButtonBehavior plusIncluded;
	public UIIconButtonBehavior minusIncluded;
	public UILabelBehavior total;
}

public abstract class TradeEntry {

	/// <summary>
	/// A shared counter read only by the parameterless constructor. The panel constructor leaves
	/// index at 0 and does not advance this counter.
	/// </summary>
	public static int nextIndex = 0;
	public TradePanel panel;
	public int index;

	public int included;
	public float multiplier;

	public abstract Color GetIconColor();
	public abstract Texture GetIconTexture();
	public abstract Color GetIconShadowColor();
	public abstract Color GetDurabilityColor(Color defaultColor);

	public abstract string GetName();
	public abstract string GetOwner();
	public abstract float GetValue();
	public abstract int GetQuantity();

	/// <summary>
	/// Thresholds of 1.5 or more, 1.125 or more, 0.5 or less and 0.875 or less pick preference
	/// colors 0, 1, 4 and 3 on the partner's panel, and 4, 3, 0 and 1 on the other. For example,
	/// 1.2 on the partner's panel gives color 1. Between 0.875 and 1.125 the neutral value color is
	/// used.
	/// </summary>
	public Color GetValueColor() {
		if(multiplier >= 150f / 100f)
			return panel == panel.contents.with ? ManagerBehavior.Instance.preferenceColors[0] : ManagerBehavior.Instance.preferenceColors[4];
		else if(multiplier >= 112.5f / 100f)
			return panel == panel.contents.with ? ManagerBehavior.Instance.preferenceColors[1] : ManagerBehavior.Instance.preferenceColors[3];
		else if(multiplier <= 50f / 100f)
			return panel == panel.contents.with ? ManagerBehavior.Instance.preferenceColors[4] : ManagerBehavior.Instance.preferenceColors[0];
		else if(multiplier <= 87.5f / 100f)
			return panel == panel.contents.with ? ManagerBehavior.Instance.preferenceColors[3] : ManagerBehavior.Instance.preferenceColors[1];
		else
			return ManagerBehavior.Instance.valueColor;
	}

	public abstract void ComputeMultiplier();

	/// <summary>
	/// Included count times the already multiplied unit value; 3 included at a value of 4 gives 12.
	/// </summary>
	public float GetTotal() {
		return GetIncluded() * GetValue();
	}

	public int GetIncluded() {
		return included;
	}

	public TradeEntry() {
		index = nextIndex++;
	}

	public TradeEntry(TradePanel panel) {
		this.panel = panel;
	}

	/// <summary>
	/// Hates scales the opinion by 2.5, Dislikes passes it through, and any other strength caps it
	/// at 1 and then halves it. For example, an opinion of 2 with neither strength gives 0.5.
	/// </summary>
	public float OpinionToDiscountMargin(float opinion) {
		var str = Opinion.ToStrength(opinion);

		switch(str) {
			case Opinion.Strength.Hates:
				return opinion * 2.5f;
			
			case Opinion.Strength.Dislikes:
				return opinion;
			
			default:
				return Mathf.Min(opinion, 1f) * .5f;
		}
	}
}

public class BelongingTradeEntry : TradeEntry {

	public BelongingFacet belonging;

	public BelongingTradeEntry(TradePanel panel) : base(panel) { }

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

	public override string GetOwner() {
		return belonging.owner.actor.GetName();
	}

	public override float GetValue() {
		return belonging.GetValue(false) * multiplier;
	}

	public override int GetQuantity() {
		return 1;
	}

	/// <summary>
	/// The multiplier stays at 1 when the item type has a fixed trade value, no partner is set, or
	/// the belonging has no valuable.
	/// </summary>
	public override void ComputeMultiplier() {
		multiplier = 1f;

		// Items with a fixed trade value keep their base value
		if(belonging is ItemBelongingFacet ibf && ibf.item.type.definition.fixedTradeValue)
			return;

		if(panel.contents.tradeWith != null) {
			var valuable = belonging.GetValuable();

			if(valuable != null) {
				multiplier *= panel.contents.tradeWith.pawn.GetValuation(valuable);

				float discount = 1f;

				// On the partner's panel the discount starts at 1.5 and drops by the opinion
				// margin. A ruler partner uses half of each of two margins: its own opinion and
				// its kingdom ruler's. For example, a non-ruler whose 0.4 opinion is neither Hates
				// nor Dislikes gives 1.5 - 0.2 = 1.3. On the player's panel the discount is 0.5
				// plus half the opinion value.
				if(panel == panel.contents.with) {
					discount += .5f;

					if(panel.contents.tradeWith.pawn.title.type >= PawnTitleType.Ruler && panel.contents.tradeWith.pawn.title.type <= PawnTitleType.Ruler) {
						discount -= OpinionToDiscountMargin(panel.contents.tradeWith.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler)) * .5f;

						discount -= 
							OpinionToDiscountMargin(panel.contents.tradeWith.pawn.title.kingdom.ruler.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler)) * .5f;
					} else {
						discount -= OpinionToDiscountMargin(panel.contents.tradeWith.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler));
					}
				} else {
					discount -= .5f;
					discount += panel.contents.tradeWith.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler, true) * .5f;
				}

				multiplier *= discount;
			}
		}

		// On the player's panel, an opinion value of -1.5 gives 0.5 - 0.75 = -0.25, which this
		// clamps to 0.
		multiplier = Mathf.Max(multiplier, 0f);
	}
}

public class StackedTradeEntry : TradeEntry {

	public IItemType type;
	public StackedItemType stackedType;
	public int quantity;
	public bool junk;

	public StackedTradeEntry(TradePanel panel) : base(panel) { }

	public override Color GetIconColor() {
		return type.GetIconColor();
	}

	public override Texture GetIconTexture() {
		return type.GetIcon();
	}

	public override Color GetIconShadowColor() {
		return Color.clear;
	}

	public override Color GetDurabilityColor(Color defaultColor) {
		return defaultColor;
	}

	public override string GetName() {
		return type.GetName();
	}

	public override string GetOwner() {
		return Manager<FactionManager>.Instance.playerFaction.GetName();
	}

	public override float GetValue() {
		// The per-unit value is the stack's value divided by its stack limit, then scaled by the
		// multiplier.
		return (stackedType.value / stackedType.stackLimit) * multiplier;
	}

	public override int GetQuantity() {
		return quantity;
	}

	public override void ComputeMultiplier() {
		multiplier = 1f;

		// Same pricing as a belonging, but keyed to the item type, and skipped when the stack type
		// has a fixed trade value.
		if(!stackedType.fixedTradeValue && panel.contents.tradeWith != null) {
			multiplier *= panel.contents.tradeWith.pawn.GetValuation(type);

			float discount = 1f;

			// Calculate discount
			if(panel == panel.contents.with) {
				discount += .5f;

				if(panel.contents.tradeWith.pawn.title.type >= PawnTitleType.Ruler && panel.contents.tradeWith.pawn.title.type <= PawnTitleType.Ruler) {
					discount -= OpinionToDiscountMargin(panel.contents.tradeWith.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler)) * .5f;
					discount -= OpinionToDiscountMargin(panel.contents.tradeWith.pawn.title.kingdom.ruler.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler)) * .5f;
				} else {
					discount -= OpinionToDiscountMargin(panel.contents.tradeWith.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler));
				}
			} else {
				discount -= .5f;
				discount += panel.contents.tradeWith.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler, true) * .5f;
			}

			multiplier *= discount;
		}

		multiplier = Mathf.Max(multiplier, 0f);
	}
}
