/*
 * Drives the intro's choose-ruler diorama. While the conversation sits on a
 * ChooseRulerScriptableConversationStep, Update raycasts from the mouse to find the hovered
 * character and makes it the candidate ruler. It marks the party member with the lowest opinion of
 * that ruler as the outcast, then shows a popup and a kingdom window listing nobles and the
 * best-scoring member for each job. A hover change fades both windows out and destroys them before
 * new ones are built, and a click writes ruler, dissenter and vassals into the context and
 * advances the conversation. Start must run first, because it loads the shared assets and job list
 * that AddJobRow and BuildKingdomLayout read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class IntroDioramaBehavior : DioramaBehavior
{
	public IConversationSpeaker hoverSpeaker
	{
		get;
		private set;
	}

	public CharacterBehavior hoverBeh
	{
		get;
		private set;
	}

	public UIWindowBehavior popup
	{
		get;
		private set;
	}

	public UIWindowBehavior kingdomWindow
	{
		get;
		private set;
	}

	/// <summary>
	/// The candidate ruler for the current hover; while it is null, WillJoin returns false for
	/// everyone.
	/// </summary>
	private Pawn ruler;
	/// <summary>
	/// The party member with the lowest opinion of the ruler, as found by Outcast.
	/// </summary>
	private Pawn outcast;
	private UILabelBehavior jobsLabel;
	/// <summary>
	/// Jobs that are not level based, sorted by name; BuildKingdomLayout fills in each entry's
	/// jobber.
	/// </summary>
	private List<ChooseRulerJob> jobs = new List<ChooseRulerJob>();

	public UIButtonBehavior reroll
	{
		get;
		private set;
	}

	public void Start()
	{
		// This sets the static assets used by the static AddJobRow, so rows can be built only
		// after some instance has run Start.
		assets = Manager<UIManager>.Instance.GetAssets("Oct.UI.ChooseRuler") as ChooseRulerUIAssets;

		uiAnchor = transform.FindInChildren("UI");
		foreach (Job job in Manager<CommandManager>.Instance.jobs)
		{
			ChooseRulerJob rulerJob = default(ChooseRulerJob);
			// Level-based jobs are skipped, so they never show up in the assignments or in the
			// legend.
			if (job.levelBased)
				continue;
			rulerJob.job = job;
			jobs.Add(rulerJob);
		}

		jobs.Sort(delegate (ChooseRulerJob a, ChooseRulerJob b)
		{
			return a.job.name.CompareTo(b.job.name);
		});
	}

	/// <summary>
	/// Returns the party member other than the ruler whose opinion of the ruler is lowest, and on a
	/// tie the first one found is kept. It returns null when there is no ruler, no party, or a
	/// party holding only the ruler.
	/// </summary>
	Pawn Outcast()
	{
		if (ruler != null && Manager<KingdomManager>.Instance.playerParty != null)
		{
			Pawn outcast = null;
			float lowestOpinion = float.MaxValue;
			foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerParty.members)
			{
				if (pawn == ruler)
					continue;
				float opinionValue = pawn.GetOpinionValue(ruler, true);
				if (opinionValue < lowestOpinion)
				{
					lowestOpinion = opinionValue;
					outcast = pawn;
				}
			}
			return outcast;
		}
		return null;
	}

	/// <summary>
	/// A shared buffer reused across frames and instances; at most 10 hits per ray are examined.
	/// </summary>
	static RaycastHit[] hits = new RaycastHit[10];

	static ChooseRulerUIAssets assets;

	Transform uiAnchor;

	/// <summary>
	/// Seconds of unscaled time left until the next reaction line.
	/// </summary>
	float nextReaction;
	/// <summary>
	/// The last character given a reaction line; it is skipped when the next reactor is chosen, so
	/// the same character never speaks twice in a row.
	/// </summary>
	DioramaCharacterInstance reactor;
	Pawn reactingTo;

	/// <summary>
	/// True for the ruler and for every member except the outcast, and false for all when no ruler
	/// is set; if Outcast found no one, every member joins.
	/// </summary>
	bool WillJoin(Pawn pawn)
	{
		if (ruler != null && (pawn == ruler || pawn != outcast))
			return true;
		return false;
	}

	/// <summary>
	/// Builds one row made of an optional key of opinion icons, a job label with a tooltip, and,
	/// when a character is given, a level bar with an optional name and attribute text. Without a
	/// character, no key or bar is drawn and the label is centred.
	/// </summary>
	public static void AddJobRow(UILayoutBehavior parent, Job job, Character character, bool detailed = false, bool includeName = false)
	{
		var row = Manager<UIManager>.Instance.AddHorizontalGroup(parent).SetChildAlignment(TextAnchor.MiddleLeft).SetPadding(new RectOffset(12, 0, 0, 0)).SetSpacing(4f);
		var key = Manager<UIManager>.Instance.AddVerticalGroup(row).SetChildAlignment(TextAnchor.LowerRight);

		Texture skillIcon = assets.loveIcon;
		Color preferenceColor = Color.clear;
		string str = null;
		// Loves and Hates draw three stacked icons, while Likes and Dislikes draw one. Any other
		// strength keeps a transparent colour and no word, so its single icon is invisible.
		if (character != null)
		{
			Opinion.Strength str2 = character.pawn.GetOpinionStrength(job);
			bool flag = false;
			switch (str2)
			{
				case Opinion.Strength.Loves:
					preferenceColor = ManagerBehavior.Instance.preferenceColors[4];
					str = "Loves";
					flag = true;
					break;
				case Opinion.Strength.Likes:
					preferenceColor = ManagerBehavior.Instance.preferenceColors[3];
					str = "Likes";
					break;
				case Opinion.Strength.Dislikes:
					skillIcon = assets.hateIcon;
					preferenceColor = ManagerBehavior.Instance.preferenceColors[1];
					str = "Dislikes";
					break;
				case Opinion.Strength.Hates:
					skillIcon = assets.hateIcon;
					preferenceColor = ManagerBehavior.Instance.preferenceColors[0];
					str = "Hates";
					flag = true;
					break;
			}

			var padding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(key).SetWidth(12f).SetHeight(16f);
			if (flag)
			{
				Manager<UIManager>.Instance.AddImage(padding, skillIcon).SetColor(preferenceColor).SizeToImage().AddOutline().SetAnchoredPositionWithAnchors(new Vector3(-14f, 0f, 0f), new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
				Manager<UIManager>.Instance.AddImage(padding, skillIcon).SetColor(preferenceColor).SizeToImage().AddOutline().SetAnchoredPositionWithAnchors(new Vector3(-10f, 0f, 0f), new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
			}
			Manager<UIManager>.Instance.AddImage(padding, skillIcon).SetColor(preferenceColor).SizeToImage().AddOutline().SetAnchoredPositionWithAnchors(new Vector3(-6f, 0f, 0f), new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
			if (detailed)
				Manager<UIManager>.Instance.AddLabel(key, str, false).SetFontSize(8f).SetOverflowMode(TextOverflowModes.Overflow).SetAlignment(TextAlignmentOptions.Right).SetMargins(Vector4.zero).SetWidth(12f).SizeHeightToContent();
		}

		var job_back = Manager<UIManager>.Instance.AddWindow(row).SetColor(Color.white.WithAlpha(0.375f)).SetSprite(assets.skillBackground).SetPadding(new RectOffset(4, 4, 4, 4));
		var job_layout = Manager<UIManager>.Instance.AddHorizontalGroup(job_back).SetChildAlignment(TextAnchor.MiddleLeft);
		var label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(job_layout, job.name, true).SetFontColor(Color.white).SetFontSize(12f).SetWidth(80).SetTooltipProvider(new UIElementBehaviorTooltipProvider((popup) =>
		{
			TextTooltipWindowContents.InstanceTooltip(popup, job.tooltip);
		}));
		if (character != null)
		{
			float num = job.GetLevel(character);
			float num2 = num;
			// For jobs that are not level based, the dim bar shows a floor set by the relevant
			// attribute's potential: VeryLow 1, Low 3, BelowAverage 5, Average 7, AboveAverage 9,
			// High 11. Other potentials leave the floor at the current level; for example, level 4
			// with Average potential gives 7.
			if (!job.levelBased)
			{
				CharacterAttributePotential attributePotentialByName = character.GetAttributePotentialByName(job.relevantAttribute);
				switch (attributePotentialByName)
				{
					case CharacterAttributePotential.VeryLow:
						num2 = Mathf.Max(num, 1f);
						break;
					case CharacterAttributePotential.Low:
						num2 = Mathf.Max(num, 3f);
						break;
					case CharacterAttributePotential.BelowAverage:
						num2 = Mathf.Max(num, 5f);
						break;
					case CharacterAttributePotential.Average:
						num2 = Mathf.Max(num, 7f);
						break;
					case CharacterAttributePotential.AboveAverage:
						num2 = Mathf.Max(num, 9f);
						break;
					case CharacterAttributePotential.High:
						num2 = Mathf.Max(num, 11f);
						break;
				}
			}
			if (includeName)
				Manager<UIManager>.Instance.AddLabel(job_layout, character.GetName(), false).SetFontSize(12f).SetFontColor(Color.white).SetWidth(64);
			var padding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(job_layout).SetHeight(12f).SetWidth(72);
			// A bar is 12 wide plus 6 for each level past 1, so level 11 reaches 72, the width of
			// the padding. The dim potential bar is drawn first, and the bright current-level bar
			// goes on top of it only when the level is above 0.
			if (num2 > 0f)
			{
				Manager<UIManager>.Instance.AddSprite(padding, assets.skillLevel).SetColor((Color.green * 0.5f)).SetWidth(Mathf.RoundToInt(12 + ((num2 - 1) * 6))).SetHeight(12f).SetAnchoredPositionWithAnchors(Vector3.zero, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f)).SetPivot(new Vector2(0f, 0.5f));
				if (num > 0f)
					Manager<UIManager>.Instance.AddSprite(padding, assets.skillLevel).SetColor(Color.green).SetWidth(Mathf.RoundToInt(12 + ((num - 1) * 6))).SetHeight(12f).SetAnchoredPositionWithAnchors(Vector3.zero, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f)).SetPivot(new Vector2(0f, 0.5f));
			}
			if (detailed)
			{
				Manager<UIManager>.Instance.AddPadding(job_layout).SetHeight(12f).SetWidth(4f);
				// The attribute text uses the preference colour when an opinion word was set, and
				// white otherwise.
				Manager<UIManager>.Instance.AddLabel(job_layout, character.GetAttributeLevelAndPotential(job.relevantAttribute), false).SetFontSize(12f).SetFontColor((str != null) ? preferenceColor : Color.white).SetWidth(24f);
			}
		}
		else
		{
			label.SetAlignment(TextAlignmentOptions.Center);
		}
	}

	/// <summary>
	/// Builds the kingdom window in the bottom-left corner. With a ruler, it lists the ruler, the
	/// joining nobles and, for each job, the joining member with the highest ScoreJob. Without a
	/// ruler, every jobber is cleared and the window serves as a hover legend.
	/// </summary>
	void BuildKingdomLayout()
	{
		kingdomWindow = Manager<UIManager>.Instance.AddWindow(Manager<ConversationManager>.Instance.scriptableInstance.scriptableScene);
		kingdomWindow.SetColor(Color.clear);
		kingdomWindow.SetPivot(Vector2.zero).SetAnchoredPositionWithAnchors(new Vector3(24f, 24f), Vector2.zero, Vector2.zero);
		kingdomWindow.SetChildAlignment(TextAnchor.LowerLeft);
		kingdomWindow.SetSpacing(3f);
		if (ruler != null)
		{
			Manager<UIManager>.Instance.AddLabel(kingdomWindow, "Your Kingdom", false).SetFont(ManagerBehavior.Instance.texturina).SetFontStyle(FontStyles.SmallCaps).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontColor(Color.white).SetFontSize(24f).SizeWidthToContent().SizeHeightToContent();
			Manager<UIManager>.Instance.AddImage(kingdomWindow, assets.skillDivider, true);
			Manager<UIManager>.Instance.AddLabel(kingdomWindow, "Ruler", false).SetFontSize(12f);
			Manager<UIManager>.Instance.AddLabel(kingdomWindow, ruler.GetName(), false).SetFontColor(Color.white).SetMargins(new Vector4(24f, 0f, 0f));
			Manager<UIManager>.Instance.AddLabel(kingdomWindow, "Nobles", false).SetFontSize(12f);
			foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerParty.members)
				if (pawn != ruler && WillJoin(pawn))
					Manager<UIManager>.Instance.AddLabel(kingdomWindow, pawn.GetName(), false).SetFontColor(Color.white).SetMargins(new Vector4(24f, 0f, 0f));
		}
		jobsLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(kingdomWindow, ruler != null ? "Job Assignments" : "Job Legend (Hover)", false).SetFontSize(12f);
		for (int i = 0; i < jobs.Count; ++i)
		{
			var job = jobs[i];
			job.jobber = null;

			if (ruler != null)
			{
				// Starting at float.MinValue means the first joining member is taken even with a
				// negative score, and on a tie the earlier member is kept.
				float num = float.MinValue;
				foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerParty.members)
				{
					if (WillJoin(pawn))
					{
						float score = CommandManager.ScoreJob(pawn.character, job.job);
						if (score > num)
						{
							job.jobber = pawn.character;
							num = score;
						}
					}
				}
			}
			// The entry is written back into the list so the jobber assignment is kept.
			jobs[i] = job;
		}
		jobs.Sort(delegate (ChooseRulerJob a, ChooseRulerJob b)
		{
			return a.job.name.CompareTo(b.job.name);
		});
		foreach (var JOB in jobs)
			AddJobRow(kingdomWindow, JOB.job, JOB.jobber, includeName: true);
		kingdomWindow.FadeIn();
	}

	/// <summary>
	/// Once a ruler is chosen, every pawn except the outcast is drawn white; otherwise the base
	/// colour applies.
	/// </summary>
	public override Color GetColor(DioramaCharacterInstance character)
	{
		var pawn = character.speaker as Pawn;
		if (pawn != null && ruler != null && pawn != outcast)
			return Color.white;
		return base.GetColor(character);
	}

	/// <summary>
	/// Runs the reroll step only while the conversation is on a choose-ruler step.
	/// </summary>
	public void RerollGroup()
	{
		var instance = Manager<ConversationManager>.Instance.scriptableInstance;
		if (instance != null)
		{
			var step = instance.step as ChooseRulerScriptableConversationStep;
			if (step != null)
				instance.ExecuteStep(step.rerollStep);
		}
	}

	public override void Update()
	{
		base.Update();

		// Debug only: each paste key copies the clipboard appearance onto the matching context
		// pawn and regenerates its speaker, and the else-if chain handles at most one key per
		// frame.
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"))
		{
			if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.PasteIntro1"))
			{
				var pawn = context.GetValue<Pawn>("pawn1");
				if (pawn != null)
				{
					pawn.character.PasteAppearance(GUIUtility.systemCopyBuffer);
					var spawn = DioramaBooth.Instance.dioramaBeh.GetSpeaker(pawn);
					if (spawn != null)
						spawn.Regenerate(true);
				}
			}
			else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.PasteIntro2"))
			{
				var pawn = context.GetValue<Pawn>("pawn2");
				if (pawn != null)
				{
					pawn.character.PasteAppearance(GUIUtility.systemCopyBuffer);
					var spawn = DioramaBooth.Instance.dioramaBeh.GetSpeaker(pawn);
					if (spawn != null)
						spawn.Regenerate(true);
				}
			}
			else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.PasteIntro3"))
			{
				var pawn = context.GetValue<Pawn>("pawn3");
				if (pawn != null)
				{
					pawn.character.PasteAppearance(GUIUtility.systemCopyBuffer);
					var spawn = DioramaBooth.Instance.dioramaBeh.GetSpeaker(pawn);
					if (spawn != null)
						spawn.Regenerate(true);
				}
			}
			else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.PasteIntro4"))
			{
				var pawn = context.GetValue<Pawn>("pawn4");
				if (pawn != null)
				{
					pawn.character.PasteAppearance(GUIUtility.systemCopyBuffer);
					var spawn = DioramaBooth.Instance.dioramaBeh.GetSpeaker(pawn);
					if (spawn != null)
						spawn.Regenerate(true);
				}
			}
		}

		bool anyPawns = false;
		bool showKingdom = false;
		{
			// Defaults to false and is read from the context only when the stored value is a bool;
			// during the choose-ruler step it is forced to true.
			object value = context.GetValue("showKingdom");
			if (value is bool)
			{
				bool flag = (bool)value;
				showKingdom = flag;
			}
		}

		if (Manager<ConversationManager>.Instance.scriptableInstance.step is ChooseRulerScriptableConversationStep)
		{
			anyPawns = true;
			showKingdom = true;

			// The reroll button is created once and then reused until the conversation leaves the
			// step.
			if (reroll == null)
			{
				reroll = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(Manager<ConversationManager>.Instance.scriptableInstance.scriptableScene, "Not this group",
					RerollGroup)
					.SetButton(ConversationUIAssets.Instance.button)
					.SetTooltipProvider(new UIElementBehaviorTooltipProvider((popup) =>
					{
						TextTooltipWindowContents.InstanceTooltip(popup, "Wait for a new group...");
					}));
				reroll.SetAnchoredPositionWithAnchors(new Vector3(0f, 96f), new Vector2(0.75f, 0f), new Vector2(0.75f, 0f));
			}

			var beh = (CharacterBehavior)null;
			{
				float num = float.MaxValue;
				var camera = CameraController.Instance.camera;
				var ray = camera.ScreenPointToRay(Input.mousePosition);
				var hitCount = Physics.RaycastNonAlloc(ray, hits);
				for (int i = 0; i < hitCount; ++i)
				{
					// num tracks the closest accepted distance, so the nearest hit with a
					// CharacterBehavior wins.
					if (hits[i].distance < num)
					{
						var _beh = hits[i].transform.GetComponentInParent<CharacterBehavior>();
						if (_beh != null)
						{
							beh = _beh;
							num = hits[i].distance;
						}
					}
				}
			}

			// Nothing changes while either window is still animating. A hover change fades both
			// windows out, and once the popup is fully transparent the outcast goes back to idle,
			// ruler and outcast are reset, and both windows are destroyed so that a new pair can
			// be built below. Hovering the same character again fades them back in.
			if (popup != null)
			{
				if (!popup.anims.hasAnimations && !kingdomWindow.anims.hasAnimations)
				{
					if (beh != hoverBeh)
					{
						if (popup.alphaScale > 0f)
						{
							popup.FadeOut();
							kingdomWindow.FadeOut();
						}
						else
						{
							if (outcast != null)
							{
								var outcastInstance = DioramaBooth.Instance.dioramaBeh.GetSpeaker(outcast);
								if (outcastInstance != null)
									outcastInstance.PlayAnimation("Armature|Idle");
							}
							ruler = null;
							outcast = null;
							Destroy(popup.gameObject);
							popup = null;
							Destroy(kingdomWindow.gameObject);
							kingdomWindow = null;
						}
					}
					else if (popup.alphaScale < 1f)
					{
						popup.FadeIn();
						kingdomWindow.FadeIn();
						popup.anims.AnimateAction(popup.anims.End(), UpdateUI);
					}
				}
			}
			else
			{
				// With no popup open, any leftover ruler is cleared, and the legend window fades
				// out and is then destroyed when the hover changes.
				if (ruler != null)
				{
					if (outcast != null)
					{
						var outcastInstance = DioramaBooth.Instance.dioramaBeh.GetSpeaker(outcast);
						if (outcastInstance != null)
							outcastInstance.PlayAnimation("Armature|Idle");
					}
					ruler = null;
					outcast = null;
					UpdateUI();
				}
				if (kingdomWindow != null && !kingdomWindow.anims.hasAnimations)
				{
					if (beh != hoverBeh)
					{
						if (kingdomWindow.alphaScale > 0f)
							kingdomWindow.FadeOut();
						else
						{
							Destroy(kingdomWindow.gameObject);
							kingdomWindow = null;
						}
					}
					else if (kingdomWindow.alphaScale < 1f)
						kingdomWindow.FadeIn();
				}
			}

			// New windows are built only once the old kingdom window is gone. Hovering a character
			// with a pawn makes that pawn the ruler, plays a rejection animation on the outcast
			// and opens the popup; otherwise the legend is built.
			if (kingdomWindow == null)
			{
				hoverBeh = beh;
				if (hoverBeh is CharacterBehavior)
				{
					if (hoverBeh.character != null && hoverBeh.character.pawn != null)
					{
						ruler = hoverBeh.character.pawn;
						outcast = Outcast();
						var outcastInstance = DioramaBooth.Instance.dioramaBeh.GetSpeaker(outcast);
						if (outcastInstance != null)
							outcastInstance.PlayAnimation("Armature|RejectSoft");
						popup = Manager<UIManager>.Instance.AddPopupWindow(false, false);
						popup.InstanceContents<UIChooseRulerPopupWindowContents>().SetCharacter(ruler.character);
						BuildKingdomLayout();
						popup.anims.AnimateAction(popup.anims.End(), UpdateUI);
					}
				}
				else
				{
					BuildKingdomLayout();
				}
			}

			if (popup != null)
			{
				popup.SetPosition(CameraController.Instance.camera.WorldToScreenPoint(uiAnchor.transform.position));
				popup.EnsureOnScreen();
			}

			// Clicks and reactions apply only while the hover still matches the character the
			// windows were built for.
			if (ruler != null && beh == hoverBeh)
			{
				if (Input.GetMouseButtonDown(0))
				{
					var party = Manager<KingdomManager>.Instance.playerParty;
					if (party != null)
					{
						context.SetValue("ruler", ruler);
						// Vassal keys are numbered from 1 in party order, skipping the ruler and
						// the outcast; for example, a party of ruler, A, outcast, B gives vassal1
						// A, vassal2 B, and dissenter set to the outcast.
						int vassal = 1;
						foreach (var member in party.members)
						{
							if (member == ruler)
								continue;
							if (member == outcast)
							{
								context.SetValue("dissenter", outcast);
							}
							else
							{
								context.SetValue("vassal" + vassal++, member);
							}
						}

						Manager<ConversationManager>.Instance.scriptableInstance.Progress();
						UIElementBehavior.EatClick();
					}
				}

				bool react = false;
				nextReaction -= Time.unscaledDeltaTime;
				if (nextReaction <= 0f)
				{
					// The next reaction comes between 1.5 and 2.5 seconds later.
					nextReaction = 1.5f + UnityEngine.Random.value;
					if (ruler != null)
						react = true;
				}
				if (react)
				{
					DioramaCharacterInstance reactor = null;
					string reaction = null;
					float maxScore = 0f;

					var macroContext = OctScriptContext.AllocateContext();
					macroContext.SetValue("grammar.ruler", ruler);
					macroContext.SetValue("grammar.outcast", outcast);
					foreach (var ch in this.characters)
					{
						var pawn = ch.speaker as Pawn;
						if (pawn == null || pawn == ruler || ch == this.reactor)
							continue;
						float opinion = pawn.GetOpinionValue(ruler, true);
						var str = Opinion.ToStrength(opinion);
						macroContext.SetValue("grammar.pawn", pawn);
						macroContext.SetValue("grammar.opinion", str);

						// Each pawn scores a random value from 0 to 1 plus a quarter of its
						// absolute opinion, and the outcast gets 0.5 more; opinion -2 gives 0.5
						// plus random, or 1.0 plus random for the outcast. The line is resolved
						// each time a new best appears, while the grammar context still holds that
						// pawn and opinion.
						float num = UnityEngine.Random.value + Mathf.Abs(opinion) * 0.25f;
						if (ch.speaker == outcast)
							num += 0.5f;
						if (num > maxScore)
						{
							reactor = ch;
							maxScore = num;
							reaction = Manager<GrammarManager>.Instance.Resolve("Oct.Grammar.Intro.RulerThoughts", macroContext);
						}
					}
					if (reactor != null)
					{
						reactor.SetSpokenLine(reaction);
						this.reactor = reactor;
						reactingTo = ruler;
					}
					macroContext.Free();
				}
			}
		}
		else
		{
			// Outside the step, this drops the hover, removes the reroll button, clears a
			// reactor's pending line unless that reactor is the scene's current speaker, and fades
			// the popup out before destroying it.
			hoverBeh = null;
			if (reroll != null)
			{
				Destroy(reroll.gameObject);
				reroll = null;
			}

			if (reactor != null)
			{
				if (reactor != Manager<ConversationManager>.Instance.scriptableInstance.scriptableScene.dioramaSpeaker)
					if (reactor.letterByLetter.HasLine())
						reactor.SetSpokenLine(null, false);
				reactor = null;
			}

			if (popup != null && !popup.anims.hasAnimations)
			{
				if (popup.alphaScale > 0f)
				{
					popup.FadeOut();
				}
				else
				{
					Destroy(popup.gameObject);
					popup = null;
				}
			}
		}

		// Names and professions above pawns are set only during the choose-ruler step, and
		// SetWantsUI switches their UI off at other times.
		foreach (var speaker in this.characters)
		{
			var pawn = speaker.speaker as Pawn;
			if (pawn != null)
			{
				if (anyPawns)
				{
					speaker.SetName(pawn.GetShortName());
					speaker.SetTitle(pawn.professionInfo.GetProfession());
				}
				speaker.SetWantsUI(anyPawns);
			}
		}

		{
			// Each frame, the conversation's choice layout is moved to the UI anchor's screen
			// position.
			var instance = Manager<ConversationManager>.Instance.scriptableInstance;
			if (instance != null)
				if (instance.scriptableScene != null)
					instance.scriptableScene.choiceLayout.SetPosition(CameraController.Instance.camera.WorldToScreenPoint(uiAnchor.transform.position));
		}

		// When the kingdom is not to be shown, the window waits for any running animation, fades
		// out, and is destroyed on a later frame.
		if (!showKingdom)
		{
			if (kingdomWindow != null && !kingdomWindow.anims.hasAnimations)
			{
				if (kingdomWindow.alphaScale > 0f)
				{
					kingdomWindow.FadeOut();
				}
				else
				{
					Destroy(kingdomWindow.gameObject);
					kingdomWindow = null;
				}
			}
		}
	}
}
