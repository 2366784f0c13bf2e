/*
 * Schedules a credits sequence on enable. After a half-second rest, each page is activated and
 * faded in and a checkpoint is set. Every page except the last is then held for three seconds,
 * faded out, deactivated and followed by a quarter-second gap. Fades cover every Image and
 * TextMeshProUGUI under the page and run together inside one batch. The checkpoints let a skip on
 * the controller stop once the next page has fully appeared.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UICreditsRoller : UIElementBehavior
{
    public List<Transform> pages;
    public UIAnimationController anims;

    public void ShowPage(Transform page)
    {
        // Activation is queued at End() before the batch, so it lands at the same time the fades
        // begin.
        this.anims.AnimateAction(this.anims.End(), () => page.gameObject.SetActive(true));
        using (var anim = anims.Batch())
        {
            foreach (var sprite in page.GetComponentsInChildren<Image>())
            {
                // Alpha is zeroed now, when the fade is scheduled, so the fade's start color read
                // next is transparent.
                sprite.color = sprite.color.WithAlpha(0f);
                anims.AnimateColor(
                    start: anims.End(),
                    end: anims.End() + 0.5f,
                    anim: x => {
                        sprite.color = x;
                        // The delegate must return an element, so the roller itself is returned.
                        return this;
                    },
                    from: sprite.color,
                    to: sprite.color.WithAlpha(1f),
                    function: EasingFunction.Ease.EaseInExpo
                );
            }
            foreach (var text in page.GetComponentsInChildren<TextMeshProUGUI>())
            {
                text.color = text.color.WithAlpha(0f);
                anims.AnimateColor(
                    start: anims.End(),
                    end: anims.End() + 0.5f,
                    anim: x => {
                        text.color = x;
                        return this;
                    },
                    from: text.color,
                    to: text.color.WithAlpha(1f),
                    function: EasingFunction.Ease.EaseInExpo
                );
            }
        }
    }
    public void HidePage(Transform page)
    {
        using (var anim = anims.Batch())
        {
            foreach (var sprite in page.GetComponentsInChildren<Image>())
            {
                anims.AnimateColor(
                    start: anims.End(),
                    end: anims.End() + 0.5f,
                    anim: x => {
                        sprite.color = x;
                        return this;
                    },
                    from: sprite.color.WithAlpha(1f),
                    to: sprite.color.WithAlpha(0f),
                    function: EasingFunction.Ease.EaseOutExpo
                );
            }
            foreach (var text in page.GetComponentsInChildren<TextMeshProUGUI>())
            {
                anims.AnimateColor(
                    start: anims.End(),
                    end: anims.End() + 0.5f,
                    anim: x => {
                        text.color = x;
                        return this;
                    },
                    from: text.color.WithAlpha(1f),
                    to: text.color.WithAlpha(0f),
                    function: EasingFunction.Ease.EaseOutExpo
                );
            }
        }
        // Queued after the batch closes, so End() is the end of the fade-out and the page is
        // deactivated only once it is invisible.
        this.anims.AnimateAction(this.anims.End(), () => page.gameObject.SetActive(false));
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        anims.AddRest(0.5f);
        // With the clock at 0 on enable, the first page is activated and fades from 0.5 to 1.0,
        // checkpoint at 1.0. It is held to 4.0, fades out by 4.5 and is followed by a gap to 4.75.
        // The next page then fades from 4.75 to 5.25, with its checkpoint at 5.25.
        for (int i = 0; i < this.pages.Count; i++)
        {
            ShowPage(this.pages[i]);

            anims.AddCheckpoint();
            // The last page is never hidden and stays on screen.
            if (i < pages.Count - 1)
            {
                this.anims.AddRest(this.anims.End() + 3f);
                this.HidePage(this.pages[i]);
                this.anims.AddRest(this.anims.End() + 0.25f);
            }
        }
    }
}
