/*
 * Describes properties shown for the current selection. Each has a name, a count of selected items
 * it applies to and an order, all reset before a new tally. The labeled variants build a
 * horizontal row with an optional name label, shown only while the count is above zero. The
 * single-subject variant adds a label with the subject's name and an opinions tooltip.
 */
using UnityEngine;

public abstract class SelectedProperty : IOctSaveIgnore
{
    public string name;
    public int count;

    public int order = int.MaxValue;

    public virtual void ResetCounts()
    {
        count = 0;
        order = int.MaxValue;
    }

    public abstract int typeOrder
    {
        get;
    }

    public virtual bool HasUI() { return false; }
    public virtual void AddUI(UIElementBehavior parent) { }
    public virtual void UpdateUI() { }
}

public abstract class LabeledSelectedProperty : SelectedProperty
{
    protected UILayoutBehavior horiz;

    public override void AddUI(UIElementBehavior parent)
    {
        horiz = Manager<UIManager>.Instance.AddHorizontalGroup(parent);
        horiz.SetChildAlignment(TextAnchor.MiddleLeft);
        horiz.gameObject.SetActive(count > 0);
        if (name != null)
        {
            Manager<UIManager>.Instance.AddLabel(horiz, name)
                .SetFontColor(ManagerBehavior.Instance.textColor)
                .SetAutoSize(true, 10, 14)
                .SetAlignment(TMPro.TextAlignmentOptions.MidlineLeft)
                .SetWidth(100);
        }
    }

    public override bool HasUI() { return horiz != null; }
    /// <summary>
    /// Needs AddUI to have run first, since horiz is only created there; HasUI reports whether it
    /// has.
    /// </summary>
    public override void UpdateUI() { horiz.gameObject.SetActive(count > 0); }
}

public class SingleSubjectSelectedProperty : LabeledSelectedProperty
{
    public ISubject subject;
    protected UILabelBehavior label;

    public override int typeOrder => 0;

    /// <summary>
    /// Shows "None" after ResetCounts has cleared the subject.
    /// </summary>
    public string text => subject == null ? "None" : subject.GetName();

    public override void ResetCounts()
    {
        base.ResetCounts();
        subject = null;
    }

    private void Tooltip(UIWindowBehavior popup)
    {
        // Adds no tooltip content while no subject is set.
        if (subject != null)
        {
            UIOpinionsWindowContents.BucketOpinions(subject, true);
            UIOpinionsWindowContents.InstanceTooltip(popup, subject, "Opinions");
        }
    }

    public override void AddUI(UIElementBehavior parent)
    {
        base.AddUI(parent);
        label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(horiz, text, true)
            .SetFontColor(Color.white)
            .SetTooltipProvider(Tooltip)
            .SizeWidthToContent();
    }

    public override void UpdateUI()
    {
        base.UpdateUI();
        label.SetText(text);
    }
}
