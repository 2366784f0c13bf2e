/*
 * Builds the schedule window. It is a grid with one row per visible kingdom member and 24 hour
 * cells coloured by each hour's assignment, followed by a palette of assignment buttons, an
 * autonomous toggle and a Clear button. The scroll list reuses CharacterRows display rows, filling
 * member entries through DisplayCharacter and unused rows through DisplayBlankCharacter. A palette
 * click stores the chosen assignment. Pressing an hour cell writes that assignment into the
 * character's schedule, and holding the button while entering other cells paints them too.
 * Autonomous mode makes the palette and cells unusable and drops the selection.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Events;

public class UIScheduleWindowContents : UIWindowContents
{
    /// <summary>
    /// Count of reusable display rows; the row arrays below are sized from it and the scroll list
    /// shows this many members at a time.
    /// </summary>
    public const int CharacterRows = 12;
    
    private UILayoutBehavior headerRow;
    private UIVerticalScrollList characterList;
    private UILabelBehavior[] characterName = new UILabelBehavior[CharacterRows];
    /// <summary>
    /// Indexed by display row and hour; each cell's index is its hour, which the click handlers use
    /// as the schedule slot.
    /// </summary>
    private UIColorButtonBehavior[,] characterHour = new UIColorButtonBehavior[CharacterRows, 24];
    private UILayoutBehavior paletteRow;
    private UIButtonBehavior autoAll;
    private UIToggleBehavior autoAssign;
    private List<UIColorButtonBehavior> assignmentButtons = new List<UIColorButtonBehavior>();
    /// <summary>
    /// Assignment picked from the palette; while null, presses on hour cells change nothing.
    /// </summary>
    private CharacterScheduleAssignment assignment = null;

    /// <summary>
    /// disp is the display row and entry the index into the player kingdom's members. Each hour
    /// cell takes the colour of the assignment looked up by that hour's schedule code, is usable
    /// only when autonomous scheduling is off, and stores the character so the handlers know whose
    /// schedule to edit.
    /// </summary>
    private void DisplayCharacter(int disp, int entry)
    {
        Character character = Manager<KingdomManager>.Instance.playerKingdom.members[entry].character;
        characterName[disp]
            .SetText(character.GetShortName())
            .SetFontColor(CharacterBehavior.GetCharacterColor(character, false));
        for (int i = 0; i < 24; i++)
        {
            characterHour[disp, i]
                .SetBackgroundColor(Manager<CharacterManager>.Instance.GetAssignmentByCode(character.GetScheduleAt(i)).color)
                .SetUsable(!Manager<CharacterManager>.Instance.autonomousSchedule)
                .SetHidden(false)
                .SetObject(character);
        }
    }

    /// <summary>
    /// Clearing each cell's object makes the Character check in ClickedSchedule and DraggedInto
    /// fail for blank rows.
    /// </summary>
    private void DisplayBlankCharacter(int disp)
    {
        characterName[disp].SetText("");
        for (int i = 0; i < 24; i++)
        {
            characterHour[disp, i]
                .SetHidden(true)
                .SetObject(null);
        }
    }

    /// <summary>
    /// Empties every member's schedule, then redisplays and drops the palette selection, so further
    /// presses paint nothing until an assignment is picked again.
    /// </summary>
    private void ClearAll()
    {
        foreach (Pawn member in Manager<KingdomManager>.Instance.playerKingdom.members)
        {
            member.character.ClearSchedule();
        }
        Refresh();
        this.assignment = null;
    }

    private void ToggleAutoAssign(UIToggleBehavior.Value value)
    {
        // The flag is set before Refresh so the redisplayed hour cells pick up the new usability.
        Manager<CharacterManager>.Instance.SetAutonomousSchedule(value == UIToggleBehavior.Value.On);
        Refresh();
        if (Manager<CharacterManager>.Instance.autonomousSchedule)
        {
            foreach (UIColorButtonBehavior button in assignmentButtons) button.SetUsable(false);
            this.assignment = null;
        }
        else
        {
            foreach (UIColorButtonBehavior button in assignmentButtons) button.SetUsable(true);
        }
    }

    private void ClickedAssignment()
    {
        // Palette clicks are ignored in autonomous mode.
        if (UIElementBehavior.current.obj is CharacterScheduleAssignment assignment && !Manager<CharacterManager>.Instance.autonomousSchedule)
        {
            this.assignment = assignment;
            // Only the clicked button stays activated; the comparison with the current element
            // deactivates all the others.
            foreach (UIColorButtonBehavior button in assignmentButtons) button.SetActivated(button == UIElementBehavior.current);
        }
    }

    /// <summary>
    /// Set by a press on an hour cell and cleared when the pointer enters a cell with the left
    /// button up, so hover-painting only follows a press that began on a cell.
    /// </summary>
    private bool dragCheck;
    private void ClickedSchedule()
    {
        if (this.assignment != null)
        {
            if (UIElementBehavior.current.obj is Character character)
            {
                // The element's index is the hour given through SetIndex, so this writes exactly
                // the pressed slot.
                character.SetSchedule(UIElementBehavior.current.index, this.assignment.code);
                if (UIElementBehavior.current is UIColorButtonBehavior colorButton)
                {
                    dragCheck = true;
                    colorButton.clickable.Clicked();
                    // The colour is set directly so the cell shows the new assignment without a
                    // full Refresh.
                    colorButton.SetBackgroundColor(this.assignment.color);
                }
            }
        }
    }

    /// <summary>
    /// Mouse-enter handler for hour cells. Example: press on hour 3, hold, and move across hours 4
    /// and 5, and all three slots get the selected code; entering any cell with the button released
    /// resets dragCheck.
    /// </summary>
    private void DraggedInto()
    {
        if (Input.GetMouseButton(0))
        {
            if (dragCheck)
            {
                if ((this.assignment != null))
                {
                    if (UIElementBehavior.current.obj is Character character)
                    {
                        character.SetSchedule(UIElementBehavior.current.index, this.assignment.code);
                        if (UIElementBehavior.current is UIColorButtonBehavior colorButton)
                        {
                            colorButton.SetBackgroundColor(this.assignment.color);
                            colorButton.clickable.Clicked();
                        }
                    }
                }

            }
        }
        else
        {
            dragCheck = false;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        ((UIWindowBehavior)this.window.SetChildAlignment(TextAnchor.MiddleCenter).SetSpacing(6f)).SetColor(Color.clear);
        
        Manager<UIManager>.Instance.AddLabel(this.window, "Schedule")
            .SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps)
            .SetFont(ManagerBehavior.Instance.texturina)
            .SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
            .SetFontSize(30)
            .SetAlignment(TextAlignmentOptions.Center)
            .SizeWidthToContent()
            .SizeHeightToContent();

        // Side length in pixels of an hour cell; the header hour labels use the same width so the
        // columns line up.
        const int characterHourSize = 27;
        
        UIWindowBehavior window = Manager<UIManager>.Instance.AddWindow(this.window);
            window.SetSprite(ToolsUIAssets.Instance.window);
            window.SetPadding(new RectOffset(36, 36, 36, 36));
            window.SetSpacing(6f);
            
            headerRow = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                headerRow.SetChildAlignment(TextAnchor.MiddleLeft).SetSpacing(2f).SetPadding(new RectOffset(8, 24, 0, 0));
                Manager<UIManager>.Instance.AddLabel(headerRow, "Character")
                    .SetFontColor(ManagerBehavior.Instance.headerTextColor)
                    .SetAlignment(TextAlignmentOptions.Center)
                    .SetWidth(125);
                for (int hour = 0; hour < 24; hour++)
                {
                    Manager<UIManager>.Instance.AddLabel(headerRow, hour.ToString())
                        .SetFontColor(ManagerBehavior.Instance.headerTextColor)
                        .SetAlignment(TextAlignmentOptions.Center)
                        .SetWidth(characterHourSize);
                }
        
            // The rows added in the loop below become the list's reusable display rows, filled by
            // the two callbacks.
            characterList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(window, CharacterRows,
                new UIVerticalScrollListEntryDisplayCallback(DisplayCharacter), 
                new UIVerticalScrollListBlankDisplayCallback(DisplayBlankCharacter))
                .SetSpacing(4f);
            for (int disp = 0; disp < CharacterRows; disp++)
            {
                UILayoutBehavior row = Manager<UIManager>.Instance.AddHorizontalGroup(characterList);
                    row.SetChildAlignment(TextAnchor.MiddleLeft).SetSpacing(2f).SetPadding(new RectOffset(8, 8, 0, 0));
                    characterName[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(row, "")
                        .SetAlignment(TextAlignmentOptions.Center)
                        .SetWidth(125);
                    for (int hour = 0; hour < 24; hour++)
                    {
                        // Cells start hidden until DisplayCharacter fills them; a left-button
                        // press starts painting and mouse-enter continues it.
                        characterHour[disp, hour] = (UIColorButtonBehavior)Manager<UIManager>.Instance.AddColorButton(row, null)
                            .SetHidden(true)
                            .SetWidth(characterHourSize)
                            .SetHeight(characterHourSize)
                            .SetIndex(hour)
                            .AddLeftDownHandler(ClickedSchedule)
                            .AddMouseEnterHandler(DraggedInto);
                    }
                }
        
            paletteRow = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                paletteRow.SetChildAlignment(TextAnchor.UpperLeft).SetSpacing(4f);
                // Pushes the palette to the right. With 4 assignments the width is 609 - 200 - (16
                // - 1) = 394.
                Manager<UIManager>.Instance.AddPadding(paletteRow)
                    .SetWidth(609 - 50*Manager<CharacterManager>.Instance.scheduleAssignments.Count - (4*Manager<CharacterManager>.Instance.scheduleAssignments.Count - 1));
                Manager<UIManager>.Instance.AddLabel(paletteRow, "Autonomous")
                    .SetAlignment(TextAlignmentOptions.Right)
                    .SetHeight(28)
                    .SetWidth(100);
                autoAssign = Manager<UIManager>.Instance.AddToggle(paletteRow, ToggleAutoAssign)
                    .SetValue(Manager<CharacterManager>.Instance.autonomousSchedule);
                foreach (CharacterScheduleAssignment assignment in Manager<CharacterManager>.Instance.scheduleAssignments)
                {
                    // Each palette button carries its assignment as its object, which
                    // ClickedAssignment reads back.
                    assignmentButtons.Add((UIColorButtonBehavior)Manager<UIManager>.Instance.AddColorButton(paletteRow, ClickedAssignment)
                        .SetBackgroundColor(assignment.color)
                        .SetText(assignment.name)
                        .SetWidth(50)
                        .SetHeight(50)
                        .SetObject(assignment));
                }
                autoAll = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(paletteRow, "Clear", ClearAll).SetWidth(80);
        Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(12);
        Manager<UIManager>.Instance.AddButton(this.window, "Close", Manager<ToolsManager>.Instance.DeactivateAll).SetWidth(250);

        // Gives the palette the same usability for the starting mode that ToggleAutoAssign sets on
        // later changes.
        if (Manager<CharacterManager>.Instance.autonomousSchedule)
            foreach (UIColorButtonBehavior button in assignmentButtons) button.SetUsable(false);
        else
            foreach (UIColorButtonBehavior button in assignmentButtons) button.SetUsable(true);
        
        Refresh();
    }

    /// <summary>
    /// Paired with the pop in OnDisable so that each enable is matched by one pop.
    /// </summary>
    private void OnEnable()
    {
        Manager<ToolsManager>.Instance.PushToolbarInFront();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Manager<ToolsManager>.Instance.PopToolbarInFront();
    }

    public override void Refresh()
    {
        base.Refresh();
        if (Manager<FactionManager>.Instance.playerFaction != null)
        {
            // The member count tells the list how many entries exist; display rows beyond it are
            // shown blank.
            characterList.Refresh(Manager<KingdomManager>.Instance.playerKingdom.members.Count);
        }
    }
}
