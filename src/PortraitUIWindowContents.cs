/*
 * Builds and keeps current a portrait card for one character. The card has a clickable background
 * with the portrait, a name label, level-up and control buttons, an icon for the current action, a
 * row of status icons, a mana or esteem bar, and a health bar. SetCharacter must run before Start,
 * because Start reads the character's portrait, pawn and name to build the element tree. Update
 * calls Refresh every frame, and Refresh re-reads character state into every element. It also adds
 * or removes the food icon, pulses, sorts and caps the status icons, and queues short color
 * animations for the hover highlight and the selection outline. The icons live in the statusIcons
 * list, keyed by string.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PortraitUIWindowContents : UIWindowContents
{
	/// <summary>
	/// A value type, so changing an entry in statusIcons means copying it out, editing the copy and
	/// writing it back at the same index.
	/// </summary>
	protected struct StatusIcon
	{
		public string key;

		public UIImageBehavior icon;

		public UINicerOutline outline;

		public float throbStrength;

		/// <summary>
		/// Doubling the index comparison makes it outweigh the key comparison while both return -1,
		/// 0 or 1, so the keys only break ties between equal indices. For example, index 2 against
		/// 5 with keys "b" against "a" gives -2 + 1 = -1.
		/// </summary>
		public int CompareTo(StatusIcon other)
		{
			return icon.index.CompareTo(other.icon.index) * 2 + key.CompareTo(other.key);
		}
	}

	/// <summary>
	/// Cached by SetCharacter and stays null when the character has no needs, which makes Refresh
	/// skip all food-icon handling.
	/// </summary>
	private CharacterNeed foodNeed;

	protected UIButtonBehavior windowLevelUp;

	protected UIButtonBehavior windowControl;

	protected UIButtonBehavior windowBackground;

	protected UIImageBehavior windowHighlight;

	protected UIImageBehavior windowImage;

	protected UILabelBehavior windowLabel;

	protected UIImageBehavior windowActionSlot;

	protected UIImageBehavior windowAction;

	protected CharacterStatBarUIWindowContents esteemBar;

	protected CharacterStatBarUIWindowContents manaBar;

	protected CharacterStatBarUIWindowContents healthBar;

	protected UILayoutBehavior statusLayout;

	protected List<StatusIcon> statusIcons = new List<StatusIcon>();

	public Character character { get; private set; }

	/// <summary>
	/// Must be called before Start, which dereferences character without checks.
	/// </summary>
	public void SetCharacter(Character character)
	{
		this.character = character;
		if (character.needs != null)
		{
			foodNeed = character.needs.GetNeed("Food");
		}
	}

	private void EsteemTooltip(UIWindowBehavior popup)
	{
		// Title types whose value is 3 or more list opinion details; lower types show only the
		// obedience text.
		if ((int)character.pawn.title.type >= 3)
		{
			Opinion opinion = null;
			// Rulers are judged by their opinion of themselves, and everyone else by their opinion
			// of their kingdom's ruler.
			opinion = ((character.pawn.title.type == PawnTitleType.Ruler) ? character.pawn.GetOpinion(character.pawn) : character.pawn.GetOpinion(character.pawn.title.kingdom.ruler));
			string text = UIManager.ColorText(opinion.ToString(), ManagerBehavior.Instance.preferenceColors[(int)opinion.GetStrength()]);
			List<FeelingModifier> list = new List<FeelingModifier>();
			// Keeps only modifiers with no expiry that have reason information and a delta of
			// -0.25 or below.
			for (int i = 0; i < opinion.GetModifierCount(); i++)
			{
				FeelingModifier modifier = opinion.GetModifier(i);
				if (modifier.expires.IsZero())
				{
					Information reason = modifier.reason.info;
					if (reason != null)
					{
						double delta = modifier.delta;
						if (delta <= -0.25)
						{
							list.Add(modifier);
						}
					}
				}
			}
			// Sorts by delta in descending order, so milder grievances come first: -0.3 is listed
			// before -0.8.
			list.Sort((FeelingModifier a, FeelingModifier b) => b.delta.CompareTo(a.delta));
			foreach (FeelingModifier item in list)
			{
				string line = null;
				line = ((item.reason.info != null) ? item.reason.info.GetDetails(character.pawn, null, null) : item.reason.text);
				if (!item.expires.IsZero())
				{
					line = line + " " + Manager<TimeManager>.Instance.TimeUntil(item.expires);
				}
				text = text + "\n" + UIManager.ColorText(line, ManagerBehavior.Instance.preferenceColors[0]);
			}
			TextTooltipWindowContents.InstanceTooltip(popup, text);
		}
		else
		{
			TextTooltipWindowContents.InstanceTooltip(popup, character.pawn.obedience.ToString());
		}
	}

	/// <summary>
	/// Selects the character, then opens the character window tab that matches what the esteem bar
	/// shows. The obedience tab opens only for members of the player's kingdom.
	/// </summary>
	private void ClickedEsteem()
	{
		Manager<SelectionManager>.Instance.Select(character.behavior, false, true, true);
		if ((int)character.pawn.title.type >= 3)
		{
			UICharacterWindowContents.Instance.SetTab(UICharacterWindowContents.Tab.Esteem);
		}
		else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(character.pawn.title.kingdom))
		{
			UICharacterWindowContents.Instance.SetTab(UICharacterWindowContents.Tab.Obedience);
		}
	}

	private void ManaTooltip(UIWindowBehavior popup)
	{
	}

	private void HealthTooltip(UIWindowBehavior popup)
	{
		CharacterHealthTooltipWindowContents.InstanceTooltip(popup, character);
	}

	/// <summary>
	/// Finds out which icon is hovered from the object attached through SetObject. A need shows its
	/// information details, a status effect shows its name, and any other object gets no tooltip.
	/// </summary>
	private void StatusIconTooltip(UIWindowBehavior popup)
	{
		CharacterNeed characterNeed = UIElementBehavior.current.obj as CharacterNeed;
		if (characterNeed != null)
		{
			Information information = characterNeed.information;
			if (information != null)
			{
				TextTooltipWindowContents.InstanceTooltip(popup, characterNeed.information.GetDetails(character.pawn, null, null));
			}
		}
		else
		{
			StatusEffectType statusEffectType = UIElementBehavior.current.obj as StatusEffectType;
			if (statusEffectType != null)
			{
				TextTooltipWindowContents.InstanceTooltip(popup, statusEffectType.name);
			}
		}
	}

	/// <summary>
	/// Does nothing until Start has created statusLayout. An existing key only has its throb
	/// strength written back; a new key gets an 18x18 image with a tooltip and a white outline. In
	/// both cases the texture and color are refreshed, but obj is attached only when the icon is
	/// created.
	/// </summary>
	public void AddOrUpdateStatusIcon(string key, Texture image, Color color, object obj, float throbStrength, int sort = -1)
	{
		if (!(statusLayout == null))
		{
			StatusIcon item = default(StatusIcon);
			for (int i = statusIcons.Count - 1; i >= 0; i--)
			{
				if (statusIcons[i].key == key)
				{
					item = statusIcons[i];
					item.throbStrength = throbStrength;
					statusIcons[i] = item;
					break;
				}
			}
			// A default struct has a null key, so a null key here means no match was found.
			if (item.key == null)
			{
				item.key = key;
				item.icon = (UIImageBehavior)(object)Manager<UIManager>.Instance.AddImage(statusLayout, image).SetColor(color).SetWidth(18f)
					.SetHeight(18f)
					.SetWantsTooltips(true)
					.SetRaycastTarget(true)
					.SetTooltipProvider(StatusIconTooltip)
					.SetObject(obj);
				item.outline = item.icon.GetOutline();
				item.outline.effectColor = Color.white;
				item.throbStrength = throbStrength;
				statusIcons.Add(item);
			}
			item.icon.SetTexture(image);
			item.icon.SetColor(color);
		}
	}

	/// <summary>
	/// Loops backwards so RemoveAt does not skip entries. It destroys and removes every entry with
	/// the matching key.
	/// </summary>
	private void RemoveStatusIcon(string key)
	{
		for (int i = statusIcons.Count - 1; i >= 0; i--)
		{
			StatusIcon statusIcon = statusIcons[i];
			if (statusIcon.key == key)
			{
				UnityEngine.Object.Destroy(statusIcon.icon.gameObject);
				statusIcons.RemoveAt(i);
			}
		}
	}

	private void CharacterTooltip(UIWindowBehavior popup)
	{
		PawnTooltipWindowContents.InstanceTooltip(popup, character.pawn);
	}

	private void ActionTooltip(UIWindowBehavior popup)
	{
		if (character.commands == null)
		{
			return;
		}
		Command command = character.commands.command;
		if (command != null)
		{
			TextTooltipWindowContents.InstanceTooltip(popup, command.ToString());
		}
	}

	/// <summary>
	/// The player kingdom's ruler takes ruler control; failing that, a controllable ally takes mage
	/// control; any other character does nothing.
	/// </summary>
	private void Control()
	{
		if (Manager<KingdomManager>.Instance.playerKingdom != null && Manager<KingdomManager>.Instance.playerKingdom.ruler == character.pawn)
		{
			Manager<CharacterManager>.Instance.ControlRuler();
		}
		else if (character.controllableAlly)
		{
			Manager<CharacterManager>.Instance.ControlMage();
		}
	}

	private void ControlTooltip(UIWindowBehavior popup)
	{
		if (character.controllableAlly)
		{
			TextTooltipWindowContents.InstanceTooltip(popup, Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.TakeControl.MageMode") + " Control");
		}
		else
		{
			TextTooltipWindowContents.InstanceTooltip(popup, Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.TakeControl.RulerMode") + " Control");
		}
	}

	/// <summary>
	/// Builds the whole card inside a fixed 68x102 padding area. Most children are anchored to the
	/// top center of their parent.
	/// </summary>
	protected override void Start()
	{
		base.Start();
		// A clear window that is not a raycast target lets only its children receive clicks and
		// tooltips.
		window.SetColor(Color.clear).SetChildAlignment(TextAnchor.MiddleCenter).SetPadding(new RectOffset())
			.SetRaycastTarget(false);
		UIPaddingBehavior pad = (UIPaddingBehavior)(object)Manager<UIManager>.Instance.AddPadding(window).SetWidth(68f).SetHeight(102f);
		windowBackground = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(pad, null, SelectCharacter).SetButton(PortraitUIAssets.Instance.background).SizeButtonToTexture()
			.SetTooltipProvider(CharacterTooltip)
			.SetAnchoredPositionWithAnchors(new Vector3(0f, -44f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f))
			.SetWidth(64f);
		// Starts clear; Refresh fades it to white while the level-up button is hovered.
		windowHighlight = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(windowBackground, PortraitUIAssets.Instance.levelUpBackground).SetColor(Color.clear).SetAnchoredPositionWithAnchors(new Vector3(0f, 2f), Vector3.zero, Vector3.one);
		windowImage = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(windowBackground, character.portrait.GetTexture(false), true, 0.28f).AddOutline().SetMaterial(ManagerBehavior.Instance.PortraitMaterial)
			.SetRaycastTarget(false)
			.SetAnchoredPositionWithAnchors(new Vector3(0f, -35f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
		// Starts hidden; Refresh shows it while the character can level.
		windowLevelUp = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(windowBackground, null, LevelUp).SetButton(PortraitUIAssets.Instance.levelUp).SizeButtonToTexture()
			.SetAnchoredPositionWithAnchors(new Vector3(0f, 3f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f))
			.SetActive(false)
			.SetTooltipProvider(delegate(UIWindowBehavior popup)
			{
				TextTooltipWindowContents.InstanceTooltip(popup, "Level Up!");
			});
		// The asset depends on whether the pawn is a mage, and the button is tilted 50 degrees.
		windowControl = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(windowBackground, null, Control).SetButton(character.pawn.mage ? PortraitUIAssets.Instance.mage : PortraitUIAssets.Instance.control).SizeButtonToTexture()
			.SetAnchoredPositionWithAnchors(new Vector3(-33f, -13f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f))
			.SetActive(false)
			.SetTooltipProvider(ControlTooltip);
		((Component)windowControl).transform.localRotation = Quaternion.Euler(0f, 0f, 50f);
		// Starts blank; Refresh swaps in the icon of the current command's skill.
		windowAction = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(windowBackground, ManagerBehavior.Instance.BlankTexture).SetTooltipProvider(ActionTooltip)
			.SetAnchoredPositionWithAnchors(new Vector3(-28f, -66f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f))
			.SetWidth(24f)
			.SetHeight(24f);
		UINicerOutline outline = windowAction.GetOutline();
		outline.effectColor = OctoberUtils.WithAlpha(Color.white, 0.5f);
		outline.effectDistance = Vector3.one * 0.5f;
		windowLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(pad, character.GetShortName()).SetFont(ManagerBehavior.Instance.texturina).SetAutoSize(autosize: true, 6, 14)
			.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
			.SetAlignment(TextAlignmentOptions.Center)
			.SetFontStyle(FontStyles.SmallCaps)
			.SetFontColor(CharacterBehavior.GetCharacterColor(character))
			.SetAnchoredPositionWithAnchors(new Vector3(0f, -92f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f))
			.SetWidth(65f);
		statusLayout = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(windowBackground).SetChildAlignment(TextAnchor.MiddleRight).SetAnchoredPositionWithAnchors(new Vector3(-6f, -58f), new Vector2(1f, 1f), new Vector2(1f, 1f))
			.SetPivot(new Vector2(1f, 0.5f));
		// Mages get a mana bar and everyone else gets an esteem bar, so exactly one of manaBar and
		// esteemBar is set. The esteem bar's maximum is 1 because Refresh maps values from [-1, 1]
		// into [0, 1].
		if (character.pawn.mage)
		{
			UIWindowBehavior manaWindow = Manager<UIManager>.Instance.AddWindow(window);
			manaBar = manaWindow.InstanceContents<CharacterStatBarUIWindowContents>();
			manaBar.SetCharacter(character).SetColor(AbilityUIAssets.Instance.manaColor);
		}
		else
		{
			UIWindowBehavior esteemWindow = Manager<UIManager>.Instance.AddWindow(window);
			esteemBar = esteemWindow.InstanceContents<CharacterStatBarUIWindowContents>();
			esteemBar.SetCharacter(character).SetMaxValue(1f);
			esteemBar.SetTooltipProvider(EsteemTooltip);
			esteemBar.background.AddLeftClickHandler(ClickedEsteem);
		}
		UIWindowBehavior healthWindow = Manager<UIManager>.Instance.AddWindow(window);
		healthBar = healthWindow.InstanceContents<CharacterStatBarUIWindowContents>();
		healthBar.SetCharacter(character).SetColor(UIHealthBarBehavior.assets.playerColor).SetShowWhenFull(false);
		healthBar.SetTooltipProvider(HealthTooltip);
		// Fills every element before the first frame is drawn.
		Refresh();
	}

	private void LevelUp()
	{
		Manager<UIManager>.Instance.PushScene<UICharacterLevelUpScene>().SetCharacter(character);
	}

	/// <summary>
	/// If the belongings list is open, the click assigns the character there instead of selecting.
	/// In additive selection it toggles membership. Clicking the only selected character focuses
	/// the camera on them; otherwise the click makes this character the sole selection.
	/// </summary>
	private void SelectCharacter()
	{
		if (Manager<BelongingsManager>.Instance.belongingsList != null)
		{
			Manager<BelongingsManager>.Instance.belongingsList.SetCharacter(character);
		}
		else if (Manager<SelectionManager>.Instance.AddToSelection())
		{
			if (Manager<SelectionManager>.Instance.selected.Contains(character.behavior))
			{
				Manager<SelectionManager>.Instance.DeSelect(character.behavior);
			}
			else
			{
				Manager<SelectionManager>.Instance.Select(character.behavior, addToSelection: true);
			}
		}
		else if (Manager<SelectionManager>.Instance.selected.Count == 1 && Manager<SelectionManager>.Instance.selected.Contains(character.behavior))
		{
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Portraits.DoubleClick");
			Manager<CameraManager>.Instance.FocusOn(character.pos);
		}
		else
		{
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Portraits.Click");
			Manager<SelectionManager>.Instance.Select(character.behavior);
		}
	}

	/// <summary>
	/// Used as an animation setter. It returns windowImage so it has the same callback shape as
	/// windowHighlight.SetColor.
	/// </summary>
	private UIElementBaseBehavior SetOutlineColor(Color color)
	{
		windowImage.GetOutline().effectColor = color;
		return windowImage;
	}

	/// <summary>
	/// Runs every frame from Update, so each step only adjusts state and creates nothing beyond
	/// status icons.
	/// </summary>
	public override void Refresh()
	{
		base.Refresh();
		windowLabel.SetFontColor(CharacterBehavior.GetCharacterColor(character));
		// Shows the attribute icon for the current command's relevant skill. The icon only catches
		// raycasts while it shows something, so a blank icon raises no action tooltip.
		if (windowAction != null)
		{
			Texture texture = null;
			if (character.commands != null && character.commands.command != null)
			{
				string text = character.commands.command.RelevantSkill();
				if (text != null)
				{
					CommandIcon attributeIcon = Manager<CommandManager>.Instance.GetAttributeIcon(text);
					if (attributeIcon != null)
					{
						texture = attributeIcon.icon;
					}
				}
			}
			if (texture != null)
			{
				windowAction.SetTexture(texture);
				windowAction.SetRaycastTarget(true);
			}
			else
			{
				windowAction.SetTexture(ManagerBehavior.Instance.BlankTexture);
				windowAction.SetRaycastTarget(false);
			}
		}
		if (foodNeed != null)
		{
			Color statusColor = Color.clear;
			float throb = 0f;
			// Food thresholds: a value below -0.75 gives a throbbing icon in preferenceColors[0];
			// from -0.75 to -0.25 gives a steady icon in preferenceColors[1]; anything above -0.25
			// removes the icon. For example, -0.5 gives the steady icon.
			if (foodNeed.value < -0.75f)
			{
				statusColor = ManagerBehavior.Instance.preferenceColors[0];
				throb = 2f;
			}
			else if (foodNeed.value <= -0.25f)
			{
				statusColor = ManagerBehavior.Instance.preferenceColors[1];
				throb = 0f;
			}
			// Color.clear serves as the marker for no food problem.
			if (statusColor != Color.clear)
			{
				AddOrUpdateStatusIcon("Food", PortraitUIAssets.Instance.starvingStatus, statusColor, foodNeed, throb, 1000);
			}
			else
			{
				RemoveStatusIcon("Food");
			}
		}
		// Loops backwards because RemoveStatusIcon can shrink the list. Icons tied to a status
		// effect the character no longer has are dropped, and all other icons stay.
		for (int i = statusIcons.Count - 1; i >= 0; i--)
		{
			StatusIcon statusIcon = statusIcons[i];
			UIImageBehavior icon = statusIcon.icon;
			object obj = icon.obj;
			StatusEffectType statusEffectType;
			if ((statusEffectType = obj as StatusEffectType) == null || character.statusEffects.GetEffect(statusEffectType.name) != null)
			{
				// The sine has a period of pi seconds of real time. Mathf.Max clamps the eased
				// value at 0, so icons rest during the negative half of each cycle.
				float pulse = Mathf.Max(EasingFunction.EaseInCubic(0f, 1f, Mathf.Sin(Time.realtimeSinceStartup * 2f)), 0f);
				// A throb strength of 0 keeps the outline white at a distance of 1. Otherwise the
				// outline tints toward badUIColor and widens to as much as 1 + throbStrength,
				// which is 3 for a starving character.
				statusIcon.outline.effectColor = OctoberUtils.WithAlpha(Color.Lerp(Color.white, ManagerBehavior.Instance.badUIColor, pulse * ((!(statusIcon.throbStrength > 0f)) ? 0 : 1)), 0.5f);
				statusIcon.outline.effectDistance = Vector2.one * (1f + pulse * statusIcon.throbStrength);
			}
			else
			{
				RemoveStatusIcon(statusIcon.key);
			}
		}
		// Sorts in descending order, so icons with higher indices come first.
		statusIcons.Sort((StatusIcon a, StatusIcon b) => b.CompareTo(a));
		for (int i = 0; i < statusIcons.Count; i++)
		{
			StatusIcon statusIcon2 = statusIcons[i];
			// Only the first three icons are shown. The rest stay in the list but are hidden, and
			// SetAsLast reorders the visible siblings to match the sorted order.
			if (i >= 3)
			{
				statusIcon2.icon.SetActive(false);
				continue;
			}
			statusIcon2.icon.SetActive(true);
			statusIcon2.icon.SetAsLast();
		}
		if (windowLevelUp != null)
		{
			if (character.canLevel)
			{
				windowLevelUp.SetActive(true);
			}
			else
			{
				windowLevelUp.SetActive(false);
			}
		}
		if (windowControl != null)
		{
			// The control button is hidden until the control flow gate opens, and while any scene
			// is pushed.
			bool showControl = true;
			if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Control"))
			{
				showControl = false;
			}
			else if (Manager<UIManager>.Instance.sceneStack.Count > 0)
			{
				showControl = false;
			}
			if (showControl)
			{
				bool controllable = character.controllableAlly;
				// The player kingdom's ruler counts as controllable even without being a
				// controllable ally.
				if (Manager<KingdomManager>.Instance.playerKingdom != null && Manager<KingdomManager>.Instance.playerKingdom.ruler == character.pawn)
				{
					controllable = true;
				}
				if (controllable)
				{
					// The button is usable when the character can be controlled now, and shows as
					// activated while the camera follows this character in third person.
					windowControl.SetUsable(character.CanControl());
					windowControl.SetActivated(Manager<CameraManager>.Instance.thirdPersonTarget == character).SetActive(true);
				}
				else
				{
					windowControl.SetActive(false);
				}
			}
			else
			{
				windowControl.SetActive(false);
			}
		}
		if (windowBackground != null)
		{
			bool isSelected = Manager<SelectionManager>.Instance.selected.Contains(character.charBeh);
			windowBackground.SetActivated(isSelected);
			// New animations are queued only while none are running. Refresh runs every frame, so
			// without this check a new 0.1-second animation would stack on every frame. Each
			// animation starts at the current end of the queue.
			if (!window.anims.hasAnimations)
			{
				using (window.anims.Batch())
				{
					if (windowLevelUp.hovering)
					{
						if (windowHighlight.image.color != Color.white)
						{
							window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.1f, windowHighlight.SetColor, windowHighlight.image.color, Color.white);
						}
					}
					else if (windowHighlight.image.color != Color.clear)
					{
						window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.1f, windowHighlight.SetColor, windowHighlight.image.color, Color.clear);
					}
					// A selected portrait fades its outline to yellow; otherwise the outline eases
					// back to the default outline color.
					if (isSelected)
					{
						if (windowImage.GetOutline().effectColor != Color.yellow)
						{
							window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.1f, SetOutlineColor, windowImage.GetOutline().effectColor, Color.yellow);
						}
					}
					else if (windowImage.GetOutline().effectColor != ManagerBehavior.Instance.outlineColor)
					{
						window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.1f, SetOutlineColor, windowImage.GetOutline().effectColor, ManagerBehavior.Instance.outlineColor, EasingFunction.Ease.EaseInQuint);
					}
				}
			}
		}
		if (esteemBar != null)
		{
			// Opinion of the ruler in [-1, 1] becomes (v + 1) * 0.5, so -0.5 fills the bar to
			// 0.25. Title types with a value of 1 or 2 use obedience the same way. Types below 1
			// keep the bar's previous value and color.
			if ((int)character.pawn.title.type >= 3)
			{
				esteemBar.SetValue((character.pawn.GetOpinionValue(character.pawn.title.kingdom.ruler) + 1f) * 0.5f);
				esteemBar.SetColor(ManagerBehavior.Instance.playerOpinionColor);
			}
			else if ((int)character.pawn.title.type >= 1)
			{
				esteemBar.SetValue((character.pawn.obedience.GetValue() + 1f) * 0.5f);
				esteemBar.SetColor(ManagerBehavior.Instance.playerObedienceColor);
			}
			// Hidden until the esteem flow gate opens, and once the character is dead.
			esteemBar.SetHidden(!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Esteem") || character.dead);
			esteemBar.Refresh();
		}
		if (manaBar != null)
		{
			// Mana is always measured against a fixed maximum of 100.
			manaBar.SetValue(character.stats.GetStatValue("Mana"));
			manaBar.SetMaxValue(100f);
			manaBar.SetHidden(character.dead);
			manaBar.Refresh();
		}
		if (healthBar != null)
		{
			healthBar.SetValue(character.stats.GetStatValue("Health"));
			healthBar.SetMaxValue(character.stats.GetStatValue("MaxHealth"));
			healthBar.SetHidden(character.dead);
			healthBar.Refresh();
		}
	}

	/// <summary>
	/// Refreshes every frame so the card tracks the character live.
	/// </summary>
	protected override void Update()
	{
		base.Update();
		Refresh();
	}
}
