/*
 * Builds a popup that lets a character pick one ability from a list. SetupChoices must run before
 * Start, because Start reads the stored character, choices and callback to build one clickable
 * icon per choice. Clicking an icon adds that ability type to the character and then runs the
 * completion callback. The reroll button runs the callback without adding anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class UIAbilityChoicePopupWindowContents : UIWindowContents
{
	protected override void Start()
	{
		base.Start();

		window.SetChildAlignment(TextAnchor.UpperCenter)
				.SetPadding(new RectOffset(0, 0, 8, 8))
				.SetSpacing(4);

		textLabel = (UILabelBehavior)
		Manager<UIManager>.Instance.AddLabel(window, "Choose an ability for " + UIManager.CharacterLink(character) + "!")
				.SetAlignment(TMPro.TextAlignmentOptions.Center)
				.SetWidth(400)
		;

		UILayoutBehavior grid = Manager<UIManager>.Instance.AddHorizontalGroup(window)
				.SetSpacing(16)
		;

		for (int i = 0; i < choices.Count; i++)
		{
			UIAbilityIcon icon = Manager<UIManager>.Instance.AddAbilityIcon(grid);
			AbilityType ability = choices[i];

			// Only active-activation abilities are marked usable. Every icon is shown active with
			// a full cooldown bar so that it renders as ready.
			icon.SetPassive((ability.activation is PassiveAbilityActivationType));
			icon.SetIconTexture(ability.icon);
			icon.SetObject(ability);
			// Falls back to the blank texture when the ability has no modifier icon.
			icon.SetModifierTexture(ability.modifierIcon != null ? ability.modifierIcon : ManagerBehavior.Instance.BlankTexture);

			icon.SetAbilityActive(true);
			icon.SetCooldownProgress(1);
			icon.SetUsable(ability.activation is ActiveAbilityActivationType);

			icon.SetTooltipProvider(new UIElementBehaviorTooltipProvider((popup) =>
			{
				TextTooltipWindowContents.InstanceTooltip(popup, ability.name + " Ability");
			}));

			abilityIcons.Add(icon);

			// The lambda captures this iteration's icon, so each click reports its own icon.
			icon.AddLeftClickHandler(() =>
			{
				AbilityChosen(icon);
			});
		}

		rerollNextLevel = Manager<UIManager>.Instance.AddButton(window, "Reroll at next Level", () => 
		{
			choiceComplete();
		});
	}

	public List<UIAbilityIcon> abilityIcons = new List<UIAbilityIcon>();

	private UILabelBehavior textLabel;
	public UIButtonBehavior rerollNextLevel;

	private List<AbilityType> choices;
	private Character character;
	private Action choiceComplete;

	/// <summary>
	/// Reads the ability back from the object that Start stored on the icon with SetObject.
	/// </summary>
	private void AbilityChosen(UIAbilityIcon icon)
	{
		character.abilities.AddAbilityOfType(icon.obj as AbilityType);
		choiceComplete();
	}

	public void SetupChoices(Character character, List<AbilityType> choices, Action choiceComplete)
	{
		this.character = character;
		this.choices = choices;
		this.choiceComplete = choiceComplete;
	}
}
