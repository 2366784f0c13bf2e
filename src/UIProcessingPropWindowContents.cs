/*
 * Shows and controls a production prop. It lists each processing slot with its progress and each
 * queued job, and offers an Add Task button. SetProcessingProp must be called before Start,
 * because Start sizes its label and button arrays from the prop's slot count and maximum queue
 * length and creates them once. Refresh rewrites those fixed elements from the prop's current
 * state. Clicking a queued job opens a details popout for the command stored on its button.
 */
using TMPro;
using UnityEngine;

public class UIProcessingPropWindowContents : UIWindowContents
{
	private IProcessingProp prop;

	private UILabelBehavior[] slotLabel;

	private UIButtonBehavior[] queueButton;

	private UIButtonBehavior addJob;

	public void SetProcessingProp(IProcessingProp prop)
	{
		this.prop = prop;
	}

	/// <summary>
	/// Passes this panel to the prop, which carries out the enqueueing.
	/// </summary>
	private void AddJob()
	{
		prop.EnqueueCommand(this);
	}

	/// <summary>
	/// Reads the command that Refresh stored on the clicked button. Hidden buttons hold null, so
	/// clicking one does nothing.
	/// </summary>
	private void JobClicked()
	{
		if (UIElementBehavior.current.obj is ProductionCommand command)
		{
			JobDetails(command);
		}
	}

	public void JobDetails(ProductionCommand job)
	{
		Manager<UIManager>.Instance.AddPopoutWindow(window).InstanceContents<UIProductionJobDetailsWindowContents>().SetCommand(job);
	}

	protected override void Start()
	{
		base.Start();
		(Manager<UIManager>.Instance.AddLabel(window, prop.GetName()).SetFontStyle(FontStyles.Bold) as UILabelBehavior).SetAlignment(TextAlignmentOptions.Center).SetFontSize(18f)
			.SetFontColor(ManagerBehavior.Instance.titleTextColor)
			.SetWidth(320f)
			.SetHeight(25f);
		UILayoutBehavior group = Manager<UIManager>.Instance.AddHorizontalGroup(window);
		UILayoutBehavior slotColumn = Manager<UIManager>.Instance.AddVerticalGroup(group);
		Manager<UIManager>.Instance.AddLabel(slotColumn, "Slots").SetFontSize(12f).SetAlignment(TextAlignmentOptions.CaplineLeft)
			.SetFontColor(ManagerBehavior.Instance.headerTextColor);
		UIWindowBehavior slotWindow = Manager<UIManager>.Instance.AddWindow(slotColumn);
		// One label per slot; each starts as "Empty" until Refresh fills it.
		slotLabel = new UILabelBehavior[prop.slotCount];
		for (int i = 0; i < prop.slotCount; i++)
		{
			slotLabel[i] = Manager<UIManager>.Instance.AddLabel(slotWindow, "Empty");
		}
		UILayoutBehavior queueColumn = Manager<UIManager>.Instance.AddVerticalGroup(group);
		Manager<UIManager>.Instance.AddLabel(queueColumn, "Task Queue").SetFontSize(12f).SetAlignment(TextAlignmentOptions.CaplineLeft)
			.SetFontColor(ManagerBehavior.Instance.headerTextColor);
		UILayoutBehavior queueGroup = Manager<UIManager>.Instance.AddVerticalGroup(queueColumn).SetChildAlignment(TextAnchor.MiddleRight);
		UIWindowBehavior queueWindow = Manager<UIManager>.Instance.AddWindow(queueGroup);
		queueButton = new UIButtonBehavior[prop.maxQueueLength];
		for (int j = 0; j < prop.maxQueueLength; j++)
		{
			// A pool of buttons, one per possible queue entry, created hidden and revealed by
			// Refresh as jobs are queued.
			queueButton[j] = Manager<UIManager>.Instance.AddButton(queueWindow, "", JobClicked).SetHidden(hidden: true);
		}
		addJob = Manager<UIManager>.Instance.AddButton(queueGroup, "Add Task", AddJob);
		Manager<SelectionManager>.Instance.AddGenericPropertyUI(window);
	}

	public override void Refresh()
	{
		base.Refresh();
		for (int i = 0; i < prop.slotCount; i++)
		{
			if (prop.SlotFull(i))
			{
				// Progress runs from 0 to 1 and is shown rounded to a percent: 0.456 becomes
				// "46%".
				slotLabel[i].SetText(prop.SlotName(i) + ": " + Mathf.RoundToInt(prop.SlotProgress(i) * 100f) + "%");
			}
			else
			{
				slotLabel[i].SetText("Empty");
			}
		}
		for (int j = 0; j < prop.maxQueueLength; j++)
		{
			// Button j shows queued command j. Quantity rules append "x" and the remaining count,
			// maintain rules append "<" and the minimum, and infinite rules show the noun alone.
			// Any other rule type leaves the button as it was.
			if (prop.QueueLength() > j)
			{
				ProductionCommand productionCommand = prop.QueuedCommand(j);
				if (productionCommand.rule is QuantityProductionRule quantityProductionRule)
				{
					queueButton[j].SetHidden(hidden: false).SetText(productionCommand.GetCommandNoun("") + " x" + quantityProductionRule.remaining).SetObject(productionCommand);
				}
				else if (productionCommand.rule is MaintainProductionRule maintainProductionRule)
				{
					queueButton[j].SetHidden(hidden: false).SetText(productionCommand.GetCommandNoun("") + " <" + maintainProductionRule.minimum).SetObject(productionCommand);
				}
				else if (productionCommand.rule is InfiniteProductionRule)
				{
					queueButton[j].SetHidden(hidden: false).SetText(productionCommand.GetCommandNoun("")).SetObject(productionCommand);
				}
			}
			else
			{
				queueButton[j].SetHidden(hidden: true).SetText("").SetObject(null);
			}
		}
		// Add Task is disabled once the queue is full.
		addJob.SetUsable(prop.QueueLength() < prop.maxQueueLength);
	}
}
