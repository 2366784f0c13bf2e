/*
 * Builds a browser of specifications once the title, actor and list have been set, since Start
 * reads them. Consecutive specifications with the same floored priority/10 share a row. Each gets
 * a panel with its name, a tile-count line for sized room types, and its Specification entries
 * evaluated against the testing actor. Results are coloured green or red. After the first
 * specification that passes, the testing actor is dropped, so later specifications are evaluated
 * with a null actor.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UISpecificationsCell
{
    public Specifications specs;
    public UIElementBehavior panel;
    public UILabelBehavior name;
    public List<UILabelBehavior> requirements = new List<UILabelBehavior>();
}

public class UISpecificationsWindowContents : UIWindowContents
{
    private const float BetweenPriorities = 120f;
    private const float BetweenCells = 20f;
    protected UIScrollView scrollView;
    
    protected string title;
    protected Actor actor;
    protected List<Specifications> specifications;

    public void SetTitle(string title)
    {
        this.title = title;
    }

    public void SetActor(Actor actor)
    {
        this.actor = actor;
    }

    public void SetSpecifications(List<Specifications> specifications)
    {
        this.specifications = specifications;
    }

    protected override void Start()
    {
        base.Start();
        ((UIWindowBehavior)window.SetChildAlignment(TextAnchor.MiddleCenter).SetSpacing(6f)).SetEscapeCloses(true);
        Manager<UIManager>.Instance.AddLabel(window, title)
            .SetFontStyle(FontStyles.Bold)
            .SetFontSize(24)
            .SetAlignment(TextAlignmentOptions.Center)
            .SetFontColor(ManagerBehavior.Instance.titleTextColor)
            .SetWidth(800)
            .SetHeight(40);
        // Example: a 1920-pixel-wide screen at UI scale 1.5 gives a width of floor(1440 / 1.5) =
        // 960.
        scrollView = (UIScrollView)Manager<UIManager>.Instance.AddScrollView(window).SetWidth(OctoberMath.FloorToInt(Screen.width*0.75f/Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale"))).SetHeight(OctoberMath.FloorToInt(Screen.height*0.75f/Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale")));
        
        UILayoutBehavior column = Manager<UIManager>.Instance.AddVerticalGroup(scrollView.content);
        column.SetSpacing(8f);
        
        UILayoutBehavior currentRow = null;
        // Band of the current row; a spec whose band differs opens a new row, e.g. priorities 5,
        // 12 and 18 give bands 0, 1 and 1 and so two rows.
        int currentPriority = -1;
        Actor allowTestingActor = actor;
        foreach (Specifications spec in specifications)
        {
            if (OctoberMath.FloorToInt(spec.priority/10f) != currentPriority)
            {
                currentRow = Manager<UIManager>.Instance.AddHorizontalGroup(column);
                currentRow.SetSpacing(8f);
                currentPriority = OctoberMath.FloorToInt(spec.priority/10f);
            }
            UISpecificationsCell cell = new UISpecificationsCell();
            cell.specs = spec;
            cell.panel = Manager<UIManager>.Instance.AddWindow(currentRow);
            cell.name = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(cell.panel, spec.name).SetFontColor(ManagerBehavior.Instance.headerTextColor);
            bool indicateSuccess = true;
            // Only room types with a positive size show a tile line; it is coloured only when the
            // testing actor is a room actor, by comparing its tile count with the size.
            if (spec as RoomType is { } roomSpecifications && roomSpecifications.size > 0)
            {
                UILabelBehavior roomSize = Manager<UIManager>.Instance.AddLabel(cell.panel, roomSpecifications.size + "  Tiles");
                if (allowTestingActor is RoomActor roomActor)
                {
                    roomSize.SetFontColor(roomActor.tileIndex.Count >= roomSpecifications.size ? Color.green : Color.red);
                    indicateSuccess &= (roomActor.tileIndex.Count >= roomSpecifications.size);
                }
            }
            if (spec.specifications.Count > 0)
            {
                // The pooled list starts with the actor's belonging children and is passed by
                // reference to each Evaluate; the reference held afterwards is the one released.
                List<BelongingFacet> allowedBelongings = Specification.AllocWorkspace();
                if (allowTestingActor is { } actor)
                {
                    BelongingFacet belongingFacet = actor.GetFacet<BelongingFacet>();
                    if (belongingFacet is not null && belongingFacet.children is not null)
                        allowedBelongings.AddRange(belongingFacet.children);
                }

                UILabelBehavior allLabel = null;
                if (spec.specifications.Count > 1)
                {
                    allLabel = Manager<UIManager>.Instance.AddLabel(cell.panel, "All of");
                }
                foreach (Specification specification in spec.specifications)
                {
                    // With &= the call on the right always runs, so every entry is evaluated and
                    // displayed even after one fails; the last argument is 1 only when the "All
                    // of" header exists.
                    indicateSuccess &= specification.Evaluate(allowTestingActor, ref allowedBelongings, allLabel != null? 1 : 0, cell.panel);
                }
                if (allowTestingActor is not null && allLabel is not null)
                    allLabel.SetFontColor(indicateSuccess ? Color.green : Color.red);

                Specification.ReleaseWorkspace(allowedBelongings);
            }
            // From here on later specifications get a null actor.
            if (indicateSuccess)
                allowTestingActor = null;
        }
        
        Manager<UIManager>.Instance.AddButton(window, "Close", Manager<BelongingsManager>.Instance.HideSpecificationsBrowser);
    }
}
