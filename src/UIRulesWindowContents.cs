/*
 * A rules window that shows a bold title, lets each Rule build its own controls, and adds a Close
 * button. The title and rules must be set before Start, which reads both. Instance points to this
 * window from Start until OnDisable. Refresh asks every rule to refresh its controls, then
 * refreshes the item manager's food list when there is one.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Used as a dictionary key. The default struct equality compares the rule and name fields, so two
/// keys built from the same rule and name match.
/// </summary>
public struct RuleControlName
{
	public Rule rule;
	public string name;

	public RuleControlName(Rule rule, string name)
	{
		this.rule = rule;
		this.name = name;
	}
}
public class UIRulesWindowContents : UIWindowContents
{
	public static UIRulesWindowContents Instance
	{
		get;
		private set;
	}
	public string title
	{
		get;
		private set;
	}
	public void SetTitle(string title)
	{
		this.title = title;
	}
	public Rules rules
	{
		get;
		private set;
	}
	public void SetRules(Rules rules)
	{
		this.rules = rules;
	}
	public Dictionary<RuleControlName, UIElementBehavior> ruleControls = new Dictionary<RuleControlName, UIElementBehavior>();
	/// <summary>
	/// Registering the same rule and name again replaces the earlier control.
	/// </summary>
	public void AddRuleControl(Rule rule, string name, UIElementBehavior control)
	{
		RuleControlName ctrlname = new RuleControlName(rule, name);
		ruleControls[ctrlname] = control;
	}
	/// <summary>
	/// Returns null both when no control is registered and when the stored control is not a T.
	/// </summary>
	public T GetRuleControl<T>(Rule rule, string name) where T : UIElementBehavior
	{
		RuleControlName ctrlname = new RuleControlName(rule, name);
		if (ruleControls.TryGetValue(ctrlname, out UIElementBehavior control))
		{
			return control as T;
		}
		return default;
	}

	protected override void Start()
	{
		base.Start();

		Instance = this;

		window.SetChildAlignment(TextAnchor.MiddleRight);
		window.SetSpacing(4f);

		Manager<UIManager>.Instance.AddLabel(window, title + " Rules", false).SetFontStyle(FontStyles.Bold).SetFontSize(20).SetAlignment(TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(300).SetHeight(30);

		foreach (Rule rule in rules.rules)
		{
			rule.BuildUI();
		}

		UILayoutBehavior horiz = Manager<UIManager>.Instance.AddHorizontalGroup(window);
		Manager<UIManager>.Instance.AddButton(horiz, "Close", window.Close).SetWidth(100);
	}

	protected override void OnDisable()
	{
		Instance = null;

		base.OnDisable();
	}

	public override void Refresh()
	{
		base.Refresh();

		foreach (Rule rule in rules.rules)
		{
			rule.RefreshUI();
		}

		if (Manager<ItemManager>.Instance.foodList != null)
		{
			Manager<ItemManager>.Instance.foodList.Refresh();
		}
	}
}
