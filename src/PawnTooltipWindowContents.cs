/*
 * Builds a character tooltip from what the player kingdom knows about a pawn. It shows the name,
 * title or information details, alignment, basic stats, budgets for foreign pawns, principles, the
 * pawn's known opinion of the ruler and known unresolved wars. The information used is diplomacy
 * information when kingdoms is set, the pawn's own kingdomInfo for pawns of the player kingdom,
 * and otherwise what the player kingdom knows of the pawn. InstanceTooltip sets pawn and the two
 * flags, and Start reads them. Several lookups go through playerKingdom with no null check, so
 * Start expects a player kingdom to exist.
 */
using UnityEngine;

public class PawnTooltipWindowContents : UIWindowContents
{
	public Pawn pawn { get; private set; }
	public bool includePortrait { get; private set; }
	public bool kingdoms { get; private set; }
	
	protected override void Start()
    {
		base.Start();
		
		Information foundInformation = null;
		
		if (kingdoms)
		{
			foundInformation = Manager<KingdomManager>.Instance.playerKingdom.GetDiplomacyInfo(pawn);
		}
		else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(pawn.title.kingdom))
		{
			foundInformation = pawn.kingdomInfo;
		}
		else
		{
			foundInformation = Manager<KingdomManager>.Instance.playerKingdom.GetKnownInKingdom(pawn);
		}
		
		// Null when nothing was found or the information is not in-kingdom information; the name
		// colour, title row and war section all depend on it.
		var inKingdom = foundInformation as InKingdomInformation;
		
		if (includePortrait)
		{
			// The 100×100 portrait is larger than its 125×80 padding box and is shifted down by
			// 10.
			var portraitPadding = Manager<UIManager>.Instance.AddPadding(window).SetWidth(125f).SetHeight(80f);
			
			var portrait = Manager<UIManager>.Instance.AddImage(portraitPadding, pawn.character.portrait.GetTexture(true));
			
			portrait.SetMaterial(ManagerBehavior.Instance.PortraitMaterial)
				.SetWidth(100f).SetHeight(100f).SetAnchoredPosition(new Vector3(
					0, -10));
			
			// The centred 125-wide name matches the portrait box and auto-sizes between 14 and 28
			// to fit.
			Manager<UIManager>.Instance.AddLabel(window, pawn.GetShortName()).SetFontColor(
				CharacterBehavior.GetCharacterColor(inKingdom, true)).SetAlignment(TMPro.TextAlignmentOptions.Center).SetAutoSize(true, 14, 28)
				.SetFontStyle(TMPro.FontStyles.Bold | TMPro.FontStyles.SmallCaps).SetWidth(125f).SizeHeightToContent();
		}
		else
		{
			Manager<UIManager>.Instance.AddLabel(window, pawn.GetShortName()).SetFontColor(
				CharacterBehavior.GetCharacterColor(inKingdom, true)).SetFontSize(28f).SetFontStyle(TMPro.FontStyles.Bold | TMPro.FontStyles.SmallCaps).SizeWidthToContent().SizeHeightToContent();
		}
		
		// Shows the title when in-kingdom information is known, otherwise the generic details, and
		// nothing when nothing is known.
		if (inKingdom != null)
		{
			Manager<UIManager>.Instance.AddLabel(window, inKingdom.GetTitle()).SetFontColor(
			ManagerBehavior.Instance.headerTextColor).SizeWidthToContent();
		}
		else if (foundInformation != null)
		{
			Manager<UIManager>.Instance.AddLabel(window, foundInformation.GetDetails()).SetFontColor(
			ManagerBehavior.Instance.headerTextColor).SizeWidthToContent();
		}
		
		Manager<UIManager>.Instance.AddPadding(window).SetHeight(8f);
		
		// If several AlignmentInformation entries are visited, the last one wins; when none is
		// known the colour stays white because the default is Neutral.
		bool knowsAlignment = false;
		PawnAlignment alignment = PawnAlignment.Neutral;
		
		Manager<KingdomManager>.Instance.playerKingdom.VisitKnown(pawn, (Information information) => {
			if (information is AlignmentInformation alignInfo)
			{
				alignment = alignInfo.alignment;
				knowsAlignment = true;
			}
		});
		
		Manager<UIManager>.Instance.AddLabel(window, pawn.character.type.name).SizeWidthToContent();
		
		Manager<UIManager>.Instance.AddLabel(window, "Alignment: " +
			(knowsAlignment ? alignment.ToString() : "Unknown")).SetFontColor(
			alignment == PawnAlignment.Evil ? ManagerBehavior.Instance.badUIColor
				: alignment == PawnAlignment.Good ? ManagerBehavior.Instance.goodUIColor : Color.white).SizeWidthToContent();
		
		Manager<UIManager>.Instance.AddLabel(window, "Gender: " + pawn.character.gender).SizeWidthToContent();
		Manager<UIManager>.Instance.AddLabel(window, "Age: " + OctoberMath.FloorToInt(pawn.character.age)).SizeWidthToContent();
		Manager<UIManager>.Instance.AddLabel(window, "Level: " + pawn.character.level).SizeWidthToContent();
		Manager<UIManager>.Instance.AddLabel(window, "Prestige: " + pawn.GetPrestige()).SizeWidthToContent();
		
		// Off-map pawns skip ambition and budgets.
		if (!pawn.character.offMap)
		{
			Manager<UIManager>.Instance.AddLabel(window, "Ambition: " +
				pawn.GetClampedAmbition()).SizeWidthToContent();
			
			if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(pawn.title.kingdom))
			{
				Manager<UIManager>.Instance.AddPadding(window).SetHeight(8f);
				// Only pawns outside the player kingdom show budgets: half for rent and a quarter
				// for food, so a budget of 200 shows 100 and 50.
				Manager<UIManager>.Instance.AddLabel(window, "Rent Budget: " +
					Mathf.RoundToInt(pawn.budget * 0.5f)).SizeWidthToContent();
				Manager<UIManager>.Instance.AddLabel(window, "Food Budget: " +
					Mathf.RoundToInt(pawn.budget * 0.25f)).SizeWidthToContent();
			}
		}
		
		if (pawn.principles != null)
		{
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8f);
			
			foreach (var principle in pawn.principles)
			{
				Manager<UIManager>.Instance.AddLabel(window, principle.name).SetFontColor(
					ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Italic).SizeWidthToContent();
				
			}
		}
		
		// The opinion row appears only when an opinion of the ruler is known.
		var rulerOpinion = Manager<KingdomManager>.Instance.playerKingdom.GetKnownOpinionOf(pawn, Manager<KingdomManager>.Instance.playerKingdom.ruler);
		
		if (rulerOpinion != null)
		{
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8f);
			Manager<UIManager>.Instance.AddLabel(window, rulerOpinion.AsOpinion()).SetFontColor(
				ManagerBehavior.Instance.preferenceColors[(int)rulerOpinion.strength]).SizeWidthToContent();
		}
		
		if (inKingdom != null)
		{
			if (inKingdom.pawn.kingdom != null)
			{
				bool AddedSpace = false;
				
				// Only wars with no resolution are listed, and the spacer is added once before the
				// first of them.
				Manager<KingdomManager>.Instance.playerKingdom.VisitKnown(inKingdom.pawn.kingdom, (Information info) => {
					if (info is WarInformation warInfo && warInfo.resolution == null)
					{
						if (!AddedSpace)
						{
							Manager<UIManager>.Instance.AddPadding(window).SetHeight(8f);
							AddedSpace = true;
						}
						
						Kingdom enemy = warInfo.EnemyOf(inKingdom.pawn.kingdom);
						
						Manager<UIManager>.Instance.AddLabel(window, "At War with " + enemy.GetName())
							.SetFontColor(ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
					}
				});
			}
		}
    }
	
	public static void InstanceTooltip(UIWindowBehavior popup, Pawn pawn, bool includePortrait = false, bool kingdoms = false)
	{
		// A null pawn returns without creating contents.
		if (pawn == null)
			return;
		
		var tooltip = popup.InstanceContents<PawnTooltipWindowContents>();
		
		tooltip.pawn = pawn;
		tooltip.includePortrait = includePortrait;
		tooltip.kingdoms = kingdoms;
	}
}
