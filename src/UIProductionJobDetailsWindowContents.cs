/*
 * Shows and edits one production command's settings in a popout window: assignee, minimum skill,
 * priority, rush flag, ingredient filter and the production-rule panel. SetCommand must run before
 * Start, which builds every control from the command, subscribes to its destruction and ends with
 * Refresh. Each editing handler changes the command, calls DirtyBlocked so its blocked state is
 * re-evaluated, and usually calls Refresh to redraw the labels. When the command has a recipe,
 * Update opens a recipe tooltip popout 0.25 seconds after openedAt. AssigneeChosen and OnDisable
 * close that popout; after an assignee change it is reopened for the new assignee.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIProductionJobDetailsWindowContents : UIWindowContents
{
	/// <summary>
	/// Set only through SetCommand; Start, Update, OnDisable and Refresh all read it without a null
	/// check.
	/// </summary>
	public ProductionCommand command { get; private set; }

	/// <summary>
	/// Working copy of the command's filter; it stays null until ChooseIngredients first needs it.
	/// </summary>
	private IngredientFilter ingredientFilter;

	public void SetCommand (ProductionCommand command)
	{
		this.command = command;
		this.ingredientFilter = command.ingredientFilter;
	}

	/// <summary>
	/// Lists "Anyone" (object null) and then each living humanoid in the player faction, labelled
	/// with their best modified level in the command's relevant skill, e.g. "Name: 7".
	/// </summary>
	private void ChooseAssignee ()
	{
		UISelectionPopupWindowContents popup = Manager<UIManager>.Instance.AddPopupWindow(true, false).InstanceContents<UISelectionPopupWindowContents>();
		popup.AddOption("Anyone", null);
		foreach ( Character character in Manager<FactionManager>.Instance.playerFaction.characters )
		{
			if ( character.dead )
				continue;
			if ( character.type.genus != CharacterType.Genus.Humanoid )
				continue;
			popup.AddOption(character.GetName() + ": " + character.GetMaxModifiedAttributeLevel(this.command.RelevantSkill()), character);
		}
		popup.AddCallback(AssigneeChosen);
	}

	/// <summary>
	/// Any non-Character selection, including the "Anyone" option, hands ownership back to the
	/// player faction. The open recipe popout is closed and openedAt is reset, so Update rebuilds
	/// it 0.25 s later for the new assignee's character.
	/// </summary>
	private void AssigneeChosen (string selection, object obj)
	{
		Character character;
		if ( (character = obj as Character) != null )
			this.command.SetOwner(character);
		else
			this.command.SetOwner(Manager<FactionManager>.Instance.playerFaction);
		command.DirtyBlocked();
		if ( detailsWindow != null )
		{
			this.detailsWindow.Close();
			this.detailsWindow = null;
			this.openedAt = Time.realtimeSinceStartup;
		}
		Refresh();
	}

	/// <summary>
	/// Right-click handler for the min-skill button: it raises minSkill by one and wraps 20 back to
	/// 0, e.g. 20 becomes 0 and 4 becomes 5.
	/// </summary>
	private void CycleMinSkillDown ()
	{
		if ( command.minSkill == 20 )
			command.SetMinSkill(0);
		else
			command.SetMinSkill(command.minSkill + 1);
		command.DirtyBlocked();
		Refresh();
	}

	/// <summary>
	/// Left-click handler for the min-skill button: it lowers minSkill by one and wraps 0 to 20,
	/// e.g. 0 becomes 20 and 5 becomes 4.
	/// </summary>
	private void CycleMinSkillUp ()
	{
		if ( command.minSkill == 0 )
			command.SetMinSkill(20);
		else
			command.SetMinSkill(command.minSkill - 1);
		command.DirtyBlocked();
		Refresh();
	}

	private void CyclePriorityDown ()
	{
		command.CyclePriorityDown();
		command.DirtyBlocked();
		Refresh();
	}

	private void CyclePriorityUp ()
	{
		command.CyclePriorityUp();
		command.DirtyBlocked();
		Refresh();
	}

	private void Cancel ()
	{
		command.Cancel();
	}

	/// <summary>
	/// Subscribed in Start to command.onDestroy, so this window closes when its command goes away.
	/// </summary>
	private void CommandDestroyed (Command command)
	{
		window.Close();
	}

	private UILayoutBehavior statusGroup;
	private UILabelBehavior statusLabel;

	private UILayoutBehavior ingredientsGroup;
	private UILabelBehavior ingredientsLabel;
	private UIButtonBehavior ingredientsButton;

	private UILayoutBehavior ruleGroup;
	private UIWorkbenchJobRuleWindowContents ruleContents;
	/// <summary>
	/// Replaces the rule panel with a fresh one of the type the current rule asks for, using the
	/// base panel when there is no rule. The old panel's GameObject is destroyed first, so only one
	/// panel sits in ruleGroup.
	/// </summary>
	public void RebuildRule ()
	{
		if ( ruleContents != null )
		{
			Destroy(ruleContents.gameObject);
			ruleContents = null;
		}
		UIWindowBehavior window = Manager<UIManager>.Instance.AddWindow(ruleGroup);
		ruleContents = window.InstanceContents(command.rule != null ? command.rule.RuleWindowType() : typeof(UIWorkbenchJobRuleWindowContents)) as UIWorkbenchJobRuleWindowContents;
		ruleContents.SetRule(command.rule);
		ruleContents.SetJobDetails(this);
		ruleContents.Refresh();
		command.DirtyBlocked();
	}

	/// <summary>
	/// Creates the filter lazily, allowing every relevant ingredient, so the popup starts with
	/// everything selected. The popup edits filter.allowed, and each change runs
	/// IngredientsFilterChanged.
	/// </summary>
	public void ChooseIngredients ()
	{
		UIItemTypesSelectionPopupWindowContents popup = Manager<UIManager>.Instance.AddPopoutWindow(ingredientsButton, false).InstanceContents<UIItemTypesSelectionPopupWindowContents>();
		if ( this.ingredientFilter == null )
		{
			this.ingredientFilter = new IngredientFilter();
			this.ingredientFilter.AllowAll(command.IngredientRelevant);
		}
		popup.SetRelevant(command.IngredientRelevant);
		popup.SetSelection(this.ingredientFilter.allowed);
		popup.AddOnChange(IngredientsFilterChanged);
	}

	/// <summary>
	/// When the recomputed filter name is "Any", the command's filter is cleared to null instead of
	/// storing an all-allowing filter. The rule's status is refreshed because the ingredient choice
	/// can change it.
	/// </summary>
	public void IngredientsFilterChanged ()
	{
		this.ingredientFilter.Updated(command.IngredientRelevant);
		this.ingredientsButton.SetText(this.ingredientFilter.name);
		if ( this.ingredientFilter.name == "Any" )
			command.SetIngredientFilter(null);
		else
			command.SetIngredientFilter(this.ingredientFilter);
		if ( command.rule != null )
			command.rule.RefreshStatus();
		command.DirtyBlocked();
	}

	/// <summary>
	/// Toggles the rush flag and shows the rush icon only while it is set. The tooltip hover is
	/// reset so the "Rush"/"De-Rush" text is rebuilt for the new state.
	/// </summary>
	private void Prioritize ()
	{
		if ( !command.prioritized )
			command.SetPrioritized(true);
		else
			command.SetPrioritized(false);
		prioritizedButton.SetIcon(command.prioritized ? ManagerBehavior.Instance.prioritizeUISprite.texture : null);
		command.DirtyBlocked();
		Manager<UIManager>.Instance.ResetTooltipHover(prioritizedButton);
	}

	/// <summary>
	/// Names the recipe when there is one and the command type otherwise.
	/// </summary>
	private void PrioritizeTooltip (UIWindowBehavior window)
	{
		if ( command != null && command.type != null )
			if ( command.prioritized )
				TextTooltipWindowContents.InstanceTooltip(window, "De-Rush " + (this.command.recipe != null ? this.command.recipe.ToString() : this.command.type.name));
			else
				TextTooltipWindowContents.InstanceTooltip(window, "Rush " + (this.command.recipe != null ? this.command.recipe.ToString() : this.command.type.name));
	}

	private UILabelBehavior recipeLabel;
	private UILabelBehavior recipeNameLabel;
	private UILabelBehavior assignedToLabel;
	private UIButtonBehavior assignedToButton;
	private UILabelBehavior minSkillLabel;
	private UIButtonBehavior minSkillButton;
	private UIIconButtonBehavior remainingInfiniteButton;
	private UILabelBehavior priorityLabel;
	private UIButtonBehavior priorityButton;
	private UIIconButtonBehavior prioritizedButton;

	private UIButtonBehavior okButton;
	private UIButtonBehavior cancelButton;

	/// <summary>
	/// Layout runs top to bottom: title, recipe row if any, status, assignee, min skill, priority
	/// with rush toggle, ingredients section if allowed, rule panel, then the Remove and Close
	/// buttons. Refresh fills in the values.
	/// </summary>
	protected override void Start ()
	{
		base.Start();

		command.onDestroy += CommandDestroyed;

		Manager<UIManager>.Instance.AddLabel(this.window, "Task Details", false).
			SetFontStyle(FontStyles.Bold).
			SetFontSize(18).
			SetAlignment(TMPro.TextAlignmentOptions.Top).
			SetFontColor(ManagerBehavior.Instance.titleTextColor).
			SetWidth(280).
			SetHeight(25);


		if ( command.recipe != null )
		{
			UILayoutBehavior recipeGroup = Manager<UIManager>.Instance.AddHorizontalGroup(this.window).SetChildAlignment(TextAnchor.UpperLeft);
			this.recipeLabel = Manager<UIManager>.Instance.AddLabel(recipeGroup, "Recipe:", false).SetWidth(120) as UILabelBehavior;
			this.recipeNameLabel = Manager<UIManager>.Instance.AddLabel(recipeGroup, this.command.recipe.ToString(), false).SetWidth(120) as UILabelBehavior;
		}

		// Starts the 0.25 s delay before Update opens the recipe popout.
		this.openedAt = Time.realtimeSinceStartup;

		statusGroup = Manager<UIManager>.Instance.AddHorizontalGroup(this.window).SetChildAlignment(TextAnchor.UpperLeft);
		Manager<UIManager>.Instance.AddLabel(statusGroup, "Status:", false).SetWidth(120);
		statusLabel = Manager<UIManager>.Instance.AddLabel(statusGroup, "", false).SizeWidthToContent() as UILabelBehavior;

		UILayoutBehavior assignedToGroup = Manager<UIManager>.Instance.AddHorizontalGroup(this.window).SetChildAlignment(TextAnchor.UpperLeft);
		this.assignedToLabel = Manager<UIManager>.Instance.AddLabel(assignedToGroup, "Assigned To:", false).SetWidth(120) as UILabelBehavior;
		this.assignedToButton = Manager<UIManager>.Instance.AddButton(assignedToGroup, "", ChooseAssignee);

		UILayoutBehavior minSkillGroup = Manager<UIManager>.Instance.AddHorizontalGroup(this.window).SetChildAlignment(TextAnchor.UpperLeft);
		this.minSkillLabel = Manager<UIManager>.Instance.AddLabel(minSkillGroup, "Min Skill:", false).SetWidth(120) as UILabelBehavior;
		// Left click runs CycleMinSkillUp and right click runs CycleMinSkillDown.
		this.minSkillButton = Manager<UIManager>.Instance.AddButton(minSkillGroup, "", CycleMinSkillUp).SetWidth(28).SetHeight(28).AddRightClickHandler(CycleMinSkillDown) as UIButtonBehavior;
		UILayoutBehavior priorityGroup = Manager<UIManager>.Instance.AddHorizontalGroup(this.window).SetChildAlignment(TextAnchor.UpperLeft);
		this.priorityLabel = Manager<UIManager>.Instance.AddLabel(priorityGroup, "Priority:", false).SetWidth(120) as UILabelBehavior;
		this.priorityButton = Manager<UIManager>.Instance.AddButton(priorityGroup, "", CyclePriorityUp).SetWidth(28).SetHeight(28).AddRightClickHandler(CyclePriorityDown) as UIButtonBehavior;
		prioritizedButton = Manager<UIManager>.Instance.AddIconButton(priorityGroup, Prioritize).SetIcon(command.prioritized ? ManagerBehavior.Instance.prioritizeUISprite.texture : null).SetHeight(28).SetWidth(28) as UIIconButtonBehavior;
		prioritizedButton.SetIconColor(ManagerBehavior.Instance.titleTextColor);
		// The rush button is shown only while this flow gate is open.
		prioritizedButton.SetActive(Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.PrioritizeCommands"));
		prioritizedButton.SetTooltipProvider(PrioritizeTooltip);

		if ( command.canFilterIngredients )
		{
			Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(14);
			ingredientsGroup = Manager<UIManager>.Instance.AddVerticalGroup(this.window).SetChildAlignment(TextAnchor.UpperLeft);
			Manager<UIManager>.Instance.AddLabel(ingredientsGroup, "Ingredients", false).
				SetFontStyle(FontStyles.Bold).
				SetFontSize(18).
				SetAlignment(TMPro.TextAlignmentOptions.Top).
				SetFontColor(ManagerBehavior.Instance.headerTextColor).
				SetWidth(280).
				SetHeight(25);
			UILayoutBehavior ingredientsAllowedGroup = Manager<UIManager>.Instance.AddHorizontalGroup(this.ingredientsGroup);
			this.ingredientsLabel = Manager<UIManager>.Instance.AddLabel(ingredientsAllowedGroup, "Allowed:", false).SetWidth(120) as UILabelBehavior;
			// Shows "All" until a filter exists.
			this.ingredientsButton = Manager<UIManager>.Instance.AddButton(ingredientsAllowedGroup, this.ingredientFilter != null ? this.ingredientFilter.name : "All", ChooseIngredients);
		}

		Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(14);
		Manager<UIManager>.Instance.AddLabel(this.window, "Production", false).
			SetFontStyle(FontStyles.Bold).
			SetFontSize(18).
			SetAlignment(TMPro.TextAlignmentOptions.Top).
			SetFontColor(ManagerBehavior.Instance.headerTextColor).
			SetWidth(280).
			SetHeight(25);
		ruleGroup = Manager<UIManager>.Instance.AddHorizontalGroup(this.window).SetChildAlignment(TextAnchor.UpperLeft);

		UIWindowBehavior ruleWindow = Manager<UIManager>.Instance.AddWindow(ruleGroup);
		// As in RebuildRule, the base panel is used when there is no rule.
		ruleContents = ruleWindow.InstanceContents(command.rule != null ? command.rule.RuleWindowType() : typeof(UIWorkbenchJobRuleWindowContents)) as UIWorkbenchJobRuleWindowContents;
		ruleContents.SetRule(command.rule);
		ruleContents.SetJobDetails(this);

		Manager<UIManager>.Instance.AddPadding(window).SetHeight(28);
		UILayoutBehavior buttonsGroup = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.UpperLeft);
		cancelButton = Manager<UIManager>.Instance.AddButton(buttonsGroup, "Remove", Cancel).SetWidth(120) as UIButtonBehavior;
		okButton = Manager<UIManager>.Instance.AddButton(buttonsGroup, "Close", window.Close);

		Refresh();
	}

	/// <summary>
	/// Unsubscribes from the command and closes the recipe popout, so neither outlives this window.
	/// </summary>
	protected override void OnDisable ()
	{
		command.onDestroy -= CommandDestroyed;
		if ( detailsWindow != null )
		{
			detailsWindow.Close();
			detailsWindow = null;
		}
		base.OnDisable();
	}

	/// <summary>
	/// Recipe tooltip popout; it is null while closed and is recreated by Update.
	/// </summary>
	private UIWindowBehavior detailsWindow;
	public float openedAt;

	protected override void Update ()
	{
		base.Update();
		// Runs each frame, but it opens a popout only when none is open and at least 0.25 s have
		// passed since openedAt.
		if ( command.recipe != null && detailsWindow == null && Time.realtimeSinceStartup >= openedAt + 0.25f )
		{
			detailsWindow = Manager<UIManager>.Instance.AddPopoutWindow(window, true);
			UIItemRecipeWindowContents.InstanceTooltip(detailsWindow, command.recipe, command.assignee != null ? command.assignee.character : null);
		}
	}

	/// <summary>
	/// Uses the controls built in Start, so it must not run before Start. A min skill of 0 shows as
	/// a blank button. The status text turns badUIColor when the command is blocked and the accent
	/// color otherwise.
	/// </summary>
	public override void Refresh ()
	{
		base.Refresh();
		this.assignedToButton.SetText(command.assignee == null ? "Anyone" : command.assignee.character.GetName());
		this.minSkillButton.SetText(command.minSkill == 0 ? "" : command.minSkill.ToString());
		this.ruleContents.Refresh();
		priorityButton.SetText("#" + command.priority);
		CommandStatus status = command.GetStatus();
		statusLabel.SetText(status.status);
		statusLabel.SetFontColor(status.blocked ? ManagerBehavior.Instance.badUIColor : Manager<UIManager>.Instance.sharedAssets.accentColor);
	}
}
