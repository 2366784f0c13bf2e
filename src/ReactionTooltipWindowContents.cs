/*
 * Sorts pawns into five shared static buckets by how much their opinion shifts, then renders those
 * buckets as a reactions tooltip. One of the BucketReactions overloads must run before the
 * window's Awake, because Awake only reads what the last call left in the buckets and never fills
 * them. Each overload resets the buckets, passes every pawn through BucketPawn, and returns the
 * result of the last BucketPawn call, or false when no pawn was seen.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ReactionTooltipWindowContents : UIWindowContents {

	/// <summary>
	/// Index 0 holds the strongest negative reactions, up to 4 for the strongest positive ones,
	/// with 2 for no real change. The lists are created on first use and reused by every later
	/// call.
	/// </summary>
	private static List<Pawn>[] reactionBuckets;

	/// <summary>
	/// Picks a bucket from deltaOpinion: above 0.25 goes to 4, 0.01 to 0.25 to 3, below -0.25 to 0,
	/// and -0.25 to -0.01 to 1. Anything in between goes to 2. For example, 0.1 lands in 3, while
	/// 0.005 lands in 2, where it is dropped and false is returned unless includeNone is set.
	/// </summary>
	private static bool BucketPawn(InformationReaction reaction, OctScriptContext context, Pawn pawn, bool includeNone) {
		int index = 2;

		if(reaction.deltaOpinion > 0.25f)
			index = 4;
		else if(reaction.deltaOpinion >= 0.01f)
			index = 3;
		else if(reaction.deltaOpinion < -0.25f)
			index = 0;
		else if(reaction.deltaOpinion <= -0.01f)
			index = 1;

		if(index == 2 && !includeNone)
			return false;

		// A pawn reached through several keys, or also listed as an additional reactor, is kept
		// only once.
		if(!reactionBuckets[index].Contains(pawn))
			reactionBuckets[index].Add(pawn);

		return true;
	}

	/// <summary>
	/// Each key is looked up in the script context. A single Pawn or a List&lt;Pawn&gt; is
	/// bucketed, and any other value, null included, is skipped.
	/// </summary>
	public static bool BucketReactions(ReactionProvider provider, OctScriptContext context, List<string> pawnKeys, bool includeNone = false) {
		if(reactionBuckets == null) {
			reactionBuckets = new List<Pawn>[5];
			reactionBuckets[0] = new List<Pawn>();
			reactionBuckets[1] = new List<Pawn>();
			reactionBuckets[2] = new List<Pawn>();
			reactionBuckets[3] = new List<Pawn>();
			reactionBuckets[4] = new List<Pawn>();
		} else {
			// Clearing instead of reallocating discards the previous call's results, so only the
			// latest call is shown.
			for(int i = 0; i < reactionBuckets.Length; i++)
				reactionBuckets[i].Clear();
		}

		bool retro = false;

		foreach(string pawnKey in pawnKeys) {
			object value = context.GetValue(pawnKey);
			Pawn pawn = value as Pawn;

			if(pawn != null)
				retro = BucketPawn(provider.GetReaction(pawn, context), context, pawn, includeNone);
			else if(value is List<Pawn> pawns)
				foreach(Pawn member in pawns)
					retro = BucketPawn(provider.GetReaction(member, context), context, member, includeNone);
		}

		if(provider.additionalReactorKeys != null)
			foreach(string pawnKey in provider.additionalReactorKeys) {
				object value = context.GetValue(pawnKey);
				Pawn pawn = value as Pawn;

				if(pawn != null)
					retro = BucketPawn(provider.GetReaction(pawn, context), context, pawn, includeNone);
				else if(value is List<Pawn> pawns)
					foreach(Pawn member in pawns)
						retro = BucketPawn(provider.GetReaction(member, context), context, member, includeNone);
			}

		return retro;
	}

	/// <summary>
	/// The reactors are the player kingdom's members plus any additional reactor keys the provider
	/// declares.
	/// </summary>
	public static bool BucketReactions(ReactionProvider provider, OctScriptContext context, bool includeNone = false) {
		if(reactionBuckets == null) {
			reactionBuckets = new List<Pawn>[5];
			reactionBuckets[0] = new List<Pawn>();
			reactionBuckets[1] = new List<Pawn>();
			reactionBuckets[2] = new List<Pawn>();
			reactionBuckets[3] = new List<Pawn>();
			reactionBuckets[4] = new List<Pawn>();
		} else {
			for(int i = 0; i < reactionBuckets.Length; i++)
				reactionBuckets[i].Clear();
		}

		bool retro = false;

		foreach(var member in Manager<KingdomManager>.Instance.playerKingdom.members)
			retro = BucketPawn(provider.GetReaction(member, context), context, member, includeNone);

		if(provider.additionalReactorKeys != null)
			foreach(string pawnKey in provider.additionalReactorKeys) {
				object value = context.GetValue(pawnKey);
				Pawn pawn = value as Pawn;

				if(pawn != null)
					retro = BucketPawn(provider.GetReaction(pawn, context), context, pawn, includeNone);
				else if(value is List<Pawn> pawns)
					foreach(Pawn member in pawns)
						retro = BucketPawn(provider.GetReaction(member, context), context, member, includeNone);
			}

		return retro;
	}

	/// <summary>
	/// Reactions come from the delegate for exactly the pawns given; additional reactor keys play
	/// no part here.
	/// </summary>
	public static bool BucketReactions(ReactionDelegate del, OctScriptContext context, List<Pawn> pawns, bool includeNone = false) {
		if(reactionBuckets == null) {
			reactionBuckets = new List<Pawn>[5];
			reactionBuckets[0] = new List<Pawn>();
			reactionBuckets[1] = new List<Pawn>();
			reactionBuckets[2] = new List<Pawn>();
			reactionBuckets[3] = new List<Pawn>();
			reactionBuckets[4] = new List<Pawn>();
		} else {
			for(int i = 0; i < reactionBuckets.Length; i++)
				reactionBuckets[i].Clear();
		}

		bool retro = false;

		foreach(Pawn pawn in pawns)
			retro = BucketPawn(del(pawn, context), context, pawn, includeNone);

		return retro;
	}

	protected override void Awake() {
		base.Awake();

		Manager<UIManager>.Instance.AddLabel(window, "Reactions")
			.SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(16).SizeHeightToContent().SizeWidthToContent();

		UILayoutBehavior hgroup = null;
		UILayoutBehavior lblCol = null;
		UILayoutBehavior pawnCol = null;

		// Walks from bucket 4 down to 0 so positive reactions are listed first. The two-column
		// layout is created at the first non-empty bucket.
		for(int i = reactionBuckets.Length - 1; i >= 0; i--)
			if(reactionBuckets[i].Count > 0) {
				if(hgroup == null) {
					hgroup = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetSpacing(8);
					lblCol = Manager<UIManager>.Instance.AddVerticalGroup(hgroup).SetChildAlignment(TextAnchor.MiddleRight);
					pawnCol = Manager<UIManager>.Instance.AddVerticalGroup(hgroup);
				}

				Color color = ManagerBehavior.Instance.preferenceColors[i];
				Texture icon = null;

				switch(i) {
					case 0: icon = ChooseRulerUIAssets.Instance.hateIcon; break;
					case 1: icon = ChooseRulerUIAssets.Instance.hateIcon; break;
					case 3: icon = ChooseRulerUIAssets.Instance.loveIcon; break;
					case 4: icon = ChooseRulerUIAssets.Instance.loveIcon; break;
				}

				if(icon != null) {
					// Buckets 0 and 4 get three overlapping icons, offset 8, 4 and 0 units, in an
					// 18-wide slot. Buckets 1 and 3 get a single icon in a 12-wide slot.
					UIPaddingBehavior padding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(lblCol).SetWidth((i == 4 || i == 0) ? 18 : 12).SetHeight(18);

					if(i == 4 || i == 0) {
						Manager<UIManager>.Instance.AddImage(padding, icon, false, 1).SetColor(color).SizeToImage(1).AddOutline()
							.SetAnchoredPositionWithAnchors(new Vector3(-8, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f));
						Manager<UIManager>.Instance.AddImage(padding, icon, false, 1).SetColor(color).SizeToImage(1).AddOutline()
							.SetAnchoredPositionWithAnchors(new Vector3(-4, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f));
					}

					Manager<UIManager>.Instance.AddImage(padding, icon, false, 1).SetColor(color).SizeToImage(1).AddOutline()
						.SetAnchoredPositionWithAnchors(Vector3.zero, new Vector2(1, 0.5f), new Vector2(1, 0.5f));
				} else {
					Manager<UIManager>.Instance.AddLabel(lblCol, "None").SetFontColor(color).SetAlignment(TextAlignmentOptions.Right).SizeWidthToContent();
				}

				// Sorts by title type descending, doubled, plus name ascending. When two titles
				// are equal the first term is zero, so name order decides.
				reactionBuckets[i].Sort((Pawn a, Pawn b) => b.title.type.CompareTo(a.title.type) * 2 + a.GetName().CompareTo(b.GetName()));

				string str = "";

				foreach(var pawn in reactionBuckets[i]) {
					if(str.Length > 0)
						str += ", ";

					str += UIManager.CharacterWithColor(pawn.character);
				}

				Manager<UIManager>.Instance.AddLabel(pawnCol, str).SizeWidthToContent();
			}

		// No bucket had anyone, so a single None label stands in for the rows.
		if(hgroup == null)
			Manager<UIManager>.Instance.AddLabel(window, "None").SetFontColor(Color.white).SizeWidthToContent();
	}
}
