/*
 * Builds the editor rows for a production job's rule: a type button that opens a popup to switch
 * between quantity, infinite and maintain rules, plus inputs for each type. SetRule and
 * SetJobDetails must be called before ChoseType or Refresh runs, because both dereference these.
 * Switching type builds a new rule on the same command, carries the count and minimum value
 * between quantity and maintain rules, installs the new rule and has the job details rebuild the
 * editor. Each edit handler writes to the rule, calls DirtyBlocked on its command and then
 * Refresh, so the inputs show the stored value.
 */
using UnityEngine;
using TMPro;
using System.Linq;
using System;
using System.Globalization;

public class UIWorkbenchJobRuleWindowContents : UIWindowContents {
	/// <summary>
	/// Read once in the base Awake as the button label; virtual dispatch still returns the subclass
	/// text there.
	/// </summary>
	public virtual string caption {
		get {
			return "None";
		}
	}

	public UIProductionJobDetailsWindowContents jobDetails { get; private set; }
	public void SetJobDetails(UIProductionJobDetailsWindowContents jobDetails) {
		this.jobDetails = jobDetails;
	}

	public UILayoutBehavior ruleLayout { get; private set; }
	public UIButtonBehavior ruleButton { get; private set; }

	public ProductionRule rule { get; private set; }
	public void SetRule(ProductionRule rule) {
		this.rule = rule;
	}

	private void ChooseType() {
		var chooseMenu = Manager<UIManager>.Instance.AddPopupWindow(true, false);
		var popup = chooseMenu.InstanceContents<UISelectionPopupWindowContents>();
		popup.AddOption("Quantity", typeof(QuantityProductionRule));
		popup.AddOption("Infinite", typeof(InfiniteProductionRule));
		popup.AddOption("Maintain", typeof(MaintainProductionRule));

		popup.AddCallback(ChoseType);
	}

	/// <summary>
	/// Picking the current type does nothing. The new rule is created by reflection with the
	/// existing command as its only constructor argument, so every listed rule type needs such a
	/// constructor.
	/// </summary>
	private void ChoseType(string caption, object obj) {
		if (obj is Type newType && newType != rule.GetType()) {
			ProductionRule newRule = Activator.CreateInstance(newType, rule.command) as ProductionRule;
			
			// Quantity and maintain rules carry their count into each other (remaining becomes
			// minimum and back), together with minValue. Nothing is copied when switching to or
			// from an infinite rule.
			if (newRule is MaintainProductionRule maintainRule) {
				if (rule is QuantityProductionRule quantityRule) {
					maintainRule.SetMinimum(quantityRule.remaining);
					maintainRule.SetMinValue(quantityRule.minValue);
				}
			} else if (newRule is QuantityProductionRule quantityRule) {
				if (rule is MaintainProductionRule oldMaintainRule) {
					quantityRule.SetRemaining(oldMaintainRule.minimum);
					quantityRule.SetMinValue(oldMaintainRule.minValue);
				}
			}

			// The command takes the new rule before RebuildRule runs, so the rebuilt editor sees
			// the new type.
			rule.command.SetRule(newRule);
			jobDetails.RebuildRule();
			rule.command.DirtyBlocked();
		}
	}

	protected override void Awake() {
		base.Awake();
		
		((UIWindowBehavior)window.SetPadding(new RectOffset()).SetSpacing(0)).SetColor(Color.clear);

		ruleLayout = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.MiddleLeft);
		ruleButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(ruleLayout, caption, ChooseType).SetWidth(120);
	}
}

public class UIQuantityWorkbenchJobRuleWindowContents : UIWorkbenchJobRuleWindowContents {
	private UIInputBoxBehavior remainingInput;
	private UIIconButtonBehavior remainingMinusButton;
	private UIIconButtonBehavior remainingPlusButton;

	private UILayoutBehavior minValueLayout;
	private UILabelBehavior minValueLabel;
	private UIInputBoxBehavior minValueInput;
	private UIIconButtonBehavior minValueMinusButton;
	private UIIconButtonBehavior minValuePlusButton;

	public override string caption {
		get {
			return "Quantity: ";
		}
	}

	public QuantityProductionRule quantityRule {
		get {
			return this.rule as QuantityProductionRule;
		}
	}

	/// <summary>
	/// Text that does not parse as an invariant-culture integer is ignored; parsed values below 1
	/// are raised to 1.
	/// </summary>
	private void RemainingEdited(string value) {
		if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int count)) {
			quantityRule.SetRemaining(Mathf.Max(count, 1));
			quantityRule.command.DirtyBlocked();
			Refresh();
		}
	}

	/// <summary>
	/// With a recipe, steps down by one yield but never below one yield: with yield 3, remaining 10
	/// gives 7 and remaining 4 gives 3. Without a recipe, steps by 1 with a floor of 1.
	/// </summary>
	private void MinusRemaining() {
		if (quantityRule.command.recipe != null) {
			quantityRule.SetRemaining(Mathf.Max(quantityRule.remaining - quantityRule.command.recipe.yield, quantityRule.command.recipe.yield));
		} else {
			quantityRule.SetRemaining(Mathf.Max(quantityRule.remaining - 1, 1));
		}
		quantityRule.command.DirtyBlocked();
		Refresh();
	}

	/// <summary>
	/// With a recipe, moves to the next multiple of the yield above the current count, using
	/// integer division: with yield 3, remaining 7 gives (2+1)*3 = 9, and 9 gives 12.
	/// </summary>
	private void PlusRemaining() {
		if (quantityRule.command.recipe != null) {
			quantityRule.SetRemaining(((quantityRule.remaining / quantityRule.command.recipe.yield) + 1) * quantityRule.command.recipe.yield);
		} else {
			quantityRule.SetRemaining(quantityRule.remaining + 1);
		}
		quantityRule.command.DirtyBlocked();
		Refresh();
	}

	/// <summary>
	/// Any parsed integer, negatives included, is passed to SetMinValue with no clamp applied here.
	/// </summary>
	private void MinValueEdited(string value) {
		if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int count)) {
			quantityRule.SetMinValue(count);
			quantityRule.command.DirtyBlocked();
			Refresh();
		}
	}

	/// <summary>
	/// Steps of 1 with no bound here, like PlusMinValue.
	/// </summary>
	private void MinusMinValue() {
		quantityRule.SetMinValue(quantityRule.minValue - 1);
		quantityRule.command.DirtyBlocked();
		Refresh();
	}

	private void PlusMinValue() {
		quantityRule.SetMinValue(quantityRule.minValue + 1);
		quantityRule.command.DirtyBlocked();
		Refresh();
	}

	protected override void Awake() {
		base.Awake();

		remainingInput = (UIInputBoxBehavior)Manager<UIManager>.Instance.AddInputBox(ruleLayout, "").SetWidth(70);
		remainingInput.AddEndEditHandler(RemainingEdited);
		// Each button fires on click and again through its held handler, so holding it keeps
		// stepping.
		remainingMinusButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(ruleLayout, MinusRemaining).SetIcon(ManagerBehavior.Instance.minusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(MinusRemaining);
		remainingPlusButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(ruleLayout, PlusRemaining).SetIcon(ManagerBehavior.Instance.plusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(PlusRemaining);

		// Kept in its own group under the window, so Refresh can show or hide the minimum-value
		// row as a whole.
		minValueLayout = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.MiddleLeft);
		minValueLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(minValueLayout, "With Value:").SetWidth(120);
		minValueInput = (UIInputBoxBehavior)Manager<UIManager>.Instance.AddInputBox(minValueLayout, "").SetWidth(70);
		minValueInput.AddEndEditHandler(MinValueEdited);
		minValueMinusButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(minValueLayout, MinusMinValue).SetIcon(ManagerBehavior.Instance.minusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(MinusMinValue);
		minValuePlusButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(minValueLayout, PlusMinValue).SetIcon(ManagerBehavior.Instance.plusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(PlusMinValue);
	}

	/// <summary>
	/// Overwrites the inputs from the rule on every call, which replaces text that failed to parse.
	/// The minimum-value row shows only when the recipe produces an InstancedItemType that has a
	/// Value stat.
	/// </summary>
	public override void Refresh() {
		base.Refresh();

		remainingInput.SetText(quantityRule.remaining.ToString());

		if (quantityRule.command.recipe != null && quantityRule.command.recipe.type is InstancedItemType itemType) {
			if (itemType.GetStat("Value").HasValue) {
				minValueLayout.SetActive(true);
				minValueInput.SetText(quantityRule.minValue.ToString());
			} else {
				minValueLayout.SetActive(false);
			}
		} else {
			minValueLayout.SetActive(false);
		}
	}
}

/// <summary>
/// Infinite rules have no settings, so only the inherited type button is built.
/// </summary>
public class UIInfiniteWorkbenchJobRuleWindowContents : UIWorkbenchJobRuleWindowContents {
	public override string caption {
		get {
			return "Infinite";
		}
	}

	public InfiniteProductionRule infiniteRule {
		get {
			return this.rule as InfiniteProductionRule;
		}
	}
}

public class UIMaintainWorkbenchJobRuleWindowContents : UIWorkbenchJobRuleWindowContents {
	private UIInputBoxBehavior minimumInput;
	private UIIconButtonBehavior minimumMinusButton;
	private UIIconButtonBehavior minimumPlus;

	private UILayoutBehavior minValueLayout;
	private UILabelBehavior minValueLabel;
	private UIInputBoxBehavior minValueInput;
	private UIIconButtonBehavior minValueMinusButton;
	private UIIconButtonBehavior minValuePlusButton;

	public override string caption {
		get {
			return "Maintain:";
		}
	}

	public MaintainProductionRule maintainRule {
		get {
			return this.rule as MaintainProductionRule;
		}
	}

	/// <summary>
	/// Steps down by one yield, but the floor is 1 rather than one yield as in the quantity editor:
	/// with yield 5, minimum 3 gives 1.
	/// </summary>
	private void MinusMinimum() {
		if (maintainRule.command.recipe != null) {
			maintainRule.SetMinimum(Mathf.Max(maintainRule.minimum - maintainRule.command.recipe.yield, 1));
		} else {
			maintainRule.SetMinimum(Mathf.Max(maintainRule.minimum - 1, 1));
		}
		maintainRule.command.DirtyBlocked();
		Refresh();
	}

	/// <summary>
	/// Rounds up to the next multiple of the yield, as PlusRemaining does: with yield 4, minimum 5
	/// gives (1+1)*4 = 8.
	/// </summary>
	private void PlusMinimum() {
		if (maintainRule.command.recipe != null) {
			maintainRule.SetMinimum(((maintainRule.minimum / maintainRule.command.recipe.yield) + 1) * maintainRule.command.recipe.yield);
		} else {
			maintainRule.SetMinimum(maintainRule.minimum + 1);
		}
		maintainRule.command.DirtyBlocked();
		Refresh();
	}

	/// <summary>
	/// Typed values are floored at 0, so a typed minimum can be lower than the minus button allows.
	/// </summary>
	private void MinimumEdited(string value) {
		if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int count)) {
			maintainRule.SetMinimum(Mathf.Max(count, 0));
			maintainRule.command.DirtyBlocked();
			Refresh();
		}
	}

	private void MinValueEdited(string value) {
		if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int count)) {
			maintainRule.SetMinValue(count);
			maintainRule.command.DirtyBlocked();
			Refresh();
		}
	}

	private void MinusMinValue() {
		maintainRule.SetMinValue(maintainRule.minValue - 1);
		maintainRule.command.DirtyBlocked();
		Refresh();
	}

	private void PlusMinValue() {
		maintainRule.SetMinValue(maintainRule.minValue + 1);
		maintainRule.command.DirtyBlocked();
		Refresh();
	}

	protected override void Awake() {
		base.Awake();

		minimumInput = (UIInputBoxBehavior)Manager<UIManager>.Instance.AddInputBox(ruleLayout, "").SetWidth(70);
		minimumInput.AddEndEditHandler(MinimumEdited);
		minimumMinusButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(ruleLayout, MinusMinimum).SetIcon(ManagerBehavior.Instance.minusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(MinusMinimum);
		minimumPlus = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(ruleLayout, PlusMinimum).SetIcon(ManagerBehavior.Instance.plusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(PlusMinimum);

		minValueLayout = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.MiddleLeft);
		minValueLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(minValueLayout, "With Value:").SetWidth(120);
		minValueInput = (UIInputBoxBehavior)Manager<UIManager>.Instance.AddInputBox(minValueLayout, "").SetWidth(70);
		minValueInput.AddEndEditHandler(MinValueEdited);
		minValueMinusButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(minValueLayout, MinusMinValue).SetIcon(ManagerBehavior.Instance.minusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(MinusMinValue);
		minValuePlusButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(minValueLayout, PlusMinValue).SetIcon(ManagerBehavior.Instance.plusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(PlusMinValue);
	}

	/// <summary>
	/// Uses the same rule as the quantity editor for showing the minimum-value row.
	/// </summary>
	public override void Refresh() {
		base.Refresh();

		minimumInput.SetText(maintainRule.minimum.ToString());

		if (maintainRule.command.recipe != null && maintainRule.command.recipe.type is InstancedItemType itemType) {
			if (itemType.GetStat("Value").HasValue) {
				minValueLayout.SetActive(true);
				minValueInput.SetText(maintainRule.minValue.ToString());
			} else {
				minValueLayout.SetActive(false);
			}
		} else {
			minValueLayout.SetActive(false);
		}
	}
}
