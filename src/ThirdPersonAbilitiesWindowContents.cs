/*
 * Shows a row of nine ability icons for the character being controlled. Refresh puts the
 * character's active abilities into the slots in list order and blanks the rest. Update calls
 * Refresh every frame, so targets and key names stay current. For an active ability that can
 * activate and uses a selected target type, DisplayAbility passes the camera's third-person
 * control target as the target if that target is valid. Otherwise it passes the character itself,
 * when the target type falls back to self.
 */
using UnityEngine;

public class ThirdPersonAbilitiesWindowContents : UIWindowContents
{
	private const int DisplayedAbilityIcons = 9;

	private Character character;

	private UIAbilityIcon[] abilityIcons;

	public void SetCharacter(Character character)
	{
		this.character = character;
		Refresh();
	}

	private void DisplayAbility(int disp, int entry)
	{
		Actor targeted = null;
		// disp is the icon slot and entry is the index into the character's ability list; the two
		// differ whenever non-active abilities are skipped.
		Ability ability = character.abilities.abilities[entry];
		if (ability.activation is ActiveAbilityActivation && ability.activation.CanActivate() && ability.type.targetType is SelectedAbilityTargetType selectedAbilityTargetType)
		{
			if (selectedAbilityTargetType.TargetIsValid(Manager<CameraManager>.Instance.thirdPersonControlTarget))
			{
				targeted = Manager<CameraManager>.Instance.thirdPersonControlTarget;
			}
			else if (selectedAbilityTargetType is SelectedCharacterAbilityTargetType { selfIfNoTarget: not false })
			{
				targeted = character;
			}
		}
		// The binding key is built from the one-based slot number, so slot 0 looks up the
		// "...Ability1" binding.
		string text = Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Controlling.Ability" + (disp + 1), false, false);
		abilityIcons[disp].SetAbility(ability, targeted, text);
	}

	private void DisplayBlankAbility(int disp)
	{
		abilityIcons[disp].SetAbility(null, null, null);
	}

	protected override void Start()
	{
		base.Start();
		UILayoutBehavior uILayoutBehavior = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.LowerCenter);
		abilityIcons = new UIAbilityIcon[9];
		for (int i = 0; i < 9; i++)
		{
			abilityIcons[i] = (UIAbilityIcon)(object)Manager<UIManager>.Instance.AddAbilityIcon(uILayoutBehavior, ManagerBehavior.Instance.BlankTexture, null).SetHeight(48f).SetWidth(48f);
		}
		Refresh();
	}

	public override void Refresh()
	{
		base.Refresh();
		// SetCharacter may call Refresh before Start has created the icons, so Refresh does
		// nothing until then.
		if (abilityIcons == null)
		{
			return;
		}
		int num = 0;
		if (character != null)
		{
			for (int i = 0; i < character.abilities.abilities.Count && num < DisplayedAbilityIcons; i++)
			{
				if (character.abilities.abilities[i].activation is ActiveAbilityActivation)
				{
					// Only active abilities take slots, up to the 9 icons in the array.
					DisplayAbility(num++, i);
				}
			}
		}
		// Fills the remaining slots with blanks. For example, four active abilities leave slots 4
		// to 8 blank.
		while (num < 9)
		{
			DisplayBlankAbility(num);
			num++;
		}
	}

	protected override void Update()
	{
		base.Update();
		Refresh();
	}
}
