/*
 * Builds the contents of an item detail window or tooltip, either for a concrete item or for a
 * bare item type. SetItem or SetType and the tooltip flag must be set before Start runs, because
 * Start reads them to choose which rows to add. Start branches on the kind of item (partially
 * crafted, stacked or instanced) and then adds an opinions or valuations section. While building,
 * it keeps references to the progress, precision, quantity, durability and decay labels, and
 * Refresh rewrites some of them in place. The static InstanceTooltip helpers attach these contents
 * to a popup in tooltip mode.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using System;

public class UIItemWindowContents : UIWindowContents
{
	public Item item { get; private set; }
	/// <summary>
	/// Copies item.type into type as well, so the later checks on type.definition work the same
	/// whether an item or only a type was given.
	/// </summary>
	public void SetItem(Item item)
	{
		this.item = item;
		this.type = item.type;
	}

	public IItemType type { get; private set; }
	/// <summary>
	/// Clearing item makes Start and Refresh take their type-only paths, because those paths test
	/// item against null.
	/// </summary>
	public void SetType(IItemType type)
	{
		this.type = type;
		this.item = null;
	}

	/// <summary>
	/// In tooltip mode, headings use font size 16 instead of 18 and Start skips the trailing
	/// padding and generic property controls; only InstanceTooltip sets it.
	/// </summary>
	public bool tooltip { get; private set; }

	/// <summary>
	/// These labels are kept so Refresh can update them; each stays null unless the matching Start
	/// branch created it, which is why Refresh checks every one before use.
	/// </summary>
	UILabelBehavior progressionLabel;
	UILabelBehavior precisionLabel;
	UILabelBehavior quantityLabel;
	UILabelBehavior durabilityLabel;
	UILabelBehavior decayLabel;

	/// <summary>
	/// Finds a subject in three steps: the type itself if it is a subject, then the definition's
	/// relatedSubject (named in the heading), then the nearest category up the parent chain with
	/// subject set. If no subject is found, nothing is added. Otherwise a heading is added,
	/// followed by either an embedded opinions window or a "None" label, depending on what
	/// BucketOpinions returns.
	/// </summary>
	private void InstanceOpinions(IItemType type)
	{
		string label = null;
		ISubject subject = null;
		// Try to find subject for item type.
		if (type.IsSubject())
		{
			subject = type as ISubject;
			label = "Opinions";
		}
		else if (type.definition.relatedSubject != null)
		{
			subject = type.definition.relatedSubject;
			label = "Opinions (" + subject.GetName() + ")";
		}
		else
		{
			// Fall back to the first subject category up the chain.
			for (ItemCategory category = type.definition.category; category != null; category = category.parent)
				if (category.subject)
				{
					subject = category;
					label = "Opinions";
					break;
				}
		}

		// Show all idea opinions for item
		if (subject != null)
		{
			if (UIOpinionsWindowContents.BucketOpinions(subject))
			{
				Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
				Manager<UIManager>.Instance.AddLabel(window, label)
					.SetFontColor(ManagerBehavior.Instance.headerTextColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();

				// The nested window gets no sprite, padding or spacing, so its rows sit flush
				// inside this window.
				UIWindowBehavior opinionsWnd = Manager<UIManager>.Instance.AddWindow(window);
				opinionsWnd.SetSprite(null);
				opinionsWnd.SetPadding(new RectOffset());
				opinionsWnd.SetSpacing(0);
				opinionsWnd.InstanceContents<UIOpinionsWindowContents>();
			}
			else
			{
				Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
				Manager<UIManager>.Instance.AddLabel(window, label)
					.SetFontColor(ManagerBehavior.Instance.headerTextColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();

				Manager<UIManager>.Instance.AddLabel(window, "None")
					.SetFontColor(Color.white)
					.SizeWidthToContent();
			}
		}
	}

	/// <summary>
	/// Same layout as InstanceOpinions but for valuations: the heading is always "Opinions", and a
	/// section is always added, either the valuations window or "None".
	/// </summary>
	private void InstanceValuations(IPawnValuable valuable)
	{
		// Show all idea opinions for item
		if (ValuationsWindowContents.BucketValuations(valuable))
		{
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
			Manager<UIManager>.Instance.AddLabel(window, "Opinions")
				.SetFontColor(ManagerBehavior.Instance.headerTextColor)
				.SetFontStyle(TMPro.FontStyles.Bold)
				.SetFontSize(tooltip ? 16 : 18)
				.SizeHeightToContent()
				.SizeWidthToContent();

			UIWindowBehavior opinionsWnd = Manager<UIManager>.Instance.AddWindow(window);
			opinionsWnd.SetSprite(null);
			opinionsWnd.SetPadding(new RectOffset());
			opinionsWnd.SetSpacing(0);
			opinionsWnd.InstanceContents<ValuationsWindowContents>();
		}
		else
		{
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
			Manager<UIManager>.Instance.AddLabel(window, "Opinions")
				.SetFontColor(ManagerBehavior.Instance.headerTextColor)
				.SetFontStyle(TMPro.FontStyles.Bold)
				.SetFontSize(tooltip ? 16 : 18)
				.SizeHeightToContent()
				.SizeWidthToContent();

			Manager<UIManager>.Instance.AddLabel(window, "None")
				.SetFontColor(Color.white)
				.SizeWidthToContent();
		}
	}


	/// <summary>
	/// Picks one branch: a partial item, then a stacked definition, then an instanced definition.
	/// The opinions or valuations section and, outside tooltips, the extra controls are then added
	/// after whichever branch ran.
	/// </summary>
	protected override void Start()
	{
		base.Start();

		// Progress is shown as a whole percent, so a craftProgress of 0.456 becomes
		// RoundToInt(45.6) = 46; precision is rounded without scaling.
		if (item != null && item.partial)
		{
			Manager<UIManager>.Instance.AddLabel(window, item.GetName())
					.SetFontColor(ManagerBehavior.Instance.titleTextColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();

			progressionLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow("Progress"),
							Mathf.RoundToInt(item.craftProgress * 100).ToString()
						).SizeWidthToContent();

			precisionLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow("Precision"),
							Mathf.RoundToInt(item.craftPrecision).ToString()
						).SizeWidthToContent();
		}
		else if (type.definition is StackedItemType stackedDefinition)
		{
			// realItem is null when there is no item, and mealType is null unless the type is a
			// meal; the ingredient list further down relies on that.
			var realItem = item as StackedItem;
			var mealType = type as MealGeneratedItemType;

			// Populate windows
			if (item != null)
			{
				// Basic stuff
				Manager<UIManager>.Instance.AddLabel(window, item.GetName())
					.SetFontColor(ManagerBehavior.Instance.titleTextColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();
				// Generated types also show the definition's own name beneath the item's name.
				if (item.type is GeneratedItemType)
				{
					Manager<UIManager>.Instance.AddLabel(window, type.definition.GetName())
						.SetFontStyle(TMPro.FontStyles.Bold)
						.SizeWidthToContent();
				}

				// Equipment
				if (item.equippedInSlot != -1)
				{
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow("Equipped"),
						item.GetSlotText()
					).SizeWidthToContent();
				}
				else if (item.type.definition.equipmentSlot != null)
				{
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow("Slot"),
						item.type.definition.equipmentSlot
					).SizeWidthToContent();
				}

				// Quantity
				quantityLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Quantity"),
					realItem.instances.Count.ToString()
				).SizeWidthToContent();

				// Nutrition
				INutrition stackedIngredientNutritionType = type.definition as INutrition;
				// Nutrition is shown only when it is positive, with the "0.00#" format (1.5 gives
				// "1.50"). Mood is scaled by 100 with an explicit sign, so 0.05 gives "+5" and
				// -0.1 gives "-10"; a mood of zero is skipped.
				if (stackedIngredientNutritionType != null)
				{
					var nutrition = stackedIngredientNutritionType.NutritionPer();
					if (nutrition > 0f)
					{
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow("Nutrition Per"),
							nutrition.ToString("0.00#")
						).SizeWidthToContent();
					}
					var mood = stackedIngredientNutritionType.MoodBoost();
					if (mood != 0)
					{
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow("Base Esteem"),
							(mood * 100).ToString("+#.##;-#.##")
						).SizeWidthToContent();
					}
				}

				// Add stats for anything that's not Food
				if (stackedDefinition.consumableModifiers != null)
				{
					foreach (StackedConsumableStatModifier mod in stackedDefinition.consumableModifiers)
					{
						// Modifiers named "Food" are skipped here; every other modifier gets a
						// "<name> Per" row with its delta rounded.
						if (mod.name == "Food") continue;
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow(mod.name + " Per"),
							Mathf.RoundToInt(mod.delta).ToString()
						).SizeWidthToContent();
					}
				}

				// Value
				if (stackedDefinition.value > 0f)
				{
					// Divides the stack value by stackLimit to get the per-unit value; for
					// example, a value of 10 with a limit of 20 shows "0.50c".
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow("Value Per"),
						(stackedDefinition.value / stackedDefinition.stackLimit).ToString("0.00") + "c"
					)
					.SetFontColor(ManagerBehavior.Instance.valueColor)
					.SizeWidthToContent();
				}

				// Sum up durabilities.
				float durability = 0;
				// Sums the durability of every instance against maxDurability times the instance
				// count; three instances at 10, 5 and 7 with a max of 10 show "22/30".
				float maxDurability = realItem.stackedType.maxDurability * realItem.instances.Count;
				foreach (var instance in realItem.instances)
					durability += instance.durability;

				// Durability
				durabilityLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Durability"),
					OctoberMath.CeilToInt(durability) + "/" + OctoberMath.CeilToInt(maxDurability)
				).SizeWidthToContent();

				// Decay
				decayLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Decays"),
					realItem.GetDecayTimeframe()
				).SizeWidthToContent();

				// Dropping things
				if (stackedDefinition.dropItemType != null)
				{
					// Shows the drop type and its chance as a percent, so a chance of 0.25 appears
					// as "(25%)".
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow("Drops"),
						stackedDefinition.dropItemType + " (" + Mathf.RoundToInt(stackedDefinition.dropItemChance * 100) + "%)"
					).SizeWidthToContent();
				}
			}

			// Populate Only
			else
			{
				// Type-only path: it repeats the nutrition, stat and value rows but has no
				// quantity, equipment, durability, decay or drop rows, since those need an actual
				// stack.
				Manager<UIManager>.Instance.AddLabel(window, type.GetName())
					.SetFontColor(ManagerBehavior.Instance.titleTextColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();

				// Nutrition
				var stackedIngredientNutritionType = (type.definition as INutrition);
				if (stackedIngredientNutritionType != null)
				{
					var nutrition = stackedIngredientNutritionType.NutritionPer();
					if (nutrition > 0f)
					{
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow("Nutrition Per"),
							nutrition.ToString("0.00#")
						).SizeWidthToContent();
					}
					var mood = stackedIngredientNutritionType.MoodBoost();
					if (mood != 0)
					{
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow("Base Esteem"),
							(mood * 100).ToString("+#.##;-#.##")
						).SizeWidthToContent();
					}
				}

				// Add stats for anything that's not Food
				if (stackedDefinition.consumableModifiers != null)
				{
					foreach (StackedConsumableStatModifier mod in stackedDefinition.consumableModifiers)
					{
						if (mod.name == "Food") continue;
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow(mod.name + " Per"),
							Mathf.RoundToInt(mod.delta).ToString()
						).SizeWidthToContent();
					}
				}

				// Value
				if (stackedDefinition.value > 0f)
				{
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow("Value Per"),
						(stackedDefinition.value / stackedDefinition.stackLimit).ToString("0.00") + "c"
					)
					.SetFontColor(ManagerBehavior.Instance.valueColor)
					.SizeWidthToContent();
				}
			}

			// List out the ingredients for a meal item type
			if (mealType != null)
			{
				// The first ingredient row carries the "Ingredients" caption and the rest use
				// blank captions, so the names line up in one column. This runs for both the item
				// and the type-only paths.
				for (int i = 0; i < mealType.ingredients.Count; i++)
				{
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow(i == 0 ? "Ingredients" : ""),
						mealType.ingredients[i].GetName()
					).SizeWidthToContent();
				}
			}
		}
		else if (type.definition is InstancedItemType)
		{
			// PropCrateInstancedItem is tested first, so an item matching it never reaches the
			// InstancedItem rows below.
			if (item is PropCrateInstancedItem random)
			{
				Manager<UIManager>.Instance.AddLabel(window, item.GetName())
					.SetFontColor(random.rarity.fontColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();

				// PropCrateItem stats
				Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Quality"),
					OctoberMath.CeilToInt(random.GetQuality()).ToString()
				).SizeWidthToContent();
				// Health is shown as the prop's current health over its GetMaxHealth value.
				Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Health"),
					OctoberMath.CeilToInt(random.prop.health).ToString() + "/" + OctoberMath.CeilToInt(random.prop.GetMaxHealth()).ToString()
				).SizeWidthToContent();

				// Durability and value
				durabilityLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Durability"),
					OctoberMath.CeilToInt(random.durability).ToString()
				).SetFontColor(random.GetDurabilityColor(Color.white)).SizeWidthToContent();

				// Crate items use the caption "Decays in", while stacked and instanced items use
				// "Decays".
				decayLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Decays in"),
					random.GetDecayTimeframe()
				).SizeWidthToContent();

				Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Value"),
					random.GetValue().ToString() + "c"
				).SetFontColor(ManagerBehavior.Instance.valueColor).SizeWidthToContent();
			}
			else if (item is InstancedItem instanced)
			{
				Manager<UIManager>.Instance.AddLabel(window, item.GetName())
					.SetFontColor(instanced.rarity.fontColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();
				Manager<UIManager>.Instance.AddLabel(window, instanced.rarity.name)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SizeWidthToContent();

				// Equipment
				if (item.equippedInSlot != -1)
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow("Equipped"),
						item.GetSlotText()
					).SizeWidthToContent();
				else if (item.type.definition.equipmentSlot != null)
					Manager<UIManager>.Instance.AddLabel(
						AddLabeledRow("Slot"),
						item.type.definition.equipmentSlot
					).SizeWidthToContent();

				// Construct window UI.
				Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Quality"),
					OctoberMath.CeilToInt(instanced.GetQuality() * 100).ToString()
				).SizeWidthToContent();

				durabilityLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Durability"),
					OctoberMath.CeilToInt(instanced.durability).ToString()
				).SetFontColor(instanced.GetDurabilityColor(Color.white)).SizeWidthToContent();
				decayLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
					AddLabeledRow("Decays"),
					instanced.GetDecayTimeframe()
				).SizeWidthToContent();
				

				// Each stat is shown with FloorToInt; the stat named "Value" also gets a "c"
				// suffix and the value colour.
				for (int i = 0; i < instanced.GetStatCount(); i++)
					if (instanced.GetStatName(i) == "Value")
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow(instanced.GetStatName(i)),
							OctoberMath.FloorToInt(instanced.GetStat(i)).ToString() + "c"
						).SetFontColor(ManagerBehavior.Instance.valueColor).SizeWidthToContent();
					else
						Manager<UIManager>.Instance.AddLabel(
							AddLabeledRow(instanced.GetStatName(i)),
							OctoberMath.FloorToInt(instanced.GetStat(i)).ToString()
						).SizeWidthToContent();

				// Buffs are skipped when null; static buffs are coloured with goodUIColor when
				// good and badUIColor otherwise.
				if (instanced.buffs != null)
				foreach (InstancedItemBuff buff in instanced.buffs)
				{
					Manager<UIManager>.Instance.AddLabel(window, buff.ToString()).SetFontColor(ManagerBehavior.Instance.goodUIColor);
				}

				foreach (InstancedItemStaticBuff buff in instanced.instancedType.staticBuffs)
				{
					Manager<UIManager>.Instance.AddLabel(window, buff.ToString()).SetFontColor(buff.good ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor);
				}
			}
			else // no item, just type
			{
				Manager<UIManager>.Instance.AddLabel(window, type.GetName())
					.SetFontColor(ManagerBehavior.Instance.titleTextColor)
					.SetFontStyle(TMPro.FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18)
					.SizeHeightToContent()
					.SizeWidthToContent();
			}
		}

		// Types that use faction ownership show subject opinions. All others show valuations of
		// the item when there is one and of the type otherwise, with both cast to IPawnValuable.
		if (type.UseFactionOwnership())
		{
			InstanceOpinions(type);
		}
		else
		{
			IPawnValuable valuable = item != null ? (IPawnValuable)item : (IPawnValuable)type;
			InstanceValuations(valuable);
		}

		// Additional controls:
		if (!tooltip)
		{
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
			Manager<SelectionManager>.Instance.AddGenericPropertyUI(window);
		}
	}

	// New tooltip routines.
	public static void InstanceTooltip(UIWindowBehavior popup, Item item)
	{
		// A null item adds no contents at all, so the popup stays empty.
		if (item == null)
			return;

		UIItemWindowContents contents = popup.InstanceContents<UIItemWindowContents>();
		contents.SetItem(item);
		contents.tooltip = true;
	}

	public static void InstanceTooltip(UIWindowBehavior popup, IItemType type)
	{
		if (type == null)
			return;

		UIItemWindowContents contents = popup.InstanceContents<UIItemWindowContents>();
		contents.SetType(type);
		contents.tooltip = true;
	}

	/// <summary>
	/// Only some rows are live. Progress and precision update for partial items, quantity and
	/// summed durability for stacks, and durability text and colour for instanced items. Decay and
	/// all other rows keep the values Start gave them. For type-only stacks, realItem is null and
	/// nothing changes.
	/// </summary>
	public override void Refresh()
	{
		base.Refresh();
		
		if (item != null && item.partial)
		{
			if(progressionLabel != null)
				progressionLabel.SetText(Mathf.RoundToInt(item.craftProgress * 100).ToString());

			if (precisionLabel != null)
				precisionLabel.SetText(Mathf.RoundToInt(item.craftPrecision).ToString());
		}
		else if (type.definition is StackedItemType)
		{
			var realItem = item as StackedItem;

			// Sum up durabilities.
			if (realItem != null)
			{
				float durability = 0;
				float maxDurability = realItem.stackedType.maxDurability * realItem.instances.Count;
				foreach (var instance in realItem.instances)
					durability += instance.durability;

				if(quantityLabel != null)
					quantityLabel.SetText(realItem.instances.Count.ToString());

				if (durabilityLabel != null)
					durabilityLabel.SetText(OctoberMath.CeilToInt(durability) + "/" + OctoberMath.CeilToInt(maxDurability));
			}
		}
		else if (type.definition is InstancedItemType)
		{
			if (item is InstancedItem instanced)
			{
				if (durabilityLabel != null)
					durabilityLabel
						.SetText(OctoberMath.CeilToInt(instanced.durability).ToString())
						.SetFontColor(instanced.GetDurabilityColor(Color.white))
						.SizeWidthToContent();
			}
		}
	}
}
