/*
 * Shows a character's ranged slot and the items it carries. Awake builds the layout once. On the
 * left is a ranged column with an ability icon, an ammo icon and a label; on the right is a
 * carried area with eleven item icons in two stacks. Refresh shows the ranged ability if the
 * character has one. Otherwise it shows the equipped ammo instead, and it then fills the carried
 * icons in order. SetCharacter only stores the character, so a refresh is needed before it shows
 * anything.
 */
using UnityEngine;

public class UIThirdPersonInventoryWindowContents : UIWindowContents
{
	private const int CarryLimit = 11;

	private UIItemIconBehavior[] carriedIcons = new UIItemIconBehavior[11];

	private Character character;

	private UIItemIconBehavior ammoIcon;

	private UIAbilityIcon rangedIcon;

	public void SetCharacter(Character character)
	{
		this.character = character;
	}

	protected override void Awake()
	{
		base.Awake();
		window.SetColor(Color.clear);
		UILayoutBehavior uILayoutBehavior = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.LowerLeft);
		uILayoutBehavior.SetSpacing(16f);
		UILayoutBehavior uILayoutBehavior2 = Manager<UIManager>.Instance.AddVerticalGroup(uILayoutBehavior).SetChildAlignment(TextAnchor.LowerCenter);
		rangedIcon = (UIAbilityIcon)(object)Manager<UIManager>.Instance.AddAbilityIcon(uILayoutBehavior2, ManagerBehavior.Instance.BlankTexture, null).SetHeight(48f).SetWidth(48f);
		ammoIcon = Manager<UIManager>.Instance.AddItemIcon(uILayoutBehavior2, null).SetStats(true);
		Manager<UIManager>.Instance.AddLabel(uILayoutBehavior2, "Ranged").SetFontStyle(TMPro.FontStyles.SmallCaps).SetFont(ManagerBehavior.Instance.texturina)
			.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
			.SetFontColor(ManagerBehavior.Instance.headerTextColor)
			.SetFontSize(16f)
			.SetAlignment(TMPro.TextAlignmentOptions.Center)
			.SizeHeightToContent()
			.SetWidth(100f);
		UILayoutBehavior uILayoutBehavior3 = Manager<UIManager>.Instance.AddVerticalGroup(uILayoutBehavior).SetChildAlignment(TextAnchor.LowerCenter);
		UILayoutBehavior uILayoutBehavior4 = Manager<UIManager>.Instance.AddHorizontalGroup(uILayoutBehavior3).SetChildAlignment(TextAnchor.LowerCenter);
		int num = 0;
		// Two stacks are built: the first has six icons and the second five, which gives the 11
		// carried icons.
		for (int i = 0; i < 2; i++)
		{
			// A spacing of -8 makes the icons in each stack overlap a little.
			UILayoutBehavior uILayoutBehavior5 = Manager<UIManager>.Instance.AddVerticalGroup(uILayoutBehavior4).SetChildAlignment(TextAnchor.LowerLeft).SetSpacing(-8f);
			for (int j = 0; j < 5 + ((i == 0) ? 1 : 0); j++)
			{
				carriedIcons[num] = Manager<UIManager>.Instance.AddItemIcon(uILayoutBehavior5, null).SetStats(true);
				// Each new icon is moved ahead of the icons added before it in its stack.
				carriedIcons[num++].SetAsFirst();
			}
		}
		Manager<UIManager>.Instance.AddLabel(uILayoutBehavior3, "Carried").SetFontStyle(TMPro.FontStyles.SmallCaps).SetFont(ManagerBehavior.Instance.texturina)
			.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
			.SetFontColor(ManagerBehavior.Instance.headerTextColor)
			.SetFontSize(16f)
			.SetAlignment(TMPro.TextAlignmentOptions.Center)
			.SizeHeightToContent()
			.SetWidth(100f);
	}

	public override void Refresh()
	{
		base.Refresh();
		// While the window is inactive or disabled, nothing is updated.
		if (!base.isActiveAndEnabled)
		{
			return;
		}
		Ability rangedAbility = character.abilities.GetRangedAbility();
		// A ranged ability and ammo are never shown together: an ability hides the ammo icon, and
		// no ability shows the ammo equipped in the "Ammo" slot, or an empty icon.
		if (rangedAbility != null)
		{
			rangedIcon.SetAbility(rangedAbility, null, null);
			ammoIcon.SetActive(false);
		}
		else
		{
			rangedIcon.SetAbility(null, null, null);
			ammoIcon.SetActive(true);
			Item equipped = character.inventory.GetEquipped("Ammo");
			if (equipped != null)
			{
				ammoIcon.SetItem(equipped);
				ammoIcon.SetSlot(null);
			}
			else
			{
				ammoIcon.SetItem(null);
			}
		}
		int i = 0;
		// Only ItemActor entries take an icon, in carrying order. For example, carrying an item,
		// then some other actor, then another item fills icons 0 and 1.
		for (int j = 0; j < character.carrying.Count; j++)
		{
			if (character.carrying[j] is ItemActor itemActor)
			{
				carriedIcons[i++].SetItem(itemActor.item);
			}
		}
		// Clears the icons left over so that items from an earlier refresh do not linger.
		while (i < 11)
		{
			carriedIcons[i++].SetItem(null);
		}
	}
}
