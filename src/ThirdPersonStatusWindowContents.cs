/*
 * Shows mana, stamina and health bars for a character inside a transparent window. Start creates
 * each bar as a child window, styles it, binds the character and then calls Refresh. Update calls
 * Refresh every frame to push the current values and text into the bars. SetCharacter rebinds bars
 * that already exist; the bars are null until Start has run, so every use is guarded. The mana bar
 * is hidden for characters whose pawn is not a mage.
 */
using UnityEngine;

public class ThirdPersonStatusWindowContents : UIWindowContents
{
	protected CharacterStatBarUIWindowContents manaBar;

	protected CharacterStatBarUIWindowContents staminaBar;

	protected CharacterStatBarUIWindowContents healthBar;

	private Character character;

	public void SetCharacter(Character character)
	{
		this.character = character;
		if (manaBar != null)
		{
			// This reads character.pawn, so the character passed in must not be null.
			manaBar.SetCharacter(character).SetHidden(!character.pawn.mage);
		}
		if (staminaBar != null)
		{
			staminaBar.SetCharacter(character);
		}
		if (healthBar != null)
		{
			healthBar.SetCharacter(character);
		}
	}

	protected override void Start()
	{
		base.Start();
		// The window's color is Color.clear and its only padding is 8 along the bottom.
		window.SetColor(Color.clear).SetPadding(new RectOffset(0, 0, 0, 8)).SetSpacing(4f)
			.SetRaycastTarget(false);
		UIWindowBehavior uIWindowBehavior = Manager<UIManager>.Instance.AddWindow(window);
		manaBar = uIWindowBehavior.InstanceContents<CharacterStatBarUIWindowContents>();
		manaBar.background.SetColor(Color.black);
		manaBar.background.SetSprite(Manager<UIManager>.Instance.sharedAssets.buttonBackground);
		manaBar.foreground.SetSprite(Manager<UIManager>.Instance.sharedAssets.container);
		manaBar.SetColor(AbilityUIAssets.Instance.largeManaColor).SetFontColor(Color.white);
		// Start binds and reads the character field here, so SetCharacter must have set a
		// character before Start runs.
		manaBar.SetCharacter(character).SetHidden(!character.pawn.mage);
		manaBar.SetWidth(192f);
		manaBar.SetHeight(24f);
		UIWindowBehavior uIWindowBehavior2 = Manager<UIManager>.Instance.AddWindow(window);
		staminaBar = uIWindowBehavior2.InstanceContents<CharacterStatBarUIWindowContents>();
		staminaBar.background.SetColor(Color.black);
		staminaBar.background.SetSprite(Manager<UIManager>.Instance.sharedAssets.buttonBackground);
		staminaBar.foreground.SetSprite(Manager<UIManager>.Instance.sharedAssets.container);
		staminaBar.SetColor(AbilityUIAssets.Instance.largeStaminaColor).SetFontColor(Color.white);
		staminaBar.SetCharacter(character);
		staminaBar.SetWidth(192f);
		staminaBar.SetHeight(24f);
		UIWindowBehavior uIWindowBehavior3 = Manager<UIManager>.Instance.AddWindow(window);
		healthBar = uIWindowBehavior3.InstanceContents<CharacterStatBarUIWindowContents>();
		healthBar.background.SetColor(Color.black);
		healthBar.background.SetSprite(Manager<UIManager>.Instance.sharedAssets.buttonBackground);
		healthBar.foreground.SetSprite(Manager<UIManager>.Instance.sharedAssets.container);
		healthBar.SetColor(UIHealthBarBehavior.assets.largePlayerColor).SetFontColor(Color.white);
		healthBar.SetCharacter(character);
		healthBar.SetWidth(192f);
		healthBar.SetHeight(24f);
		Refresh();
	}

	public override void Refresh()
	{
		base.Refresh();
		if (manaBar != null)
		{
			// Mana and stamina use a fixed maximum of 100. The text is rounded down, so 37.9 shows
			// as "Mana: 37 / 100". The text turns to the bad color only at exactly 0.
			float statValue = character.stats.GetStatValue("Mana");
			manaBar.SetValue(statValue);
			manaBar.SetMaxValue(100f);
			manaBar.SetText("Mana: " + Mathf.FloorToInt(statValue) + " / 100");
			manaBar.SetFontColor((!(statValue == 0f)) ? Color.white : ManagerBehavior.Instance.badUIColor);
			manaBar.Refresh();
		}
		if (staminaBar != null)
		{
			// Same layout as mana: fixed maximum of 100, value rounded down, and bad color only at
			// exactly zero.
			float statValue2 = character.stats.GetStatValue("Stamina");
			staminaBar.SetValue(statValue2);
			staminaBar.SetMaxValue(100f);
			staminaBar.SetText("Stamina: " + Mathf.FloorToInt(statValue2) + " / 100");
			staminaBar.SetFontColor((!(statValue2 == 0f)) ? Color.white : ManagerBehavior.Instance.badUIColor);
			staminaBar.Refresh();
		}
		if (healthBar != null)
		{
			// Health uses the MaxHealth stat as its maximum instead of a fixed one.
			float statValue3 = character.stats.GetStatValue("Health");
			float statValue4 = character.stats.GetStatValue("MaxHealth");
			healthBar.SetValue(statValue3);
			healthBar.SetMaxValue(statValue4);
			// Health is rounded up, so 0.2 health still shows as 1.
			healthBar.SetText("Health: " + Mathf.CeilToInt(statValue3) + " / " + Mathf.CeilToInt(statValue4));
			healthBar.Refresh();
		}
	}

	protected override void Update()
	{
		base.Update();
		Refresh();
	}
}
