/*
 * Shows a profile card for a character: name, profession, alignment, gender, the three best and
 * three worst non-level-based jobs, and strong opinions about subjects that are not jobs, pawns or
 * kingdoms. SetCharacter must be called before Start. If the ChooseRuler assets are missing, Start
 * stops after styling the window and adds no content. Once all rows are built, the window fades
 * in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class UIChooseRulerPopupWindowContents : UIWindowContents
{
	public Character character { get; private set; }

	public void SetCharacter(Character character)
	{
		this.character = character;
	}

	protected override void Start()
	{
		base.Start();

		// The clear background leaves only the contents visible.
		window.SetColor(Color.clear)
			.SetSpacing(3f);

		ChooseRulerUIAssets assets = Manager<UIManager>.Instance.GetAssets("Oct.UI.ChooseRuler") as ChooseRulerUIAssets;

		if (assets == null) 
		{
			return; 
		}

		Manager<UIManager>.Instance.AddLabel(window, character.GetName())
				.SetFont(ManagerBehavior.Instance.texturina)
				.SetFontStyle(TMPro.FontStyles.SmallCaps)
				.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
				.SetOverflowMode(TMPro.TextOverflowModes.Overflow)
				.SetFontColor(Color.white)
				.SetFontSize(24)
				.SizeWidthToContent()
				.SetHeight(16f);

		Manager<UIManager>.Instance.AddLabel(window, character.pawn.professionInfo.GetProfession())
				.SetFontColor(Color.white)
				.SetFontSize(12)
				.SetWidth(200f);

		Manager<UIManager>.Instance.AddImage(window, assets.skillDivider, true, 1f)
				.SetWidth(400);

		Manager<UIManager>.Instance.AddLabel(window, "Details")
				.SetFontSize(12);

		PawnAlignment alignment = character.pawn.alignmentInfo.alignment;

		// Good alignment uses the good colour, Evil uses the bad colour, and anything else is
		// white.
		Manager<UIManager>.Instance.AddLabel(window, "Alignment: " + alignment.ToString())
				.SetFontColor(alignment == PawnAlignment.Good ? ManagerBehavior.Instance.goodUIColor : alignment == PawnAlignment.Evil ? ManagerBehavior.Instance.badUIColor : Color.white)
				.SetFontSize(12)
				.SetMargins(new Vector4(24f, 0f, 0f));

		Manager<UIManager>.Instance.AddLabel(window, "Gender: " + character.gender)
				.SetFontColor(Color.white)
				.SetFontSize(12)
				.SetMargins(new Vector4(24f, 0f, 0f));

		UILayoutBehavior traitAppreciationHorz = Manager<UIManager>.Instance.AddHorizontalGroup(window)
				.SetSpacing(12);

		UILayoutBehavior traitsVert = Manager<UIManager>.Instance.AddVerticalGroup(traitAppreciationHorz)
				.SetSpacing(3);

		// Only jobs that are not level-based are ranked.
		List<Job> unlevelableJobs = new List<Job>();

		foreach (Job job in Manager<CommandManager>.Instance.jobs)
		{
			if (job.levelBased)
				continue;

			unlevelableJobs.Add(job);
		}

		// The comparison runs b against a, so jobs sort by descending score and the best-scoring
		// job comes first.
		unlevelableJobs.Sort((Job a, Job b) =>
		{
			return CommandManager.ScoreJob(character, b, false, false).CompareTo(CommandManager.ScoreJob(character, a, false, false));
		});

		Manager<UIManager>.Instance.AddLabel(traitsVert, "Strengths")
				.SetFontSize(12);

		// Takes the first three as strengths. This requires at least three ranked jobs. With fewer
		// than six, the strengths and weaknesses lists overlap.
		for (int i = 0; i < 3; i++)
		{
			IntroDioramaBehavior.AddJobRow(traitsVert, unlevelableJobs[i], character, false, false);
		}

		Manager<UIManager>.Instance.AddLabel(traitsVert, "Weaknesses")
				.SetFontSize(12);

		// Takes the last three, the lowest scores, with the weakest listed last. For example, with
		// 10 jobs this shows indices 7, 8 and 9.
		for (int i = unlevelableJobs.Count - 3; i <= unlevelableJobs.Count - 1; i++)
		{
			IntroDioramaBehavior.AddJobRow(traitsVert, unlevelableJobs[i], character, false, false);
		}

		List<Opinion> characterStrongOpinions = new List<Opinion>();

		foreach (KeyValuePair<ISubject, Opinion> subjectOpinion in character.pawn.subjectOpinions)
		{
			ISubject subject = subjectOpinion.Key;

			// Opinions about jobs, pawns and kingdoms are skipped. Every other subject, including
			// a null one, goes on to the strength check.
			if (subject != null && (subject as Job != null || subject as Pawn != null || subject as Kingdom != null))
				continue;

			Opinion.Strength strength = subjectOpinion.Value.GetStrength();

			// Only Hates and Loves count as strong.
			if (strength != Opinion.Strength.Hates && strength != Opinion.Strength.Loves)
				continue;

			characterStrongOpinions.Add(subjectOpinion.Value);
		}

		UILayoutBehavior opinionsVert = Manager<UIManager>.Instance.AddVerticalGroup(traitAppreciationHorz)
				.SetSpacing(3);

		Manager<UIManager>.Instance.AddLabel(opinionsVert, "Strong Opinions")
				.SetFontSize(12);

		if (characterStrongOpinions.Count > 0)
		{
			// Sorts by descending opinion value, so the highest values come first.
			characterStrongOpinions.Sort((Opinion a, Opinion b) =>
			{
				return b.GetValue(false).CompareTo(a.GetValue(false));
			});

			foreach (Opinion opinion in characterStrongOpinions)
			{
				UILayoutBehavior row = Manager<UIManager>.Instance.AddHorizontalGroup(opinionsVert)
						.SetChildAlignment(TextAnchor.MiddleLeft)
						.SetPadding(new RectOffset(12, 0, 0, 0))
						.SetSpacing(4f);

				UILayoutBehavior iconLayout = Manager<UIManager>.Instance.AddVerticalGroup(row)
								.SetChildAlignment(TextAnchor.MiddleRight)
						;

				// The love icon is the default. The Hates case swaps in the hate icon.
				Texture icon = assets.loveIcon;
				Color color = Color.clear;
				string text = null;

				if (character != null)
				{
					bool hasOpinion = false;
					Opinion.Strength opinionValue = opinion.GetStrength();

					switch (opinionValue)
					{
						case Opinion.Strength.Hates:

							icon = assets.hateIcon;
							// Hate uses the first preference colour and love uses the fifth.
							color = ManagerBehavior.Instance.preferenceColors[0];
							text = "Hates";
							hasOpinion = true;
							break;

						case Opinion.Strength.Loves:

							color = ManagerBehavior.Instance.preferenceColors[4];
							text = "Loves";
							hasOpinion = true;
							break;
					}

					UIPaddingBehavior paddingBox = (UIPaddingBehavior)
					Manager<UIManager>.Instance.AddPadding(iconLayout)
						.SetWidth(12)
						.SetHeight(16)
					;

					// Only Hates and Loves reach this list, so hasOpinion is true here. Every row
					// therefore gets three overlapping icons anchored to the box's right middle,
					// at 14, 10 and 6 units left of its edge.
					if (hasOpinion)
					{
						Manager<UIManager>.Instance.AddImage(paddingBox, icon, false)
								.SetColor(color)
								.SizeToImage()
								.AddOutline()
								.SetAnchoredPositionWithAnchors(new Vector3(-12 - 2, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f))
						;

						Manager<UIManager>.Instance.AddImage(paddingBox, icon, false)
							.SetColor(color)
							.SizeToImage()
							.AddOutline()
							.SetAnchoredPositionWithAnchors(new Vector3(-8 - 2, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f))
					;
					}

					Manager<UIManager>.Instance.AddImage(paddingBox, icon, false)
							.SetColor(color)
							.SizeToImage()
							.AddOutline()
							.SetAnchoredPositionWithAnchors(new Vector3(-4 - 2, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f))
					;
				}

				// Each subject name sits in a translucent panel drawn with the skill background
				// sprite.
				UILayoutBehavior itemLayout = Manager<UIManager>.Instance.AddWindow(row)
						.SetColor(OctoberUtils.WithAlpha(Color.white, 0.375f))
						.SetSprite(assets.skillBackground)
						.SetPadding(new RectOffset(4, 4, 4, 4));

				UILayoutBehavior contentLayout = Manager<UIManager>.Instance.AddHorizontalGroup(itemLayout)
					.SetChildAlignment(TextAnchor.MiddleLeft)
					;

				UILabelBehavior label = (UILabelBehavior)
				Manager<UIManager>.Instance.AddLabel(contentLayout, opinion.subject.GetName())
						.SetFontColor(Color.white)
						.SetFontSize(12)
						.SetWidth(120)
					;
			}
		}
		else
		{
			// With no strong opinions, a single "None" row is shown. A 12-wide padding box keeps
			// it aligned with the icon column used by opinion rows.
			UILayoutBehavior row = Manager<UIManager>.Instance.AddHorizontalGroup(opinionsVert)
					.SetChildAlignment(TextAnchor.MiddleLeft)
					.SetPadding(new RectOffset(12, 0, 0, 0))
					.SetSpacing(4f);

			UIPaddingBehavior paddingBox = (UIPaddingBehavior)
			Manager<UIManager>.Instance.AddPadding(row)
					.SetWidth(12)
					.SetHeight(16)
					;

			UILabelBehavior label = (UILabelBehavior)
			Manager<UIManager>.Instance.AddLabel(row, "None")
						.SetFontColor(Color.white)
						.SetFontSize(12)
					;
		}

		window.FadeIn(0.25f);
	}
}
