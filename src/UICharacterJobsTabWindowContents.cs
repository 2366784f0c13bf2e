/*
 * Shows a character tab with two scroll lists side by side: every job known to CommandManager with
 * this character's level and potential, and the character's assigned jobs numbered from 1. Both
 * lists get a row count derived from targetHeight. Start builds label arrays of that size, and
 * each list calls the Display or DisplayBlank callback with a slot and an entry index. Refresh
 * hands each list its current entry count, and it leaves the lists alone until Start has created
 * them.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UICharacterJobsTabWindowContents : UICharacterTabWindowContents
{
    private UIElementBehavior jobSkillsPanel;
    private UIVerticalScrollList jobSkillsScroll;
    private UILabelBehavior[] jobSkillsLabels;

    private UIElementBehavior jobsPanel;
    private UIVerticalScrollList jobsScroll;
    private UILabelBehavior[] jobsLabels;

    /// <summary>
    /// Rows are 18 high under a 24-high header, so a targetHeight of 240 gives (240-24)/18 = 12
    /// rows.
    /// </summary>
    private int displayedAttributesCount { get { return OctoberMath.FloorToInt((targetHeight - 24) / 18); } }
    private int displayedJobsCount { get { return OctoberMath.FloorToInt((targetHeight - 24) / 18); } }

    /// <summary>
    /// Text color is white when there is no player kingdom. If the character is the kingdom's
    /// ruler, it uses the character's own job preference color; otherwise it uses the color the
    /// kingdom knows for that pawn. SetIndex stores the job index for the tooltip.
    /// </summary>
    private void DisplayJobSkill(int disp, int entry)
    {
        Job job = Manager<CommandManager>.Instance.jobs[entry];
        Color col = Color.white;
        if (Manager<KingdomManager>.Instance.playerKingdom != null)
        {
            if (Manager<KingdomManager>.Instance.playerKingdom.ruler == character.pawn)
                col = character.GetJobPreferenceColor(job.name);
            else
                col = Manager<KingdomManager>.Instance.playerKingdom.GetKnownJobPreferenceColor(character.pawn, job.name);
        }
        jobSkillsLabels[disp].SetText(job.name + ": " + job.GetLevelAndPotential(character)).SetFontColor(col).SetIndex(entry);
    }

    private void DisplayBlankJobSkill(int disp)
    {
        // An index of -1 marks an empty row, so DisplayJobSkillTooltip shows nothing for it.
        jobSkillsLabels[disp].SetText("").SetIndex(-1);
    }

    private void DisplayJobSkillTooltip(UIWindowBehavior popup)
    {
        // The index here is the job index written by DisplayJobSkill, or -1 on blank rows.
        if (UIElementBehavior.current.index != -1)
        {
            Job job = Manager<CommandManager>.Instance.jobs[UIElementBehavior.current.index];
            JobSkillTooltipWindowContents.InstanceTooltip(popup, character, job);
        }
    }

    private void DisplayJob(int disp, int entry)
    {
        Job job = character.commands.jobs[entry];
        // Entries are shown 1-based, so entry 0 reads "1: " followed by the job name.
        jobsLabels[disp].SetText((entry + 1) + ": " + job.name);
    }

    private void DisplayBlankJob(int disp)
    {
        jobsLabels[disp].SetText("");
    }

    protected override void Start()
    {
        base.Start();

        UILayoutBehavior container = Manager<UIManager>.Instance.AddHorizontalGroup(window);

        jobSkillsPanel = Manager<UIManager>.Instance.AddVerticalGroup(container);
        Manager<UIManager>.Instance.AddLabel(jobSkillsPanel, "Talents", false).SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(120).SetHeight(24);
        // The skills list and the jobs list below both run top to bottom with one label per row.
        jobSkillsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(jobSkillsPanel, displayedAttributesCount, DisplayJobSkill, DisplayBlankJobSkill, null, true, UIVerticalScrollList.Direction.TopToBottom, 1);
        jobSkillsLabels = new UILabelBehavior[displayedAttributesCount];
        for (int i = 0; i < displayedAttributesCount; i++)
            jobSkillsLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(jobSkillsScroll, "", true).SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(120).SetHeight(18).SetTooltipProvider(DisplayJobSkillTooltip);

        jobsPanel = Manager<UIManager>.Instance.AddVerticalGroup(container);
        Manager<UIManager>.Instance.AddLabel(jobsPanel, "Assignments", false).SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(120).SetHeight(24);
        jobsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(jobsPanel, displayedJobsCount, DisplayJob, DisplayBlankJob, null, true, UIVerticalScrollList.Direction.TopToBottom, 1);
        // displayedAttributesCount uses the same formula as displayedJobsCount, so this array has
        // as many slots as the jobs list has rows.
        jobsLabels = new UILabelBehavior[displayedAttributesCount];
        for (int i = 0; i < displayedAttributesCount; i++)
            jobsLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(jobsScroll, "", false).SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(120).SetHeight(18);

        Refresh();
    }

    public override void Refresh()
    {
        base.Refresh();

        if (character != null)
        {
            if (jobSkillsScroll != null)
                jobSkillsScroll.Refresh(Manager<CommandManager>.Instance.jobs.Count);
            if (jobsScroll != null)
            {
                // Without a command set the jobs list gets 0 entries, so every row is drawn blank.
                if (character.commands != null)
                    jobsScroll.Refresh(character.commands.jobs.Count);
                else
                    jobsScroll.Refresh(0);
            }
        }
    }
}
