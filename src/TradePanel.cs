/*
 * Builds and drives one side of a trade screen: it turns a BelongingsFacet into a sorted list of
 * trade entries, shows them in a pooled, filterable scroll list, and keeps a running total of what
 * the player has chosen to include. SetKingdom has to run before BuildPanel and SetBelongings,
 * because it decides whether the junk column exists and which belongings qualify. BuildPanel
 * creates the fixed pool of row slots, and the scroll list calls back into DisplayEntry,
 * DisplayBlankEntry and FilterEntry to fill them. The included-count handlers change `total` step
 * by step and call contents.Balance. Refresh and RefreshMultipliers push state to the labels.
 */
using System;
using System.Collections.Generic;
using Shapes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class TradePanel
{
	/// <summary>
	/// Rebuilds `entries` from scratch and resets the coin counts and `total`. Coins are not made
	/// into an entry; their instances are only counted into `totalCoins`. Other stacked items are
	/// merged into one StackedTradeEntry per item type. Non-stacked items and character belongings
	/// each get their own BelongingTradeEntry.
	/// </summary>
	public void SetBelongings (BelongingsFacet belongings)
	{
		this.belongings = belongings;
		totalCoins = 0;
		includedCoins = 0;
		total = 0.0f;
		entries.Clear ();

		// construct entries
		foreach (var belonging in belongings.belongings) {
			// An item qualifies only if it sits in an actor that is on the map, or (outside
			// kingdom mode) in the unequipped inventory of an on-map Character. Any other item
			// reaches the final `else` and is skipped.
			if (belonging is ItemBelongingFacet itemBelonging) {
				// skip bulding materials
				if (itemBelonging.item.@partial || itemBelonging.item.type.definition.canTrade == false)
					continue;
				// skip weird items
				if (itemBelonging.item.inActor != null) {
					if (itemBelonging.item.inActor.offMap == true)
						continue;
				}
				else if (itemBelonging.item.inInventory != null && kingdom == false) {
					Actor inActor = itemBelonging.item.inInventory.actor;
					if (itemBelonging.item.equippedInSlot != -1 || inActor.offMap == true || inActor is Character == false)
						continue;
				}
				else
					continue;
				// The stacked path runs only after an item has passed the location checks above,
				// so instances of excluded items never reach a stack's quantity.
				if (itemBelonging.item is StackedItem stackedItem) {
					// ignore coins here because we count total coins separately
					if (itemBelonging.item.type.definition.name == "Coins") {
						totalCoins += stackedItem.instances.Count;
						continue;
					}
					// Linear search over the entries built so far. Two StackedItems of the same
					// type (say 3 and 4 instances) end up as one entry with quantity 7.
					StackedTradeEntry stackedEntry = null;
					// look for a stack of the same type
					foreach (var entry in entries) {
						if (entry is StackedTradeEntry confirmedStackedEntry) {
							if (confirmedStackedEntry.type == stackedItem.type) {
								// found a match
								stackedEntry = confirmedStackedEntry;
								break;
							}
						}
					}
					// The first stack of a type creates the entry. Its multiplier is computed once
					// here, and later stacks only add to its quantity.
					if (stackedEntry == null) {
						// found no match, create a new stack
						stackedEntry = new StackedTradeEntry (this);
						stackedEntry.type = stackedItem.type;
						stackedEntry.stackedType = stackedItem.type.definition as StackedItemType;
						stackedEntry.ComputeMultiplier ();
						entries.Add (stackedEntry);
					}
					// insert instances into stackedEntry
					stackedEntry.quantity += stackedItem.instances.Count;
				}
				else {
					// just add a regular belonging entry
					var entry = new BelongingTradeEntry (this);
					entry.belonging = belonging;
					entry.ComputeMultiplier ();
					entries.Add (entry);
				}
			}
			else if (belonging is CharacterBelongingFacet characterBelonging) {
				// Character belongings bypass all the item filters above and always get an entry.
				var entry = new BelongingTradeEntry (this);
				entry.belonging = belonging;
				entry.ComputeMultiplier ();
				entries.Add (entry);
			}
		}

		// sort by value workmanship
		entries.Sort (delegate (TradeEntry entry1, TradeEntry entry2) {
			// Sorts by value, highest first, with `index` descending as the tie-break. The value
			// comparison is doubled, so when both comparisons give -1, 0 or 1 the index can only
			// decide ties. For example, value -1 and index +1 sum to -1.
			return (entry2.GetValue ().CompareTo (entry1.GetValue ()) * 2 + entry2.index.CompareTo (entry1.index));
		});
	}

	/// <summary>
	/// Must be called before BuildPanel (junk column and junk filter) and before SetBelongings
	/// (inventory-item rule), because both read this flag when they run.
	/// </summary>
	public void SetKingdom (bool kingdom)
	{
		this.kingdom = kingdom;
	}

	/// <summary>
	/// Coins count one unit of value each here, matching the "0.00" coin total that Refresh shows.
	/// Only `total` and `includedCoins` change; the labels update on the next Refresh.
	/// </summary>
	public void RemoveCoins ()
	{
		total -= includedCoins;
		includedCoins = 0;
	}

	public void SetTitle (string title)
	{
		this.title.SetText (title);
	}

	/// <summary>
	/// Hands the panel's own `typeFilter` list to the popup. When the popup reports a change, the
	/// scroll list is reset so FilterEntry is evaluated against the current selection.
	/// </summary>
	private void ShowTypeFilter ()
	{
		UIItemTypesSelectionPopupWindowContents window = Manager<UIManager>.Instance.AddPopupWindow (true, false, false).InstanceContents<UIItemTypesSelectionPopupWindowContents> ();
		window.SetSelection (typeFilter);
		window.AddOnChange (TypeFilterChanged);
	}

	private void TypeFilterChanged ()
	{
		slotsScroll.Reset ();
	}

	private void JunkToggled (UIToggleBehavior.Value value)
	{
		slotsScroll.Reset ();
	}

	/// <summary>
	/// The object under the tooltip is whatever DisplayEntry passed to SetObject on the name label:
	/// the Item for item belongings, or the item type for stacked entries. Anything else gives an
	/// empty tooltip.
	/// </summary>
	private void EntryTooltipProvider (UIWindowBehavior popup)
	{
		if (Manager<UIManager>.Instance.tooltipElement.obj is Item item) {
			UIItemWindowContents.InstanceTooltip (popup, item);
			return;
		}
		if (Manager<UIManager>.Instance.tooltipElement.obj is IItemType itemType) {
			UIItemWindowContents.InstanceTooltip (popup, itemType);
			return;
		}
	}

	/// <summary>
	/// Builds the breakdown tooltip for a row's value column. It starts from the base value, then
	/// lists each valuation multiplier and each opinion-based margin with its signed effect.
	/// </summary>
	private void ValueTooltipProvider (UIWindowBehavior window)
	{
		TradeEntry entry = null;
		IPawnValuable valuable = null;
		float balance = 0.0f;
		bool fixedTradeValue = false;

		// `entry` and `valuable` are set together in each branch. Once the null check below
		// passes, `entry` is therefore non-null for the OpinionToDiscountMargin calls further
		// down.
		if (UIElementBehavior.current.obj is BelongingTradeEntry belongingEntry) {
			entry = belongingEntry;
			valuable = belongingEntry.belonging.GetValuable ();
			balance = belongingEntry.belonging.GetValue (false);
			if (belongingEntry.belonging is ItemBelongingFacet itemBelonging)
				fixedTradeValue = itemBelonging.item.type.definition.fixedTradeValue;
		}
		else if (UIElementBehavior.current.obj is StackedTradeEntry stackedEntry) {
			entry = stackedEntry;
			valuable = stackedEntry.type;
			// A stacked entry's base is the per-unit value: the type's stack value divided by its
			// stack limit.
			balance = stackedEntry.stackedType.value / stackedEntry.stackedType.stackLimit;
			fixedTradeValue = stackedEntry.stackedType.fixedTradeValue;
		}

		if (valuable == null)
			return;

		UILayoutBehavior horizontalGroup = Manager<UIManager>.Instance.AddHorizontalGroup (window);
		UILayoutBehavior labels = Manager<UIManager>.Instance.AddVerticalGroup (horizontalGroup);
		UILayoutBehavior values = Manager<UIManager>.Instance.AddVerticalGroup (horizontalGroup);
		Manager<UIManager>.Instance.AddLabel (labels, fixedTradeValue ? "Fixed Value" : "Value", false).SizeWidthToContent ();
		Manager<UIManager>.Instance.AddLabel (values, balance.ToString ("0.00"), false).SetFontColor (ManagerBehavior.Instance.valueColor).SetAlignment (TextAlignmentOptions.Right).SetWidth (65);
		// If there is no counterpart, or the item has a fixed trade value, the tooltip stops after
		// the base value row.
		if (fixedTradeValue == false && contents.tradeWith != null) {
			Pawn tradeWithPawn = contents.tradeWith.pawn;
			Pawn playerRulerPawn = Manager<KingdomManager>.Instance.playerKingdom.ruler;

			// check valuation
			List<SummedPawnValuation> summedValuations = new List<SummedPawnValuation> ();
			// Rulers and nobles weigh their own valuations and their kingdom ruler's at 0.5 each.
			// Everyone else uses only their own, at full weight 1.0.
			if (tradeWithPawn.title.type == PawnTitleType.Ruler || tradeWithPawn.title.type == PawnTitleType.Noble) {
				if (tradeWithPawn.valuations != null) {
					foreach (var valuation in tradeWithPawn.valuations) {
						valuation.PopulateSummedValuation (summedValuations, 0.5f, valuable);
					}
				}
				if (tradeWithPawn.title.kingdom.ruler.valuations != null) {
					foreach (var valuation in tradeWithPawn.title.kingdom.ruler.valuations) {
						valuation.PopulateSummedValuation (summedValuations, 0.5f, valuable);
					}
				}
			}
			else {
				if (tradeWithPawn.valuations != null) {
					foreach (var valuation in tradeWithPawn.valuations) {
						valuation.PopulateSummedValuation (summedValuations, 1.0f, valuable);
					}
				}
			}
			// Kingdom mode lists the largest multipliers first; otherwise the smallest come first.
			// Ties fall to description in reverse order. Sorting changes only the per-row amounts,
			// not the final balance, because the multipliers compound by multiplication.
			if (summedValuations.Count > 0) {
				// how can we sort these summed valuations?
				// positive means more valuable
				// negative means less valuable
				if (kingdom)
					summedValuations.Sort ((a, b) => (b.multiplier.CompareTo (a.multiplier) * 2 + b.description.CompareTo (a.description)));
				else
					summedValuations.Sort ((a, b) => (a.multiplier.CompareTo (b.multiplier) * 2 + b.description.CompareTo (a.description)));
			}
			foreach (var summedValuation in summedValuations) {
				// Each multiplier compounds on the running balance. From 10.00, a multiplier of
				// 1.2 shows +2.00 and leaves 12.00; a following 0.5 shows -6.00 and leaves 6.00.
				float modifyBalance = balance * summedValuation.multiplier - balance;
				balance += modifyBalance;
				// Changes under 0.01 are still applied to `balance` but get no row.
				if (Mathf.Abs (modifyBalance) >= 0.01f) {
					Manager<UIManager>.Instance.AddLabel (labels, summedValuation.ToString (), false).SizeWidthToContent ();
					// Green or red depends on the side. In kingdom mode a rise is good; otherwise
					// a drop is good.
					Manager<UIManager>.Instance.AddLabel (values, modifyBalance.ToString ("+0.00;-0.00;0.00"), false).SetAlignment (TextAlignmentOptions.Right).SetFontColor (kingdom && modifyBalance > 0.0f || !kingdom && modifyBalance < 0.0f ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SetWidth (65);
				}
			}
			// check opinion
			void AddMargin (string label, float modifier)
			{
				// Unlike the valuation loop, this never updates `balance`. Every margin is
				// therefore measured from the same post-valuation balance: with 12.00, the -0.5
				// Markdown shows -6.00 whatever follows it.
				float modifyBalance = balance * (1.0f + modifier) - balance;
				Manager<UIManager>.Instance.AddLabel (labels, label, false).SizeWidthToContent ();
				Manager<UIManager>.Instance.AddLabel (values, modifyBalance.ToString ("+0.00;-0.00;0.00"), false).SetAlignment (TextAlignmentOptions.Right).SetFontColor (kingdom && modifyBalance > 0.0f || !kingdom && modifyBalance < 0.0f ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SetWidth (65);
			}
			// Kingdom mode applies a fixed 50% markdown and adds opinion as a margin (scaled by
			// 0.25 per opinion for rulers and nobles, 0.5 otherwise). The other side applies a 50%
			// markup, reduced by the negated discount margin derived from opinion.
			if (kingdom) {
				AddMargin ("Markdown", -0.5f);
				if (tradeWithPawn.title.type == PawnTitleType.Ruler || tradeWithPawn.title.type == PawnTitleType.Noble) {
					Opinion opinion = tradeWithPawn.GetOpinion (playerRulerPawn);
					if (opinion != null) {
						// Rulers and nobles get two opinion rows, one for their own opinion of the
						// player's ruler and one for their kingdom ruler's, each at a quarter
						// weight.
						AddMargin (opinion.information.ToString (), opinion.GetValue (true) * 0.25f);
					}
					opinion = tradeWithPawn.title.kingdom.ruler.GetOpinion (playerRulerPawn);
					if (opinion != null) {
						AddMargin (opinion.information.ToString (), opinion.GetValue (true) * 0.25f);
					}
				}
				else {
					Opinion opinion = tradeWithPawn.GetOpinion (playerRulerPawn);
					if (opinion != null) {
						AddMargin (opinion.ToString (), opinion.GetValue (true) * 0.5f);
					}
				}
			}
			else {
				AddMargin ("Markup", 0.5f);
				if (tradeWithPawn.title.type == PawnTitleType.Ruler || tradeWithPawn.title.type == PawnTitleType.Noble) {
					Opinion opinion = tradeWithPawn.GetOpinion (playerRulerPawn);
					if (opinion != null) {
						// The discount margin is negated so that a positive discount shows as a
						// price reduction, and it is halved because two opinions contribute.
						AddMargin (opinion.information.ToString (), -entry.OpinionToDiscountMargin (opinion.GetValue (false)) * 0.5f);
					}
					opinion = tradeWithPawn.title.kingdom.ruler.GetOpinion (playerRulerPawn);
					if (opinion != null) {
						AddMargin (opinion.information.ToString (), -entry.OpinionToDiscountMargin (opinion.GetValue (false)) * 0.5f);
					}
				}
				else {
					Opinion opinion = tradeWithPawn.GetOpinion (playerRulerPawn);
					if (opinion != null) {
						AddMargin (opinion.ToString (), -entry.OpinionToDiscountMargin (opinion.GetValue (false)));
					}
				}
			}
		}
	}

	/// <summary>
	/// Recomputes every entry's multiplier and rebuilds `total` from each entry's GetTotal. Balance
	/// is called once the new total exists. The list is then re-sorted, because values may have
	/// changed, and the display is redrawn.
	/// </summary>
	public void RefreshMultipliers ()
	{
		total = 0.0f;
		foreach (var entry in entries) {
			entry.ComputeMultiplier ();
			total += entry.GetTotal ();
		}

		contents.Balance ();

		// sort by value workmanship
		entries.Sort (delegate (TradeEntry entry1, TradeEntry entry2) {
			return (entry2.GetValue ().CompareTo (entry1.GetValue ()) * 2 + entry2.index.CompareTo (entry1.index));
		});

		Refresh ();
	}

	/// <summary>
	/// Fills a pooled row for an entry. Item belongings show the item itself, with rarity colour
	/// and junk toggle. Stacked entries clear any leftover item and draw the entry's own icon.
	/// Other entries, such as characters, draw only the entry's icon.
	/// </summary>
	private void DisplayEntry (TradeEntrySlot slot, TradeEntry entry)
	{
		slot.entry = entry;

		if (entry is BelongingTradeEntry belongingEntry && belongingEntry.belonging is ItemBelongingFacet itemBelonging) {
			slot.icon.SetItem (itemBelonging.item);
			slot.name.SetObject (itemBelonging.item);
			slot.name.SetWantsTooltips (true);
			if (itemBelonging.item is InstancedItem instancedItem)
				slot.name.SetFontColor (instancedItem.rarity.fontColor);
			else
				slot.name.SetFontColor (Color.white);
			if (slot.junk != null)
				slot.junk.SetValue (itemBelonging.item.junk).SetHidden (false).SetObject (itemBelonging.item);
		}
		else if (entry is StackedTradeEntry stackedEntry) {
			// Slots are reused while scrolling, so an item left from a previous entry has to be
			// cleared before the stacked entry's texture is set.
			if (slot.icon.item != null)
				 slot.icon.SetItem (null);
			slot.name.SetFontColor (Color.white);
			slot.name.SetObject (stackedEntry.type);
			slot.name.SetWantsTooltips (true);
			slot.icon.SetTexture (slot.entry.GetIconTexture ());
			slot.icon.SetColor (slot.entry.GetIconColor ());
			slot.icon.SetShadowColor (slot.entry.GetIconShadowColor ());
			if (slot.junk != null)
				slot.junk.SetHidden (true).SetObject (null);
		}
		else {
			if (slot.icon.item != null) {
				slot.icon.SetItem (null);
				slot.name.SetWantsTooltips (false);
			}
			slot.name.SetFontColor (Color.white);
			slot.icon.SetTexture (slot.entry.GetIconTexture ());
			slot.icon.SetColor (slot.entry.GetIconColor ());
			slot.icon.SetShadowColor (slot.entry.GetIconShadowColor ());
			if (slot.junk != null)
				slot.junk.SetHidden (true).SetObject (null);
		}

		slot.name.SetText (slot.entry.GetName ());
		
		// The argument to SetActive is evaluated after SetColor has run, so the indicator stays
		// hidden whenever GetDurabilityColor returns its Color.clear default.
		slot.durability.SetColor (slot.entry.GetDurabilityColor (Color.clear)).SetActive (slot.durability.image.color != Color.clear);
		slot.value.SetText (slot.entry.GetValue ().ToString ("0.00")).SetFontColor (slot.entry.GetValueColor ()).SetObject (slot.entry);
		slot.quantity.SetText (slot.entry.GetQuantity ().ToString ());
		
		// The slot is stored as the object of the input and the two buttons. The Included handlers
		// read it back through UIElementBehavior.current.obj.
		slot.included.SetText (slot.entry.GetIncluded ().ToString ()).SetActive (true).SetObject (slot);
		slot.minusIncluded.SetActive (true).SetObject (slot);
		slot.plusIncluded.SetActive (true).SetObject (slot);
		// The row total is left blank until at least one unit is included.
		if (slot.entry.GetIncluded () > 0) {
			slot.total.SetText (slot.entry.GetTotal ().ToString ("0.00"));
		}
		else {
			slot.total.SetText ("");
		}
	}

	/// <summary>
	/// Scroll-list callback form: `disp` indexes the slot pool and `entryIdx` indexes `entries`.
	/// </summary>
	private void DisplayEntry (int disp, int entryIdx)
	{
		TradeEntrySlot slot = slots[disp];
		TradeEntry entry = entries[entryIdx];

		DisplayEntry (slot, entry);
	}

	/// <summary>
	/// Clearing the objects on the input and buttons makes the Included handlers see a null slot
	/// and do nothing for rows without an entry.
	/// </summary>
	private void DisplayBlankEntry (TradeEntrySlot slot)
	{
		slot.entry = null;
		slot.icon.SetItem (null);
		slot.name.SetText ("");
		slot.name.SetWantsTooltips (false);
		slot.name.SetFontColor (Color.white);
		
		slot.durability.SetColor (Color.clear);
		if (slot.junk != null)
			slot.junk.SetHidden (true);
		slot.value.SetText ("");
		slot.quantity.SetText ("");
		
		slot.included.SetActive (false).SetObject (null);
		slot.minusIncluded.SetActive (false).SetObject (null);
		slot.plusIncluded.SetActive (false).SetObject (null);
		slot.total.SetText ("");
	}

	private void DisplayBlankEntry (int disp)
	{
		TradeEntrySlot slot = slots[disp];

		DisplayBlankEntry (slot);
	}

	/// <summary>
	/// Returns true to hide an entry. The junk toggle has three states: On shows only junk, Off
	/// shows only non-junk, and Mixed shows everything. `junkFilter` is null outside kingdom mode,
	/// so only the type filter applies there.
	/// </summary>
	private bool FilterEntry (int entryIdx)
	{
		TradeEntry entry = entries[entryIdx];
		if (entry is BelongingTradeEntry belongingEntry) {
			if (belongingEntry.belonging is ItemBelongingFacet itemBelonging) {
				if (typeFilter.Contains (itemBelonging.item.type.definition) == false)
					return true;
				if (junkFilter != null) {
					if (junkFilter.value == UIToggleBehavior.Value.On) {
						if (itemBelonging.item.junk == false) {
							return true;
						}
					}
					else if (junkFilter.value == UIToggleBehavior.Value.Off) {
						if (itemBelonging.item.junk == true) {
							return true;
						}
					}
				}
			}
			else {
				// Character belongings have no junk flag, so they are hidden only when the filter
				// asks for junk only.
				if (junkFilter != null && junkFilter.value == UIToggleBehavior.Value.On) {
					// never junk if it's just a character belonging
					return true;
				}
			}
		}
		else if (entry is StackedTradeEntry stackedEntry) {
			if (typeFilter.Contains (stackedEntry.stackedType) == false)
				return true;
			if (junkFilter != null) {
				if (junkFilter.value == UIToggleBehavior.Value.On) {
					if (stackedEntry.junk == false) {
						return true;
					}
				}
				else if (junkFilter.value == UIToggleBehavior.Value.Off) {
					if (stackedEntry.junk == true) {
						return true;
					}
				}
			}
		}
		// Entries of any other kind are never filtered out.
		return false;
	}

	/// <summary>
	/// Keeps `total` in step by removing the entry's old total before changing `included` and
	/// adding the new one. The value is clamped to 0..quantity: with quantity 5, typing 9 gives 5,
	/// and "-3" gives 0. Empty text, or a number too large for an int, gives 0.
	/// </summary>
	public void IncludedChanged (string value)
	{
		TradeEntrySlot slot = (TradeEntrySlot)UIElementBehavior.current.obj;
		if (slot != null) {
			total -= slot.entry.GetTotal ();
			if (!String.IsNullOrEmpty (value) && Int32.TryParse (value, System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out int result)) {
				slot.entry.included = Mathf.Clamp (result, 0, slot.entry.GetQuantity ());
			}
			else {
				slot.entry.included = 0;
			}
			total += slot.entry.GetTotal ();

			contents.Balance ();
		}
	}

	/// <summary>
	/// Same update as IncludedChanged, run when editing finishes. It does not rewrite the box text,
	/// so a clamped value shows on the next redraw.
	/// </summary>
	public void IncludedEndEdit (string value)
	{
		TradeEntrySlot slot = (TradeEntrySlot)UIElementBehavior.current.obj;
		if (slot != null) {
			total -= slot.entry.GetTotal ();
			if (!String.IsNullOrEmpty (value) && Int32.TryParse (value, System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out int result)) {
				slot.entry.included = Mathf.Clamp (result, 0, slot.entry.GetQuantity ());
			}
			else {
				slot.entry.included = 0;
			}
			total += slot.entry.GetTotal ();

			contents.Balance ();
		}
	}

	/// <summary>
	/// Registered as both the click and the held handler, so holding the button repeats the step.
	/// The clamp makes extra presses at the quantity limit change nothing.
	/// </summary>
	public void IncludedPlusHeld ()
	{
		TradeEntrySlot slot = (TradeEntrySlot)UIElementBehavior.current.obj;
		if (slot != null) {
			total -= slot.entry.GetTotal ();
			slot.entry.included = Mathf.Clamp (slot.entry.included + 1, 0, slot.entry.GetQuantity ());
			total += slot.entry.GetTotal ();

			contents.Balance ();
		}
	}

	/// <summary>
	/// Mirror of the plus handler. The clamp stops `included` at 0.
	/// </summary>
	public void IncludedMinusHeld ()
	{
		TradeEntrySlot slot = (TradeEntrySlot)UIElementBehavior.current.obj;
		if (slot != null) {
			total -= slot.entry.GetTotal ();
			slot.entry.included = Mathf.Clamp (slot.entry.included - 1, 0, slot.entry.GetQuantity ());
			total += slot.entry.GetTotal ();

			contents.Balance ();
		}
	}

	/// <summary>
	/// The toggle's object is the row's Item, set in DisplayEntry. Rows without an item set it to
	/// null, so the flag is left untouched.
	/// </summary>
	public void ToggleJunk (UIToggleBehavior.Value value)
	{
		Item item = (Item)UIElementBehavior.current.obj;
		if (item != null) {
			item.SetJunk (value == UIToggleBehavior.Value.On);
		}
	}

	/// <summary>
	/// Creates the whole panel once: the title, a header row whose widths line up with the row
	/// columns, a pool of DisplayedSlots rows driven by the scroll list, a coins row and a
	/// grand-total row. Reads `kingdom`, so SetKingdom must come first.
	/// </summary>
	public void BuildPanel (UITradeScreenWindowContents contents, UILayoutBehavior parent)
	{
		this.contents = contents;

		// background panel
		UILayoutBehavior panelLayout = Manager<UIManager>.Instance.AddVerticalGroup (parent).SetChildAlignment (TextAnchor.MiddleCenter);
		panelLayout.SetSpacing (6.0f);
		title = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (panelLayout, "From: ", false).SetFontStyle (TMPro.FontStyles.Bold).SetFontSize (20.0f).SetAlignment (TextAlignmentOptions.Center).SetFontColor (ManagerBehavior.Instance.titleTextColor).SizeWidthToContent ().SetHeight (30);

		UILayoutBehavior layoutGroup = Manager<UIManager>.Instance.AddVerticalGroup (panelLayout).SetChildAlignment (TextAnchor.MiddleRight);
		panel = Manager<UIManager>.Instance.AddPanel (layoutGroup);

		// The filter starts with every ItemType selected. Refresh lights the filter button
		// whenever the selection's count differs from the full type count.
		foreach (var itemType in Manager<ItemManager>.Instance.types) {
			if (itemType is ItemType filterType)
				typeFilter.Add (filterType);
		}

		// build headers
		headerRow = Manager<UIManager>.Instance.AddHorizontalGroup (panel);
		headerRow.SetChildAlignment (TextAnchor.MiddleLeft);
		headerRow.SetSpacing (8f);
		UILayoutBehavior itemTypeGroup = Manager<UIManager>.Instance.AddHorizontalGroup (headerRow).SetChildAlignment (TextAnchor.MiddleLeft);
		typeFilterButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton (itemTypeGroup, null).SetWidth (20f).SetHeight (20f);
		typeFilterButton.SetIcon (ManagerBehavior.Instance.filterUISprite.texture);
		typeFilterButton.AddLeftClickHandler (ShowTypeFilter);
		Manager<UIManager>.Instance.AddLabel (itemTypeGroup, "Belonging", false).SetFontColor (ManagerBehavior.Instance.headerTextColor).SetAlignment (TextAlignmentOptions.Left).SetWidth (246f);

		// The junk filter starts at Mixed, the state that shows everything, and can cycle through
		// all three states.
		if (kingdom) {
			UILayoutBehavior junkGroup = Manager<UIManager>.Instance.AddHorizontalGroup (headerRow).SetChildAlignment (TextAnchor.MiddleLeft);
			junkFilter = (UIToggleBehavior)Manager<UIManager>.Instance.AddToggle (junkGroup, null).SetCycleThroughMixed (true).SetValue (UIToggleBehavior.Value.Mixed).SetWidth (20f).SetHeight (20f);
			Manager<UIManager>.Instance.AddLabel (junkGroup, "Junk", false).SetFontColor (ManagerBehavior.Instance.headerTextColor).SetAlignment (TextAlignmentOptions.Left).SetWidth (40f);
		}
		Manager<UIManager>.Instance.AddLabel (headerRow, "Offer", false).SetFontColor (ManagerBehavior.Instance.headerTextColor).SetAlignment (TextAlignmentOptions.Right).SetWidth (50f);
		Manager<UIManager>.Instance.AddLabel (headerRow, "Owned", false).SetFontColor (ManagerBehavior.Instance.headerTextColor).SetOverflowMode (TextOverflowModes.Overflow).SetAlignment (TextAlignmentOptions.Right).SetWidth (50f);
		Manager<UIManager>.Instance.AddLabel (headerRow, "Included", false).SetFontColor (ManagerBehavior.Instance.headerTextColor).SetAlignment (TextAlignmentOptions.Center).SetWidth (116f);
		Manager<UIManager>.Instance.AddLabel (headerRow, "Total", false).SetFontColor (ManagerBehavior.Instance.headerTextColor).SetAlignment (TextAlignmentOptions.Right).SetWidth (50f);
		Manager<UIManager>.Instance.AddHorizontalGroup (headerRow).SetPadding (new RectOffset (8, 0, 0, 0));

		// The scroll list calls back into DisplayEntry, DisplayBlankEntry and FilterEntry, using
		// the DisplayedSlots rows created below.
		slotsScroll = Manager<UIManager>.Instance.AddVerticalScrollList (panel, DisplayedSlots, DisplayEntry, DisplayBlankEntry, FilterEntry, false, UIVerticalScrollList.Direction.TopToBottom, 1);

		for (int i = 0; i < DisplayedSlots; i++) {
			var slot = new TradeEntrySlot ();
			slot.row = Manager<UIManager>.Instance.AddHorizontalGroup (slotsScroll);
			slot.row.SetChildAlignment (TextAnchor.MiddleLeft);
			slot.row.SetSpacing (8f);
			UILayoutBehavior iconLayout = Manager<UIManager>.Instance.AddHorizontalGroup (slot.row).SetChildAlignment (TextAnchor.MiddleLeft);
			// item icon
			slot.icon = (UIItemIconBehavior)Manager<UIManager>.Instance.AddItemIcon (iconLayout, ManagerBehavior.Instance.BlankTexture, "")
				.SetWantsShadow (false)
				.EnableLowerText (false)
				.EnableUpperText (false)
				.SetWidth (28)
				.SetHeight (28);
			// name
			slot.name = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (iconLayout, "", true).SetAlignment (TextAlignmentOptions.Left).SetWidth (238).SetHeight (20);
			slot.name.SetTooltipProvider (EntryTooltipProvider);
			// condition
			slot.durability = (UIImageBehavior)Manager<UIManager>.Instance.AddImage (iconLayout, Manager<AssetManager>.Instance.durabilityIconTexture, false, 1.0f)
				.SetWidth (32).SetHeight (16)
				.SetAnchoredPositionWithAnchors (new Vector3 (-16, 0), new Vector2 (1, 0.5f), new Vector2 (1, 0.5f))
				.SetRaycastTarget (false);

			// junk
			if (kingdom) {
				UILayoutBehavior junkGroup = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup (slot.row).SetChildAlignment (TextAnchor.MiddleCenter).SetWidth (60);
				// Only kingdom rows get a junk toggle. Elsewhere `slot.junk` stays null, which is
				// why the display code checks it before use.
				slot.junk = Manager<UIManager>.Instance.AddToggle (junkGroup, ToggleJunk);
			}

			// value
			slot.value = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (slot.row, "", true).SetAlignment (TextAlignmentOptions.Right).SetFontColor (Color.white).SetWidth (50).SetHeight (20);
			slot.value.SetTooltipProvider (ValueTooltipProvider);

			// quantity
			slot.quantity = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (slot.row, "", false).SetAlignment (TextAlignmentOptions.Right).SetWidth (50).SetHeight (20);

			// included
			UILayoutBehavior includedLayout = Manager<UIManager>.Instance.AddHorizontalGroup (slot.row).SetChildAlignment (TextAnchor.MiddleLeft);
			// Restricting input to integers limits what reaches the Int32.TryParse in the Included
			// handlers, which still clamp and default to 0.
			slot.included = (UIInputBoxBehavior)Manager<UIManager>.Instance.AddInputBox (includedLayout, "").SetContentType (TMP_InputField.ContentType.IntegerNumber).SetAlignment (TextAlignmentOptions.Right).SetWidth (60).SetHeight (28);
			slot.included.AddEndEditHandler (IncludedEndEdit).AddValueChangedHandler (IncludedChanged);
			// Passing the same method as click and held handler gives one step per click and
			// repeated steps while the button is held.
			slot.minusIncluded = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton (includedLayout, IncludedMinusHeld).SetIcon (ManagerBehavior.Instance.minusUISprite.texture).SetWidth (28f).SetHeight (28f).AddLeftHeldHandler (IncludedMinusHeld);
			slot.plusIncluded = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton (includedLayout, IncludedPlusHeld).SetIcon (ManagerBehavior.Instance.plusUISprite.texture).SetWidth (28f).SetHeight (28f).AddLeftHeldHandler (IncludedPlusHeld);

			// total
			slot.total = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (slot.row, "", false).SetAlignment (TextAlignmentOptions.Right).SetFontColor (ManagerBehavior.Instance.valueColor).SetWidth (50).SetHeight (20);

			// `displays` and `slots` share an index: both hold the pool row at position i.
			displays[i] = slot.row;
			slots[i] = slot;
		}

		// sack row
		UILayoutBehavior coinsRow = Manager<UIManager>.Instance.AddHorizontalGroup (panel);
		coinsRow.SetChildAlignment (TextAnchor.MiddleLeft);
		coinsRow.SetSpacing (8f);

		// Looked up by the same name SetBelongings uses to divert coins into `totalCoins`.
		IItemType coinsType = Manager<ItemManager>.Instance.GetItemType ("Coins");
		UILayoutBehavior coinsIconLayout = Manager<UIManager>.Instance.AddHorizontalGroup (coinsRow).SetChildAlignment (TextAnchor.MiddleLeft);
		// item icon
		Manager<UIManager>.Instance.AddItemIcon (coinsIconLayout, coinsType.definition.iconTexture, "")
			.SetWantsShadow (false)
			.EnableLowerText (false)
			.EnableUpperText (false)
			.SetWidth (28)
			.SetHeight (28);
		// name
		Manager<UIManager>.Instance.AddLabel (coinsIconLayout, coinsType.GetName (), true).SetAlignment (TextAlignmentOptions.Left).SetWidth (238).SetHeight (20);

		// This padding takes the place of the junk column so the coin columns line up with the
		// item rows.
		if (kingdom) {
			// junk
			Manager<UIManager>.Instance.AddPadding (coinsRow).SetWidth (60f);
		}

		// value
		Manager<UIManager>.Instance.AddPadding (coinsRow).SetWidth (40f);

		// quantity
		coinsQuantity = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (coinsRow, "0", false).SetAlignment (TextAlignmentOptions.Right).SetWidth (60).SetHeight (20);

		// included
		coinsIncluded = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (coinsRow, "0", false).SetAlignment (TextAlignmentOptions.Right).SetWidth (52).SetHeight (20);
		coinsTotal = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (coinsRow, "0", false).SetAlignment (TextAlignmentOptions.Right).SetFontColor (ManagerBehavior.Instance.valueColor).SetWidth (114).SetHeight (20);
		Manager<UIManager>.Instance.AddPadding (coinsRow).SetWidth (14f);

		UILayoutBehavior amountRow = Manager<UIManager>.Instance.AddHorizontalGroup (layoutGroup);
		Manager<UIManager>.Instance.AddLabel (amountRow, "Total:", false).SetAlignment (TextAlignmentOptions.Right).SetFontSize (20).SetFontColor (Manager<UIManager>.Instance.sharedAssets.accentColor).SetWidth (100).SetHeight (30);
		totalLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (amountRow, "0", false).SetAlignment (TextAlignmentOptions.Right).SetFontSize (20).SetFontColor (ManagerBehavior.Instance.valueColor).SetWidth (100).SetHeight (30);
		Manager<UIManager>.Instance.AddPadding (amountRow).SetWidth (26);
	}

	/// <summary>
	/// Pushes the current state to the widgets. The row count passed to the scroll list is the
	/// unfiltered entry count. Coin labels stay blank until coins are included. The grand total is
	/// rounded to a whole number, so 12.6 shows as 13.
	/// </summary>
	public void Refresh()
	{
		typeFilterButton.SetActivated (typeFilter.Count != Manager<ItemManager>.Instance.types.Count);
		slotsScroll.Refresh (entries.Count);

		coinsQuantity.SetText (totalCoins.ToString ());
		coinsIncluded.SetText (includedCoins > 0 ? includedCoins.ToString () : "");
		coinsTotal.SetText (includedCoins > 0 ? includedCoins.ToString ("0.00") : "");
		totalLabel.SetText (Mathf.RoundToInt (total).ToString ());
	}

	/// <summary>
	/// Sizes the slot and display arrays when an instance is created. Changing it later does not
	/// resize panels that already exist.
	/// </summary>
	public static int DisplayedSlots = 20;

	public UITradeScreenWindowContents contents;
	public UILayoutBehavior panel;
	public UILabelBehavior title;
	public List<UIElementBehavior> headers = new List<UIElementBehavior> ();
	public UILayoutBehavior headerRow;
	public UILayoutBehavior[] displays = new UILayoutBehavior[DisplayedSlots];
	public TradeEntrySlot[] slots = new TradeEntrySlot[DisplayedSlots];
	public UIVerticalScrollList slotsScroll;
	public UIIconButtonBehavior typeFilterButton;
	public UIToggleBehavior junkFilter;

	/// <summary>
	/// Sorted by value, highest first, after SetBelongings and RefreshMultipliers.
	/// </summary>
	public List<TradeEntry> entries = new List<TradeEntry> ();
	/// <summary>
	/// The item types currently shown. FilterEntry hides any item or stack whose type is missing
	/// from the list.
	/// </summary>
	public List<IItemType> typeFilter = new List<IItemType> ();
	/// <summary>
	/// Number of coin instances among the belongings. Coins are counted here and never listed as
	/// entries.
	/// </summary>
	public int totalCoins;
	public int includedCoins;
	public UILabelBehavior coinsQuantity;
	public UILabelBehavior coinsIncluded;
	public UILabelBehavior coinsTotal;
	/// <summary>
	/// Running sum of the included entries' totals, adjusted in place by the Included handlers and
	/// RemoveCoins.
	/// </summary>
	public float total;

	public UILabelBehavior totalLabel;

	public BelongingsFacet belongings;
	/// <summary>
	/// Switches between the kingdom side (junk column, markdown, no inventory items) and the other
	/// side (markup, unequipped inventory items of on-map characters).
	/// </summary>
	public bool kingdom;
}
