/*
 * Builds and runs a job-assignment grid for the player faction: a header of job names, a fixed
 * pool of twelve reusable rows filled through a scroll list, and tabs that switch between a
 * priority view and a limit view. Awake creates every widget once and wires click handlers. Each
 * handler reads the clicked element's index to find the row and its attached object to find the
 * Job, edits that character's commands, and calls Refresh. Refresh re-runs the scroll list so
 * DispRow or DispBlankRow repaint the rows. The limits flag is shared state: it decides what
 * handlers edit and what cells show, and while it is set Update refreshes every frame.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Window containing all the job-related GUI.
/// </summary>
public class UIJobMatrixWindowContents : UIWindowContents
{
    /// <summary>
    /// Number of row widgets built in Awake; rows[] is sized by it and the scroll list is given it
    /// as its visible count, so both change together.
    /// </summary>
    public const int CharacterRows = 12;

    private UILayoutBehavior headerRow;
    private UIVerticalScrollList jobScroll;
    private UIButtonBehavior clearAll;
    /// <summary>
    /// True while the Limits tab is selected; it switches handlers, cell contents and per-frame
    /// refreshing between limit mode and priority mode.
    /// </summary>
    private bool limits;
    private UIButtonBehavior limitsButton;
    private UIButtonBehavior prioritiesButton;
    private UIButtonBehavior autoAll;
    private UIToggleBehavior autoAssign;

    /// <summary>
    /// Left-click handler on a job cell. In priority mode a lower list index means higher priority
    /// (index 0 is shown as #1). A job not in the list is added, a job at index 0 is removed, and
    /// any other job moves up one place: index 2 (#3) becomes index 1 (#2). In limit mode it lowers
    /// the limit instead.
    /// </summary>
    public void IncreasePriority()
    {
        JobMatrixRow r = rows[UIElementBehavior.current.index];
        // Blank rows carry a null character, so clicks on them do nothing; the pattern match also
        // skips elements whose object is not a Job.
        if (r.character == null || !(UIElementBehavior.current.obj is Job j))
        {
            return;
        }
        if (limits)
        {
            r.character.commands.DecreaseLimit(j);
        }
        else
        {
            Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Jobs.IncreasePriority");
            int index = r.character.commands.JobIndex(j);
            if (index == -1)
            {
                r.character.commands.AddJob(j);
            }
            else if (index == 0)
            {
                r.character.commands.RemoveJob(j);
            }
            else // index > 0
            {
                r.character.commands.JobTo(j, index - 1);
            }
        }
        Refresh();
    }

    /// <summary>
    /// Right-click mirror of IncreasePriority. A job not in the list is inserted at index 0 (#1),
    /// the last job is removed, and any other moves down one: with three jobs, index 0 goes to 1
    /// while index 2 is removed. In limit mode it raises the limit.
    /// </summary>
    public void DecreasePriority()
    {
        JobMatrixRow r = rows[UIElementBehavior.current.index];
        if (r.character == null || !(UIElementBehavior.current.obj is Job j))
        {
            return;
        }
        if (limits)
        {
            r.character.commands.IncreaseLimit(j);
        }
        else
        {
            Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Jobs.DecreasePriority");
            int index = r.character.commands.JobIndex(j);
            if (index == -1)
            {
                r.character.commands.JobTo(j, 0);
            }
            else if (index == r.character.commands.JobCount() - 1)
            {
                r.character.commands.RemoveJob(j);
            }
            else // index >= 0
            {
                r.character.commands.JobTo(j, index + 1);
            }
        }
        Refresh();
    }

    /// <summary>
    /// Only acts in priority mode; in limit mode the Auto Fill button still responds but changes
    /// nothing.
    /// </summary>
    public void AutoAll()
    {
        if (!limits)
        {
            Manager<CommandManager>.Instance.AutoAssignJobs();
            Refresh();
        }
    }

    /// <summary>
    /// Clears limits or job lists for the whole player faction depending on the tab, skipping
    /// characters whose commands object is null.
    /// </summary>
    public void ClearAll()
    {
        if (limits)
        {
            foreach (Character c in Manager<FactionManager>.Instance.playerFaction.characters)
            {
                // Only characters that are in the matrix can have commands.
                if (c.commands != null)
                {
                    c.commands.ClearLimits();
                }
            }
        }
        else
        {
            foreach (Character c in Manager<FactionManager>.Instance.playerFaction.characters)
            {
                // Only characters that are in the matrix can have commands.
                if (c.commands != null)
                {
                    c.commands.ClearJobs();
                }
            }
        }
        Refresh();
    }

    /// <summary>
    /// The row's Clear button carries its display slot via SetIndex, so this resolves to the
    /// character currently drawn in that slot.
    /// </summary>
    public void ClearCharacter()
    {
        JobMatrixRow r = rows[UIElementBehavior.current.index];
        if (r.character != null)
        {
            if (limits)
            {
                r.character.commands.ClearLimits();
            }
            else
            {
                r.character.commands.ClearJobs();
            }
        }
        Refresh();
    }

    /// <summary>
    /// DispRow reads the limits flag, so Refresh is needed to repaint every cell in the new mode.
    /// </summary>
    public void Priorities()
    {
        limits = false;
        prioritiesButton.SetActivated(true);
        limitsButton.SetActivated(false);
        Refresh();
    }

    public void Limits()
    {
        limits = true;
        prioritiesButton.SetActivated(false);
        limitsButton.SetActivated(true);
        Refresh();
    }

    /// <summary>
    /// Button usability in Refresh and DispRow depends on autoAssignJobs, so the refresh makes the
    /// new setting take effect on screen.
    /// </summary>
    public void ToggleAutoAssign(UIToggleBehavior.Value value)
    {
        Manager<CommandManager>.Instance.SetAutoAssignJobs(value == UIToggleBehavior.Value.On);
        Refresh();
    }

    /// <summary>
    /// Scroll-list callback: disp is the row slot (0 to CharacterRows - 1) and entry is the index
    /// into playerFaction.characters. Storing the character on the row is what lets the click
    /// handlers and tooltip find it later. Column i follows CommandManager.jobs order, the same
    /// order used for the headers and cells in Awake.
    /// </summary>
    private void DispRow(int disp, int entry)
    {
        JobMatrixRow r = rows[disp];
        r.character = Manager<FactionManager>.Instance.playerFaction.characters[entry];
        r.name.SetText(r.character.GetShortName()).SetFontColor(CharacterBehavior.GetCharacterColor(r.character, false));
        for (int i = 0; i < Manager<CommandManager>.Instance.jobs.Count; ++i)
        {
            Job j = Manager<CommandManager>.Instance.jobs[i];
            int index = r.character.commands.JobIndex(j);
            if (limits)
            {
                int limit = r.character.commands.GetLimit(j);
                float logged = r.character.commands.GetTimeLogged(j);
                r.jobSkills[i].SetFontColor(Color.white);
                // Logged time is shown with one decimal (3.46 shows "3.5"); zero or less shows
                // blank.
                string timeLogged = logged > 0.0f ? logged.ToString("N1") : "";
                r.jobSkills[i].SetText(timeLogged);
                // A limit of exactly 24 is shown as an empty cell; any other value is shown as a
                // number.
                string text = (limit == 24) ? "" : limit.ToString();
                r.jobPrios[i].SetText(text);
                // Limits can only be edited for jobs already in the character's list, and never
                // while auto-assign is on.
                r.jobPrios[i].SetUsable(!Manager<CommandManager>.Instance.autoAssignJobs && index != -1);
                r.jobPrios[i].SetHidden(false);
            }
            else
            {
                Color skillColor = Manager<KingdomManager>.Instance.playerKingdom.GetKnownJobPreferenceColor(r.character.pawn, j.name);
                r.jobSkills[i].SetFontColor(skillColor);
                r.jobSkills[i].SetText(j.GetLevelAndPotential(r.character));
                if (index == -1)
                {
                    r.jobPrios[i].SetText("");
                }
                else
                {
                    // Converts the zero-based list position to the displayed rank: index 0 shows
                    // "#1".
                    r.jobPrios[i].SetText("#" + (index + 1).ToString());
                }
                r.jobPrios[i].SetUsable(!Manager<CommandManager>.Instance.autoAssignJobs);
                r.jobPrios[i].SetHidden(false);
            }
        }
        r.clear.SetUsable(!Manager<CommandManager>.Instance.autoAssignJobs).SetHidden(false);
    }

    /// <summary>
    /// Used for slots with no character to show; nulling the character makes the click handlers and
    /// tooltip ignore the row, and the buttons are hidden.
    /// </summary>
    private void DispBlankRow(int disp)
    {
        JobMatrixRow r = rows[disp];
        r.character = null;
        r.name.SetText(null);
        for (int i = 0; i < Manager<CommandManager>.Instance.jobs.Count; ++i)
        {
            r.jobSkills[i].SetText(null);
            r.jobPrios[i].SetText(null);
            r.jobPrios[i].SetHidden(true);
        }
        r.clear.SetHidden(true);
    }

    /// <summary>
    /// Returns true for non-humanoid, dead or prisoner characters; the scroll list takes it as its
    /// filter callback.
    /// </summary>
    private bool FilterEntry(int entry)
    {
        Character c = Manager<FactionManager>.Instance.playerFaction.characters[entry];
        return c.type.genus != CharacterType.Genus.Humanoid || c.dead || c.pawn.title.type == PawnTitleType.Prisoner;
    }

    /// <summary>
    /// Tooltip provider for skill labels, active only in priority mode; the row comes from the
    /// hovered element's index and the job from the tooltip element's object.
    /// </summary>
    private void SkillTooltip(UIWindowBehavior popup)
    {
        if (!limits)
        {
            JobMatrixRow r = rows[UIElementBehavior.current.index];
            if (r.character != null && Manager<UIManager>.Instance.tooltipElement.obj is Job job)
            {
                JobSkillTooltipWindowContents.InstanceTooltip(popup, r.character, job);
            }
        }
    }

    /// <summary>
    /// One header label per job, in CommandManager.jobs order.
    /// </summary>
    private List<UIElementBehavior> jobHeaders = new List<UIElementBehavior>();
    /// <summary>
    /// Indexed by display slot; each row's widgets store that same slot with SetIndex, which is how
    /// handlers get back to the row.
    /// </summary>
    private JobMatrixRow[] rows = new JobMatrixRow[CharacterRows];

    protected override void Awake()
    {
        // Do Awake first
        base.Awake();

        // Caption
        window.SetChildAlignment(TextAnchor.MiddleCenter);
        window.SetSprite(null);
        window.SetSpacing(6f);
        Manager<UIManager>.Instance.AddLabel(window, "Job Assignments", false)
            .SetFontStyle(FontStyles.SmallCaps | FontStyles.Bold)
            .SetFont(ManagerBehavior.Instance.texturina)
            .SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
            .SetFontSize(30f)
            .SetAlignment(TextAlignmentOptions.Center)
            .SizeWidthToContent().SizeHeightToContent();

        // Inner panel that holds the header, the rows and the bottom controls.
        UIWindowBehavior main = Manager<UIManager>.Instance.AddWindow(window);
        main.SetSprite(ToolsUIAssets.Instance.window);
        main.SetPadding(new RectOffset(36, 36, 36, 36));
        main.SetSpacing(6f);

        // Header row.
        headerRow = Manager<UIManager>.Instance.AddHorizontalGroup(main);
        headerRow.SetChildAlignment(TextAnchor.MiddleLeft);
        // Label.
        Manager<UIManager>.Instance.AddLabel(headerRow, "Character", false)
            .SetFontColor(ManagerBehavior.Instance.headerTextColor)
            .SetAlignment(TextAlignmentOptions.Center)
            .SetWidth(80f);
        // Jobs.
        for (int i = 0; i < Manager<CommandManager>.Instance.jobs.Count; ++i)
        {
            // Width 72 matches a row cell: 4 padding + 34 skill label + 30 button + 4 padding, so
            // headers line up over their columns.
            UIElementBehavior label = Manager<UIManager>.Instance.AddLabel(headerRow, Manager<CommandManager>.Instance.jobs[i].name, false)
                .SetAlignment(TextAlignmentOptions.Center)
                .SetAutoSize(true, 8, 14)
                .SetFontColor(ManagerBehavior.Instance.headerTextColor)
                .SetWidth(72f);
            jobHeaders.Add(label);
        }
        // Clear all button.
        clearAll = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(headerRow, "Clear All", ClearAll)
            .SetWidth(80f);

        // Rows.
        jobScroll = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(main, CharacterRows, 
            DispRow, DispBlankRow, FilterEntry, false, UIVerticalScrollList.Direction.TopToBottom, 1)
            .SetSpacing(6f);
        // Builds the fixed row pool once; later the scroll list only rebinds these rows to
        // characters and never creates new ones.
        for (int i = 0; i < CharacterRows; ++i)
        {
            JobMatrixRow r = new JobMatrixRow();
            r.row = Manager<UIManager>.Instance.AddHorizontalGroup(jobScroll);
            r.row.SetChildAlignment(TextAnchor.MiddleLeft);
            r.name = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(r.row, null, false)
                .SetAlignment(TextAlignmentOptions.Center)
                .SetWidth(80f)
                .SetHeight(30f);
            r.name.SetFontColor(CharacterBehavior.GetCharacterColor(r.character, false));

            for (int j = 0; j < Manager<CommandManager>.Instance.jobs.Count; ++j)
            {
                Job a = Manager<CommandManager>.Instance.jobs[j];
                UILayoutBehavior pair = Manager<UIManager>.Instance.AddHorizontalGroup(r.row);
                pair.SetChildAlignment(TextAnchor.MiddleCenter);
                pair.SetPadding(new RectOffset(4, 4, 0, 0));

                UILabelBehavior skill = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(pair, null, true)
                    .SetAlignment(TextAlignmentOptions.Center)
                    .SetWidth(34f);
                skill.SetTooltipProvider(SkillTooltip);
                // The index is the row slot i, not the job column; the job is attached as the
                // object instead.
                skill.SetIndex(i);
                skill.SetObject(a);
                skill.SetAutoSize(true, 10, 14);
                r.jobSkills.Add(skill);

                // Created with no text or click action; the left and right handlers are attached
                // separately below.
                UIButtonBehavior job = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(pair, null, null)
                    .SetAlignment(TextAlignmentOptions.Center)
                    .SetWidth(30f)
                    .SetHeight(30f);
                job.SetFontStyle(FontStyles.Bold);
                job.SetIndex(i);
                job.SetObject(a);
                job.AddRightClickHandler(DecreasePriority);
                job.AddLeftClickHandler(IncreasePriority);
                r.jobPrios.Add(job);
            }
            r.clear = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(r.row, "Clear", ClearCharacter)
                .SetAlignment(TextAlignmentOptions.Center)
                .SetWidth(80f)
                .SetHeight(30f)
                .SetIndex(i);
            rows[i] = r;
        }

        // Padding.
        UIPaddingBehavior pad = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(main).SetHeight(32f);

        // Limits | Priorities.
        UILayoutBehavior left = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(main)
            .SetChildAlignment(TextAnchor.MiddleLeft)
            .SetSpacing(6f)
            .SizeWidthToContent().SizeHeightToContent()
            .SetPivot(Vector2.zero).SetAnchoredPositionWithAnchors(new Vector3(36f, 36f), Vector2.zero, Vector2.zero);
        // Starts activated to match limits being false initially.
        prioritiesButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(left, "Priorites", Priorities)
            .SetActivated(true)
            .SetWidth(80f);
        limitsButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(left, "Limits", Limits)
            .SetWidth(80f);

        // Autonomous | -button
        UILayoutBehavior right = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(main)
            .SetChildAlignment(TextAnchor.MiddleRight)
            .SetSpacing(6f)
            .SizeWidthToContent().SizeHeightToContent()
            .SetPivot(new Vector2(1f, 0f)).SetAnchoredPositionWithAnchors(new Vector3(-52f, 36f), new Vector2(1f, 0f), new Vector2(1f, 0f));
        Manager<UIManager>.Instance.AddLabel(right, "Autonomous", false)
            .SetAlignment(TextAlignmentOptions.Right)
            .SetWidth(100f);
        // Initial toggle state is taken from the current global auto-assign setting.
        autoAssign = Manager<UIManager>.Instance.AddToggle(right, ToggleAutoAssign).SetValue(Manager<CommandManager>.Instance.autoAssignJobs);
        autoAll = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(right, "Auto Fill", AutoAll)
            .SetWidth(80f);

        // Close.
        Manager<UIManager>.Instance.AddPadding(window).SetHeight(12f);
        // Closing goes through the tools manager, which disables this window and triggers
        // OnDisable.
        Manager<UIManager>.Instance.AddButton(window, "Close", Manager<ToolsManager>.Instance.DeactivateAll)
            .SetWidth(250f);

        // Do refreshing at the end
        Manager<ToolsManager>.Instance.PushToolbarInFront();
        Refresh();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Marks research as dirty and undoes the toolbar push made in Awake.
        Manager<ResearchManager>.Instance.ResearchDirty();
        Manager<ToolsManager>.Instance.PopToolbarInFront();
    }

    /// <summary>
    /// Passes the full character count; the scroll list then calls FilterEntry and DispRow or
    /// DispBlankRow for the visible slots.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();

        // Fill the job scroll list with entries from the player faction, which might have changed.
        jobScroll.Refresh(Manager<FactionManager>.Instance.playerFaction.characters.Count);

        // Housekeeping.
        clearAll.SetUsable(!Manager<CommandManager>.Instance.autoAssignJobs);
        autoAll.SetUsable(!Manager<CommandManager>.Instance.autoAssignJobs);
        autoAll.SetUsable(!Manager<CommandManager>.Instance.autoAssignJobs);
    }

    /// <summary>
    /// In limit mode the view is refreshed every frame so logged time stays current; the priority
    /// view refreshes only after actions.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (limits)
        {
            Refresh();
        }
    }

    // Row model.
    private class JobMatrixRow
    {
        /// <summary>
        /// Null while the row is blank; set by DispRow.
        /// </summary>
        public Character character;
        public UILayoutBehavior row;
        public UILabelBehavior name;
        /// <summary>
        /// Indexed by job column, in CommandManager.jobs order, parallel to jobPrios.
        /// </summary>
        public List<UILabelBehavior> jobSkills = new List<UILabelBehavior>();
        public List<UIButtonBehavior> jobPrios = new List<UIButtonBehavior>();
        public UIButtonBehavior clear;
    }
}
