/*
 * Shows a workbench's task queue as a fixed row of item-icon slots with an "Add Task" button.
 * Awake builds the title, the slots and their status badges. SetWorkbench stores the workbench and
 * calls Refresh. Refresh sorts the workbench's command list in place and fills one slot per
 * command up to DisplayedJobCount, then blanks the rest. Each filled slot's icon stores its
 * command by SetObject; JobClicked and JobTooltip read that object back through
 * UIElementBehavior.current. AddJob opens the recipe menu, and that menu calls JobDetails once a
 * recipe is queued.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using TMPro;

public class UIWorkbenchPropWindowContents : UIWindowContents
{
	public WorkbenchPropActor workbench { get; private set; }

	/// <summary>
	/// Sized from DisplayedJobCount when the instance is created.
	/// </summary>
	private UIItemIconBehavior[] jobIcons = new UIItemIconBehavior[DisplayedJobCount];
	private UIImageBehavior[] jobStatus = new UIImageBehavior[DisplayedJobCount];

	private UILabelBehavior title;
	private UIButtonBehavior addJob;

	public static int DisplayedJobCount = 5;

	public void SetWorkbench (WorkbenchPropActor workbench)
	{
		this.workbench = workbench;
		Refresh();
	}

	private void AddJob ()
	{
		UIWorkbenchAddJobWindowContents addWindow = Manager<UIManager>.Instance.AddPopoutWindow(addJob, false).InstanceContents<UIWorkbenchAddJobWindowContents>();
		addWindow.SetPropWindow(this);
		addWindow.SetWorkbench(workbench);

		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Crafting.Shirt.AddJob");
	}

	private void JobClicked ()
	{
		// Empty slots store null as their object, so clicking one does nothing.
		CraftItemCommand command = UIElementBehavior.current.obj as CraftItemCommand;
		if ( command != null )
			JobDetails(command);
	}

	/// <summary>
	/// Opens the details popout beside this window; SetCommand runs right after InstanceContents,
	/// before the contents' Start.
	/// </summary>
	public void JobDetails (CraftItemCommand job)
	{
		UIWindowBehavior detailsWindow = Manager<UIManager>.Instance.AddPopoutWindow(window, false);
		detailsWindow.InstanceContents<UIProductionJobDetailsWindowContents>().SetCommand(job);
	}

	private void JobTooltip (UIWindowBehavior popup)
	{
		CraftItemCommand command = UIElementBehavior.current.obj as CraftItemCommand;
		if ( command != null )
			TextTooltipWindowContents.InstanceTooltip(popup, command.recipe.type.GetName() + "\n" + command.GetStatus().status);
	}

	protected override void Awake ()
	{
		base.Awake();

		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Crafting.Shirt.SelectWorkbench");

		title = Manager<UIManager>.Instance.AddLabel(this.window, "Crafting Table", false).
			SetFontStyle(FontStyles.Bold).
			SetAlignment(TMPro.TextAlignmentOptions.Top).
			SetFontSize(18).
			SetFontColor(ManagerBehavior.Instance.titleTextColor).
			SetWidth(380).
			SetHeight(25) as UILabelBehavior;
		Manager<UIManager>.Instance.AddLabel(this.window, "Task Queue", false).
			SetFontSize(12).
			SetAlignment(TMPro.TextAlignmentOptions.MidlineLeft).
			SetFontColor(ManagerBehavior.Instance.headerTextColor).
			SetWidth(100);
		UILayoutBehavior tasksGroup = Manager<UIManager>.Instance.AddVerticalGroup(this.window);
		tasksGroup.SetChildAlignment(TextAnchor.MiddleRight);
		UIElementBehavior tasksTopRow = Manager<UIManager>.Instance.AddHorizontalGroup(tasksGroup);
		for ( int i = 0; i < DisplayedJobCount; i += 1 )
		{
			// Each slot gets its own window so it lays out as one unit in the row.
			jobIcons[i] = Manager<UIManager>.Instance.AddItemIcon(Manager<UIManager>.Instance.AddWindow(tasksTopRow), ManagerBehavior.Instance.BlankTexture, "").
				SetTooltipProvider(JobTooltip).SetWidth(64).SetHeight(64) as UIItemIconBehavior;
			jobIcons[i].AddLeftClickHandler(JobClicked);
			// Hidden error badge in the icon's top-right corner; Refresh shows it for blocked
			// commands.
			jobStatus[i] = Manager<UIManager>.Instance.AddImage(jobIcons[i], ItemUIAssets.Instance.errorIcon, true, 0.75f).
				SetAnchoredPositionWithAnchors(new Vector3(-10f, -10f), new Vector2(1f, 1f), new Vector2(1f, 1f)).
				SetActive(false) as UIImageBehavior;
		}
		addJob = Manager<UIManager>.Instance.AddButton(tasksGroup, "Add Task", AddJob).SetWidth(134) as UIButtonBehavior;

		Manager<SelectionManager>.Instance.AddGenericPropertyUI(this.window);
	}

	public override void Refresh ()
	{
		base.Refresh();

		// Refresh can run from SetWorkbench before Awake has built the controls, and the null
		// title covers that case.
		if ( workbench == null )
			return;
		if ( title == null )
			return;

		title.SetText(workbench.type.name);

		// Weighted comparison: rushed commands come first, then the lower priority number, then
		// the older command. For example, if a is rushed and b is not, the first term is -4, which
		// outweighs the ±3 the other two terms can add when each CompareTo gives -1, 0 or 1.
		workbench.commands.Sort((ProductionCommand a, ProductionCommand b) =>
		{
			return b.prioritized.CompareTo(a.prioritized) * 4 +
				a.priority.CompareTo(b.priority) * 2 +
				a.timeOfBirth.CompareTo(b.timeOfBirth);
		});

		int i = 0;
		for ( ; i < DisplayedJobCount && i < workbench.commands.Count; i += 1 )
		{
			CraftItemCommand command = workbench.commands[i] as CraftItemCommand;

			jobIcons[i].SetTexture(command.recipe.type.GetIcon()).
				SetColor(command.recipe.type.GetIconColor()).
				SetObject(command);
			// The slot badge shows the rule. Maintain shows "<minimum" plus " nP" when minValue >
			// 0, e.g. "<10 3P". Quantity shows "x" and the remaining count, plus a colored " nc"
			// for minValue.
			if ( command.rule is InfiniteProductionRule )
			{
				jobIcons[i].SetSlotImage(ManagerBehavior.Instance.infinityUISprite.texture);
				jobIcons[i].SetSlot("");
			}
			else if ( command.rule is MaintainProductionRule )
			{
				MaintainProductionRule rule = command.rule as MaintainProductionRule;

				jobIcons[i].SetSlotImage(ManagerBehavior.Instance.BlankTexture);
				jobIcons[i].SetSlot("<" + rule.minimum + (rule.minValue > 0 ? " " + rule.minValue + "P" : ""));
			}
			else if ( command.rule is QuantityProductionRule )
			{
				QuantityProductionRule rule = command.rule as QuantityProductionRule;

				jobIcons[i].SetSlotImage(ManagerBehavior.Instance.BlankTexture);
				jobIcons[i].SetSlot("x" + rule.remaining + (rule.minValue > 0 ? UIManager.ColorText(" " + rule.minValue + "c", ManagerBehavior.Instance.valueColor) : ""));
			}

			CommandBlockedRecord relevant = command.GetMostRelevantBlocker();
			if ( relevant.blocked )
			{
				jobStatus[i].SetActive(true);
				// Blocker codes of 1000 or more are tinted badUIColor and lower codes yellow. The
				// progress text is hidden while the badge shows.
				jobStatus[i].SetColor(relevant.code >= 1000 ? ManagerBehavior.Instance.badUIColor : Color.yellow);
				jobStatus[i].SetObject(command);
				jobIcons[i].SetText(null);
			}
			else
			{
				jobStatus[i].SetActive(false).SetObject(null);
				// Shows the partial item's progress rounded to a percentage, e.g. 0.456 becomes
				// "46%"; the text is blank when there is no partial item.
				jobIcons[i].SetText(command.partial != null ? Mathf.RoundToInt(command.partial.item.craftProgress * 100) + "%" : "");
			}
		}
		// Blanks the slots beyond the queue length so no stale commands stay clickable.
		for ( ; i < DisplayedJobCount; i += 1 )
		{
			jobIcons[i].SetText("").
				SetSlot("").
				SetSlotImage(ManagerBehavior.Instance.BlankTexture).
				SetTexture(ManagerBehavior.Instance.BlankTexture).
				SetObject(null);
			jobStatus[i].SetActive(false).SetObject(null);
		}
		// Add Task is usable only while the workbench has fewer than 5 commands.
		addJob.SetUsable(workbench.commands.Count < 5);
	}
}
