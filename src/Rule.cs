/*
 * Defines rules that gate an action. A Rules value is either flatly disallowed, or allowed unless
 * one of its enabled Rule entries rejects the context. Each Rule builds a row in the rules window
 * with an enable toggle. TimeframeRule adds from and to hour buttons that cycle the hours and
 * refresh the window.
 */
using System.Collections.Generic;

public abstract class Rule
{
    public bool enabled { get; private set; } = true;

    public abstract bool IsAllowed(OctScriptContext condition);

    public abstract void BuildUI();

    public abstract void RefreshUI();

    public Rule() { }

    public Rule(OctSaveInitializer initializer) { }

    private void ToggleEnabled(UIToggleBehavior.Value value)
    {
        // Any toggle value other than On disables the rule. The whole rules window is then
        // refreshed so its controls follow the new state.
        enabled = value == UIToggleBehavior.Value.On;
        UIRulesWindowContents.Instance.Refresh();
    }

    public UILayoutBehavior AddRuleRow(string caption)
    {
        var row = Manager<UIManager>.Instance.AddLabeledRow(UIRulesWindowContents.Instance.window, caption).SetSpacing(8);
        var toggle = Manager<UIManager>.Instance.AddToggle(row, ToggleEnabled).SetValue(enabled);
        UIRulesWindowContents.Instance.AddRuleControl(this, "enabled", toggle);
        // Moves the toggle ahead of the row's other elements.
        toggle.SetAsFirst();
        return row;
    }
}
public class TimeframeRule : Rule
{
    public int fromHour { get; private set; } = 0;

    public int toHour { get; private set; } = 0;

    public TimeframeRule() { }

    public TimeframeRule(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Allows hours from fromHour up to but not including toHour, wrapping past midnight when
    /// toHour is not after fromHour. With 22 to 6, hours 23 and 3 pass and 12 fails; with 9 to 17,
    /// hour 12 passes. Equal hours, such as the default 0 and 0, allow every hour.
    /// </summary>
    public override bool IsAllowed(OctScriptContext condition)
    {
        if (Manager<TimeManager>.Instance.hour >= fromHour)
        {
            return toHour <= fromHour || Manager<TimeManager>.Instance.hour < toHour;
        }
        return toHour <= fromHour && Manager<TimeManager>.Instance.hour < toHour;
    }

    private void CycleFromUp()
    {
        // Keeps the two hours from becoming equal. With fromHour 5 and toHour 6, toHour moves to 7
        // before fromHour becomes 6. With 23 and 0, toHour wraps to 1 and fromHour to 0.
        if (toHour == (fromHour + 1) % 24)
        {
            toHour = fromHour + 2;
            if (toHour > 23)
            {
                toHour -= 24;
            }
        }
        fromHour += 1;
        if (fromHour > 23)
        {
            fromHour = 0;
        }
        UIRulesWindowContents.Instance?.Refresh();
    }

    private void CycleFromDown()
    {
        fromHour -= 1;
        if (fromHour < 0)
        {
            fromHour = 23;
        }
        UIRulesWindowContents.Instance?.Refresh();
    }

    private void CycleToUp()
    {
        toHour += 1;
        if (toHour > 23)
        {
            toHour = 0;
        }
        UIRulesWindowContents.Instance?.Refresh();
    }

    /// <summary>
    /// Mirrors CycleFromUp: when lowering toHour would make the hours equal, fromHour is moved back
    /// by one before toHour decreases.
    /// </summary>
    private void CycleToDown()
    {
        if (fromHour == (toHour + 23) % 24)
        {
            fromHour = toHour - 2;
            if (fromHour < 0)
            {
                fromHour += 24;
            }
        }
        toHour -= 1;
        if (toHour < 0)
        {
            toHour = 23;
        }
        UIRulesWindowContents.Instance?.Refresh();
    }

    public override void BuildUI()
    {
        var row = AddRuleRow("Hours");
        Manager<UIManager>.Instance.AddLabel(row, "From:").SetWidth(50);
        // Left click lowers the hour and right click raises it; the buttons are unusable while the
        // rule is disabled.
        var from = Manager<UIManager>.Instance.AddButton(row, fromHour.ToString(), null)
            .SetUsable(enabled)
            .AddLeftClickHandler(CycleFromDown)
            .AddRightClickHandler(CycleFromUp)
            .SetWidth(30);
        UIRulesWindowContents.Instance.AddRuleControl(this, "from", from);
        Manager<UIManager>.Instance.AddLabel(row, "To:").SetWidth(50);
        var to = Manager<UIManager>.Instance.AddButton(row, toHour.ToString(), null)
            .SetUsable(enabled)
            .AddLeftClickHandler(CycleToDown)
            .AddRightClickHandler(CycleToUp)
            .SetWidth(30);
        UIRulesWindowContents.Instance.AddRuleControl(this, "to", to);
    }

    public override void RefreshUI()
    {
        if (UIRulesWindowContents.Instance != null)
        {
            if (UIRulesWindowContents.Instance.GetRuleControl<UIButtonBehavior>(this, "from") is UIButtonBehavior from)
            {
                from.SetUsable(enabled).SetText(fromHour.ToString());
            }

            if (UIRulesWindowContents.Instance.GetRuleControl<UIButtonBehavior>(this, "to") is UIButtonBehavior to)
            {
                to.SetUsable(enabled).SetText(toHour.ToString());
            }
        }
    }

    /// <summary>
    /// A disabled rule yields null, so Rules.ToString leaves it out.
    /// </summary>
    public override string ToString() => enabled ? $"From {fromHour} To {toHour}" : null;
}
public struct Rules
{
    /// <summary>
    /// Neither preset carries a rule list.
    /// </summary>
    public static Rules Allowed = new Rules(true);

    public static Rules Disallowed = new Rules(false);

    public bool allowed;

    public List<Rule> rules { get; private set; }

    public Rules(bool allowed, OctDatList rulesDef = null)
    {
        this.allowed = allowed;
        // The list is null when there is no definition or its value is not a rule list; IsAllowed
        // then checks only the allowed flag.
        rules = rulesDef?.GetValue(typeof(List<Rule>), null) as List<Rule>;
    }

    public bool IsAllowed(OctScriptContext context = null)
    {
        if (!allowed)
        {
            return false;
        }
        if (rules != null)
        {
            foreach (var rule in rules)
            {
                // Disabled rules are skipped. Any enabled rule that rejects the context makes the
                // whole set disallowed.
                if (rule.enabled && !rule.IsAllowed(context))
                {
                    return false;
                }
            }
        }
        return true;
    }

    public override string ToString()
    {
        if (!allowed)
        {
            return "Disallowed";
        }
        if (rules != null)
        {
            // Joins the non-null rule texts with ", ", e.g. "From 9 To 17, From 22 To 6". With
            // none, it falls back to "Allowed".
            string result = null;
            foreach (var rule in rules)
            {
                var str = rule.ToString();
                if (str != null)
                {
                    if (result != null)
                    {
                        result += ", ";
                    }
                    result += str;
                }
            }
            if (result != null)
            {
                return result;
            }
        }
        return "Allowed";
    }
}
