/*
 * Window page showing one tip's caption and details, with a dismiss toggle and a Close button.
 * SetTip must be called before Start, because Start builds the whole layout and reads the tip's
 * caption and details.
 */
using UnityEngine;
using TMPro;

public class UITipPageWindowContents : UIWindowContents
{
    public TipDefinition tip { get; private set; }

    UIToggleBehavior dismissToggle;

    public void SetTip(TipDefinition tip)
    {
        this.tip = tip;
    }

    void Close()
    {
        // Destroys the entire window GameObject, not just these contents.
        Destroy(window.gameObject);
    }

    protected override void Start()
    {
        base.Start();

        window.SetChildAlignment(TextAnchor.UpperCenter);

        window.SetPadding(new RectOffset(12,12,12,12));
        window.SetSpacing(12);

        // The title uses a fixed 400 by 27 size, while the details wrap at 400 and grow in height
        // to fit their content.
        Manager<UIManager>.Instance.AddLabel(window, $"Tip: {tip.caption}")
            .SetFontStyle(FontStyles.Bold)
            .SetFontSize(22f)
            .SetAlignment(TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetWidth(400).SetHeight(27);

        Manager<UIManager>.Instance.AddLabel(window, tip.details)
            .SetAlignment(TextAlignmentOptions.Center).SetWrapping(true).SizeHeightToContent().SetWidth(400f);

        UILayoutBehavior layout = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.MiddleCenter);
        Manager<UIManager>.Instance.AddLabel(layout, "Dismiss: ")
            .SetAlignment(TextAlignmentOptions.Right).SizeWidthToContent();

        dismissToggle = Manager<UIManager>.Instance.AddToggle(layout);

        Manager<UIManager>.Instance.AddButton(window, "Close", Close).SetWidth(400);
    }
}
