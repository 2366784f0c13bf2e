using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Lists the members of the player's kingdom grouped by their opinion of a subject,
/// with an icon for each opinion strength.
/// </summary>
public class UIOpinionsWindowContents : UIWindowContents {
	/// <summary>
	/// Fills <paramref name="opinionBuckets"/> with members of the player's kingdom, grouped
	/// by the strength of their opinion of <paramref name="forSubject"/>.
	/// </summary>
	/// <param name="forSubject">The thing for which to measure person's opinions.</param>
	/// <param name="includeNone">Whether to include members with no opinion.</param>
	/// <returns>Whether anyone was placed into a bucket.</returns>
	public static bool BucketOpinions(ISubject forSubject, bool includeNone = false) {
        // The subject and buckets are static and shared. Awake builds its rows from whatever the
        // last call left here, so this must run before InstanceContents.
        subject = forSubject;
        if(opinionBuckets == null) {
			// One bucket per OpinionStrength, indexed by its int value. A strength outside 0–4
			// would index past the array.
			opinionBuckets = new List<Pawn>[5];
			opinionBuckets[0] = new List<Pawn>();
			opinionBuckets[1] = new List<Pawn>();
			opinionBuckets[2] = new List<Pawn>();
			opinionBuckets[3] = new List<Pawn>();
			opinionBuckets[4] = new List<Pawn>();
		} else {
			//Clear them out.
			for(int i = 0; i < 5; i++) {
				opinionBuckets[i].Clear();
			}
		}
		bool hasOpinions = false;
		if(Manager<KingdomManager>.Instance.playerKingdom != null) {
			foreach(Pawn person in Manager<KingdomManager>.Instance.playerKingdom.members) {
				// Keeps only members whose title type is Serf or later in enum order.
				if(person.title.type >= PawnTitleType.Serf) {
					int value = (int)person.GetOpinionStrength(subject);
					// NoOpinion entries are skipped unless includeNone is set. The result is true once
					// anyone lands in any bucket.
					if(value != (int)Opinion.Strength.NoOpinion || includeNone) {
                        hasOpinions = true;
                        opinionBuckets[value].Add(person);
					}
				}
			}
		}

		return hasOpinions;
	}

    private static ISubject subject;
	private static List<Pawn>[] opinionBuckets;

    protected override void Awake() {
        base.Awake();
        UILayoutBehavior populated = null;
		UILayoutBehavior iconCol = null;
		UILayoutBehavior nameCol = null;
		// Rows go from Loves down to Hates. The columns are created lazily, so nothing is added
		// when every bucket is empty.
		for(int i = (int)Opinion.Strength.Loves; i >= (int)Opinion.Strength.Hates; --i) {
			// Only instance UI if the bucket has Pawns in it
			if(opinionBuckets[i].Count > 0) {
				// Only instance a row if we haven't before
				if(populated == null) {
					populated = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetSpacing(8);
					iconCol = Manager<UIManager>.Instance.AddVerticalGroup(populated).SetChildAlignment(TextAnchor.MiddleRight);
					nameCol = Manager<UIManager>.Instance.AddVerticalGroup(populated);
				}
				//Add icon
				Color color = ManagerBehavior.Instance.preferenceColors[i];
				Texture icon = null;
				switch(i) {
					case (int)Opinion.Strength.NoOpinion:
						break;
					case (int)Opinion.Strength.Hates:
					case (int)Opinion.Strength.Dislikes:
						icon = ChooseRulerUIAssets.Instance.hateIcon;
						break;
					case (int)Opinion.Strength.Likes:
					case (int)Opinion.Strength.Loves:
						icon = ChooseRulerUIAssets.Instance.loveIcon;
						break;
					default:
						break;
				}
				if(icon != null) {
					// Loves and Hates get an 18-wide cell with three icons stacked at offsets -8,
					// -4 and 0. Likes and Dislikes get a single icon in a 12-wide cell.
					UIPaddingBehavior iconPad = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(iconCol).SetWidth(i == (int)Opinion.Strength.Loves || i == (int)Opinion.Strength.Hates ? 18 : 12).SetHeight(18);
					if(i == (int)Opinion.Strength.Loves || i == (int)Opinion.Strength.Hates) {
						Manager<UIManager>.Instance.AddImage(iconPad, icon).SetColor(color).SizeToImage().AddOutline().SetAnchoredPositionWithAnchors(new Vector3(-8, 0, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f));
						Manager<UIManager>.Instance.AddImage(iconPad, icon).SetColor(color).SizeToImage().AddOutline().SetAnchoredPositionWithAnchors(new Vector3(-4, 0, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f));
					}
					Manager<UIManager>.Instance.AddImage(iconPad, icon).SetColor(color).SizeToImage().AddOutline().SetAnchoredPositionWithAnchors(new Vector3(0, 0, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f));
				} else {
					// The None bucket has no icon, so it gets a text label instead.
					// InstanceTooltip never includes None, so this shows only if BucketOpinions
					// was called with includeNone.
					Manager<UIManager>.Instance.AddLabel(iconCol, "None", false).SetFontColor(color).SetAlignment(TextAlignmentOptions.Right).SizeWidthToContent();
				}
				//Sort by title, then name
				opinionBuckets[i].Sort((a, b) => { return b.title.type.CompareTo(a.title.type) * 2 + a.GetName().CompareTo(b.GetName()); });
				//Add names
				string names = "";
				// Names are joined with ", " into a single label per bucket.
				foreach(Pawn item in opinionBuckets[i]) {
					if(names.Length > 0) names += ", ";
					names += item.GetName();
				}
				Manager<UIManager>.Instance.AddLabel(nameCol, names, false).SizeWidthToContent();
			}
		}
    }

    static public void InstanceTooltip(UIWindowBehavior popup, ISubject subject, string caption = "Opinions") {
		Manager<UIManager>.Instance.AddLabel(popup, subject.GetName(), false).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(18).SizeHeightToContent().SizeWidthToContent();
		Manager<UIManager>.Instance.AddLabel(popup, caption, false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(16).SizeHeightToContent().SizeWidthToContent();

		// Buckets must be filled before InstanceContents, because the contents' Awake reads them.
		// If nobody has an opinion, a "None" label replaces the contents.
		if(BucketOpinions(subject)) {
            popup.InstanceContents<UIOpinionsWindowContents>();
		} else {
			Manager<UIManager>.Instance.AddLabel(popup, "None", false).SetFontColor(Color.white).SizeWidthToContent();
		}
	}
}
