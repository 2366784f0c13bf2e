/*
 * Shows queued toasts one at a time in a label at the upper centre of the screen. QueueToast
 * appends messages, but drops them while squelch is set. Squelch is set at start and on reset, and
 * it is cleared on the first tick that is not blocked by an open scene, disabled game UI or
 * pending new-objective contents. Each unblocked tick advances an unscaled clock, fades the active
 * toast in and out, and clears it when its time ends. When nothing is showing, the tick removes
 * the highest-priority eligible toast from the queue, displays it and plays a stinger.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class ToastManager : Manager<ToastManager>
{
    [OctSaveIgnoreField]
    float toastDisplayed;

    [OctSaveIgnoreField]
    float cooldown;

    /// <summary>
    /// Starts true, so toasts queued before the first unblocked tick are discarded; ResetGame sets
    /// it again.
    /// </summary>
    [OctSaveIgnoreField]
    protected bool squelch = true;

    /// <summary>
    /// Unscaled seconds accumulated only over unblocked ticks; timing and fades are measured
    /// against it.
    /// </summary>
    [OctSaveIgnoreField]
    float toastTime;

    public List<Toast> toasts { get; private set; } = new List<Toast>();
    public Toast toast { get; private set; }

    [field: OctSaveIgnoreField]
    public UILabelBehavior toastLabel { get; private set; }

    public void QueueToast(string text, ToastStinger stinger = ToastStinger.Neutral, float priority = 0f, string requiredFlowGate = null)
    {
        if (squelch)
        {
            return;
        }

        Toast info = new Toast();
        info.text = text;
        info.displaySeconds = 4f;
        // -1 marks the toast as never expiring in the queue scan.
        info.timeout = -1.0f;
        info.stinger = stinger;
        info.priority = priority;
        info.requiredFlowGate = requiredFlowGate;

        toasts.Add(info);
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();


        // The label is created once with empty text and stays in place; toasts only change its
        // text and colour.
        toastLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(ManagerBehavior.Instance.upperCenter, "")
            .SetAlignment(TextAlignmentOptions.Center).
            SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps)
            .SetFontSize(48f).SetFontColor(ManagerBehavior.Instance.titleTextColor)
            .SizeHeightToContent().SizeWidthToContent();
    }

    public override void ResetGame()
    {
        toasts.Clear();
        toast = null;
        if (toastLabel != null)
        {
            toastLabel.SetText("");
        }
        cooldown = 0f;
        squelch = true;

        base.ResetGame();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (Manager<UIManager>.Instance.sceneStack.Count > 0)
        {
            return;
        }

        if (Manager<UIManager>.Instance.gameUIDisabled > 0)
        {
            return;
        }

        if (Manager<ObjectivesManager>.Instance.newObjectiveContents != null)
        {
            return;
        }

        // Unscaled delta time keeps toast timing independent of the game's time scale.
        toastTime += Time.unscaledDeltaTime;

        squelch = false;

        if (toast != null)
        {
            // For example, a toast displayed at 10 with 4 display seconds is cleared once the
            // clock passes 14.
            if (toastTime > toastDisplayed + toast.displaySeconds)
            {
                toast = null;
                toastLabel.SetText("");
                cooldown = 0f;
            }
            else
            {
                Color c = ManagerBehavior.Instance.titleTextColor;
                // Alpha ramps over 0.5 seconds at each end: 0.25 seconds after display gives 0.5,
                // and 3.75 seconds into a 4-second toast gives 0.5.
                if (toastTime - toastDisplayed < 0.5f)
                {
                    c.a = (toastTime - toastDisplayed) * 2f;
                }
                else if (toastTime - toastDisplayed > toast.displaySeconds - 0.5f)
                {
                    c.a = (toast.displaySeconds - (toastTime - toastDisplayed)) * 2f;
                }
                toastLabel.SetFontColor(c);
            }
        }

        if (toast == null)
        {
            if (cooldown > 0f)
            {
                cooldown -= Time.unscaledDeltaTime;
            }
            else
            {
                // -1 normally admits priority-0 toasts. In combat, or while the ruler info is not
                // current, the threshold is 0, so only positive priorities can show.
                float maxPriority = -1f;

                if (ManagerBehavior.Instance.inCombat)
                {
                    maxPriority = 0f;
                }
                else if (Manager<KingdomManager>.Instance.playerKingdom != null && !Manager<KingdomManager>.Instance.playerKingdom.rulerInfo.current)
                {
                    maxPriority = 0f;
                }

                for (int i=0;i < toasts.Count;)
                {
                    // Expired toasts are removed without advancing i, because RemoveAt shifts the
                    // next toast into this index.
                    if (toasts[i].timeout > -1f && toasts[i].timeout < toastTime)
                    {
                        toasts.RemoveAt(i);
                        continue;
                    }

                    // Toasts whose flow gate is closed stay queued for a later tick.
                    if (toasts[i].requiredFlowGate != null && !Manager<FlowManager>.Instance.IsGateOpen(toasts[i].requiredFlowGate))
                    {
                        ++i;
                        continue;
                    }

                    // The strict comparison keeps the earliest queued toast among equal
                    // priorities.
                    if (toasts[i].priority > maxPriority)
                    {
                        toast = toasts[i];
                        maxPriority = toasts[i].priority;
                    }

                    ++i;
                }

                if (toast != null)
                {
                    toasts.Remove(toast);
                    toastLabel.SetText(toast.text);
                    // The toast starts fully transparent and the fade-in branch raises its alpha
                    // on the following ticks.
                    toastLabel.SetFontColor(Color.clear);
                    toastDisplayed = toastTime;
                    // Positive toasts and all other non-neutral toasts play their stinger with
                    // true; neutral toasts pass false.
                    if (toast.stinger == ToastStinger.Positive)
                    {
                        Manager<MusicManager>.Instance.PlayStinger("/Music/positiveToast.ogg", true);
                    }
                    else if (toast.stinger == ToastStinger.Neutral)
                    {
                        Manager<MusicManager>.Instance.PlayStinger("/Music/neutralToast.ogg", false);
                    }
                    else
                    {
                        Manager<MusicManager>.Instance.PlayStinger("/Music/negativeToast.ogg", true);
                    }
                }
            }
        }
    }
}
