/*
 * Lists the non-hostile visitors currently present in the player kingdom's home in a scrolling
 * window with a fixed pool of ten rows. Awake builds the row widgets once and hands DisplayVisitor
 * and DisplayBlankVisitor to the scroll list as its fill callbacks. Refresh runs from Awake and
 * again on every Update; it rebuilds and sorts the visitors list, then passes the count to the
 * scroll list. Each row binds its visitor or lodging to widgets through SetObject. The click,
 * trade and tooltip handlers read that object back from UIElementBehavior.current to learn which
 * row fired.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

using System;
using System.Collections.Generic;
using System.Linq;

public class UIVisitorsListWindowContents : UIWindowContents {
	/// <summary>
	/// Size of the row pool built in Awake and the row count given to the scroll list.
	/// </summary>
	private const int DisplayedVisitors = 10;

	public VisitorListType listType;
	/// <summary>
	/// Cleared and refilled on every Refresh; the entry argument of DisplayVisitor indexes this
	/// list in its sorted order.
	/// </summary>
	public List<Pawn> visitors = new List<Pawn>();
	public UILayoutBehavior[] displays = new UILayoutBehavior[DisplayedVisitors];
	public VisitorSlot[] slots = new VisitorSlot[DisplayedVisitors];

	public UIVerticalScrollList visitorsScroll;

	public class VisitorSlot {
		public UILayoutBehavior horiz;
		public UILayoutBehavior vert;
		public UIPaddingBehavior hover;
		public UIImageBehavior portrait;
		public UILabelBehavior name;
		public UILabelBehavior faction;
		public UIButtonBehavior trade;
		public UIItemIconBehavior lodging;
	}
	/// <summary>
	/// Fills row disp with visitors[entry]: disp indexes the fixed slots array and entry indexes
	/// the visitors list. The portrait outline turns yellow while the visitor's character is in the
	/// current selection.
	/// </summary>
	private void DisplayVisitor(int disp, int entry) {
		VisitorSlot slot = slots[disp];
		Pawn visitor = visitors[entry];
		visitor.GetOpinion(Manager<KingdomManager>.Instance.playerKingdom.ruler);
		Color color = CharacterBehavior.GetCharacterColor(visitor.character);

		slot.portrait.SetTexture(visitor.character.portrait.GetTexture());
		slot.portrait.GetOutline().effectColor = Manager<SelectionManager>.Instance.selected.Contains(visitor.character.charBeh) ? Color.yellow : ManagerBehavior.Instance.outlineColor;
		slot.hover.SetObject(visitor).SetRaycastTarget(true).SetWantsTooltips(true);
		slot.name.SetText(visitor.GetName()).SetFontColor(CharacterBehavior.GetCharacterColor(visitor.character)).SetObject(visitor);
		slot.faction.SetText(visitor.character.faction.GetName()).SetObject(null);

		BelongingFacet ownHouse = null;
		// The loop never breaks, so when several rented lodgings have an icon, the last one in the
		// list is shown.
		foreach (BelongingFacet belonging in visitor.character.belongings.rentals) {
			if (belonging.IsLodging() && belonging.GetIconTexture() != null) {
				ownHouse = belonging;
			}
		}

		// A visitor with no lodging icon gets a cleared icon and no bound object, so
		// ClickedLodging does nothing for that row.
		if (ownHouse != null) {
			slot.lodging.SetBelonging(ownHouse).SetObject(ownHouse);
		} else {
			slot.lodging.SetBelonging(null).SetObject(null);
		}

		// Trade is greyed out once the player's ruler is dead, and hidden entirely when the
		// visitors list type does not allow trading.
		slot.trade.SetUsable(!Manager<KingdomManager>.Instance.playerKingdom.ruler.character.dead).SetHidden(!listType.canTrade).SetObject(visitor).SetRaycastTarget(true);
	}
	/// <summary>
	/// Blanks a row that has no visitor behind it. Raycasting is turned off on hover and trade, so
	/// the empty row takes no clicks or tooltips.
	/// </summary>
	private void DisplayBlankVisitor(int disp) {
		VisitorSlot slot = slots[disp];

		slot.hover.SetObject(null).SetRaycastTarget(false).SetWantsTooltips(false);
		slot.portrait.SetTexture(ManagerBehavior.Instance.BlankTexture);
		slot.portrait.GetOutline().effectColor = ManagerBehavior.Instance.outlineColor;
		slot.name.SetText(null).SetObject(null);
		slot.faction.SetText(null).SetObject(null);
		slot.lodging.SetBelonging(null).SetObject(null);
		slot.trade.SetHidden(true).SetObject(null).SetRaycastTarget(false);
	}

	/// <summary>
	/// A click on a visitor that is already the only selection moves the camera to it. Otherwise
	/// the visitor is selected, adding to the selection when AddToSelection returns true.
	/// </summary>
	private void ClickedVisitor() {
		if (UIElementBehavior.current.obj is Pawn visitor) {
			if (Manager<SelectionManager>.Instance.selected.Count == 1 && Manager<SelectionManager>.Instance.selected.Contains(visitor.character.behavior)) {
				Manager<CameraManager>.Instance.FocusOn(visitor.character.pos);
				return;
			}
			Manager<SelectionManager>.Instance.Select(visitor.character.behavior, Manager<SelectionManager>.Instance.AddToSelection());
		}
	}

	/// <summary>
	/// Selects and focuses the prop, room or building behind the clicked lodging; any other kind,
	/// or one whose object has no behavior, is ignored.
	/// </summary>
	private void ClickedLodging() {
		if (UIElementBehavior.current.obj is BelongingFacet belonging) {
			if (belonging is PropBelongingFacet && ((PropBelongingFacet) belonging).prop.behavior != null) {
				Manager<SelectionManager>.Instance.Select(((PropBelongingFacet) belonging).prop.behavior, false, true, true);
				Manager<CameraManager>.Instance.FocusOn(((PropBelongingFacet) belonging).prop.pos, false);
			} else if (belonging is RoomBelongingFacet && ((RoomBelongingFacet) belonging).room.behavior != null) {
				Manager<SelectionManager>.Instance.Select(((RoomBelongingFacet) belonging).room.behavior, false, true, true);
				Manager<CameraManager>.Instance.FocusOn(((RoomBelongingFacet) belonging).room.pos, false);
			} else if (belonging is BuildingBelongingFacet && ((BuildingBelongingFacet) belonging).building.behavior != null) {
				Manager<SelectionManager>.Instance.Select(((BuildingBelongingFacet) belonging).building.behavior, false, true, true);
				Manager<CameraManager>.Instance.FocusOn(((BuildingBelongingFacet) belonging).building.pos, false);
			}
		}
	}

	/// <summary>
	/// Opens the trade screen if none is open, then points it at this visitor's character.
	/// </summary>
	private void TradeWithVisitor() {
		if (UIElementBehavior.current.obj is Pawn visitor) {
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Visitors.TradeWith");
			if (Manager<FactionManager>.Instance.tradeScreen == null) {
				Manager<FactionManager>.Instance.ShowTradeScreen();
			}
			if (Manager<FactionManager>.Instance.tradeScreen.contents is UITradeScreenWindowContents contents) {
				contents.TradeWith(visitor.character);
			}
		}
	}

	private void VisitorTooltipProvider(UIWindowBehavior window) {
		if (UIElementBehavior.current.obj is Pawn visitor) {
			PawnTooltipWindowContents.InstanceTooltip(window, visitor);
		}
	}

	private void TradeTooltipProvider(UIWindowBehavior window) {
		if (UIElementBehavior.current.obj is Pawn visitor) {
			visitor.PopulateTradeTooltip(window);
		}
	}

	/// <summary>
	/// listType is fetched before the final Refresh because DisplayVisitor reads canTrade.
	/// </summary>
	protected override void Awake() {
		base.Awake();

		listType = Manager<ListsManager>.Instance.GetListType("Oct.Lists.Visitors") as VisitorListType;

		window.SetRaycastTarget(false);

		visitorsScroll = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedVisitors, DisplayVisitor, DisplayBlankVisitor).SetArrowsLeft(true).SetRaycastTarget(false);

		for (int i = 0; i < DisplayedVisitors; i++) {
			VisitorSlot slot = new VisitorSlot();
			slot.horiz = Manager<UIManager>.Instance.AddHorizontalGroup(visitorsScroll);
			slot.horiz.SetChildAlignment(TextAnchor.MiddleLeft).SetSpacing(8);
			// Stretched over the whole row, so clicks and tooltips anywhere on it reach
			// ClickedVisitor and VisitorTooltipProvider.
			slot.hover = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(slot.horiz).SetAnchoredPositionWithAnchors(Vector3.zero, Vector2.zero, Vector2.one);
			slot.hover.SetTooltipProvider(VisitorTooltipProvider).AddLeftClickHandler(ClickedVisitor);
			UIPaddingBehavior portraitPadding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(slot.horiz).SetWidth(40).SetHeight(40);
			slot.portrait = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(portraitPadding, null).AddOutline().SetMaterial(ManagerBehavior.Instance.PortraitMaterial).SetWidth(48).SetHeight(48).SetAnchoredPosition(Vector3.zero).SetRaycastTarget(false);

			slot.vert = Manager<UIManager>.Instance.AddVerticalGroup(slot.horiz);
			slot.name = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(slot.vert, "").SetAlignment(TextAlignmentOptions.TopLeft).SetWidth(130);
			slot.faction = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(slot.vert, "").SetAlignment(TextAlignmentOptions.TopLeft).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAutoSize(true, DisplayedVisitors, 14).SetWidth(130);
			
			UIPaddingBehavior lodgingPadding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(slot.horiz).SetWidth(22).SetHeight(40);
			slot.lodging = (UIItemIconBehavior)Manager<UIManager>.Instance.AddItemIcon(lodgingPadding, null).SetStats(true).AddLeftClickHandler(ClickedLodging).SetWidth(30).SetHeight(40);

			slot.trade = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(slot.horiz, "Trade", TradeWithVisitor).SetHidden(true).SetWidth(65);
			slot.trade.SetTooltipProvider(TradeTooltipProvider);

			displays[i] = slot.horiz;
			slots[i] = slot;
		}
		Refresh();
	}

	public override void Refresh() {
		base.Refresh();
		visitors.Clear();
		// A pawn present in the player's home is kept only if its title belongs to another
		// kingdom, it is observed and humanoid, it has no party or a party that is not leaving,
		// and it is not at war with the player's ruler. With no player kingdom the list stays
		// empty and the scroll list gets zero.
		if (Manager<KingdomManager>.Instance.playerKingdom != null) {
			foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.home.present) {
				if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(pawn.title.kingdom) && pawn.character.observed && pawn.character.type.genus == CharacterType.Genus.Humanoid
					&& (pawn.party == null || !pawn.party.leaving) && !Manager<KingdomManager>.Instance.playerKingdom.ruler.character.IsAtWarWith(pawn.character)) {
					visitors.Add(pawn);
				}
			}
		}
		// Sorts by party name, then by prestige with the highest first; the doubled name result
		// outweighs the prestige term. For example, names comparing as -1 give -2, and a prestige
		// comparison of +1 leaves -1, so a still sorts first. Pawns without a party have a null
		// name, which string.Compare ranks before any name.
		visitors.Sort((a, b) => {
			return string.Compare(a.party?.GetName(), b.party?.GetName()) * 2 + b.GetPrestige().CompareTo(a.GetPrestige());
		});

		visitorsScroll.Refresh(visitors.Count);
	}
	
	/// <summary>
	/// The list is rebuilt every frame, so arrivals, departures and selection changes show up
	/// without any event hook.
	/// </summary>
	protected override void Update() {
		base.Update();
		Refresh();
	}
}
