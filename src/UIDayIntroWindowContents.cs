/*
 * Shows the date for a new day as text typed letter by letter and plays the intro sound. After
 * five seconds of real time it fades out and plays the sound again. It closes once faded.
 * Destroying it tells TimeManager to clear the day intro.
 */
using UnityEngine;

public class UIDayIntroWindowContents : UIWindowContents
{
    private UILabelBehavior      label;
    private LetterByLetterBehavior letterByLetter;
    private float remaining;

    protected override void Awake()
    {
        base.Awake();
        ((UILayoutBehavior)((UIWindowBehavior)window.SetChildAlignment(TextAnchor.MiddleCenter))
              .SetSprite(ManagerBehavior.Instance.BlankSprite)
              .SetRaycastTarget(false))
              .SetPadding(new RectOffset(0, 0, 12, 12));

        label = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(window, "")
                                                   .SetAlignment(TMPro.TextAlignmentOptions.Top)
                                                   .SetFont(ManagerBehavior.Instance.fastHand)
                                                   .SetFontSize(40f)
                                                   .SetWrapping(true)
                                                   .SetWidth(400f)
                                                   .SetHeight(200f);

        // The typing component sits on this window's own object and writes into label, with speech
        // mode turned off.
        letterByLetter = gameObject.AddComponent<LetterByLetterBehavior>();
        letterByLetter.SetLabel(label);
        letterByLetter.SetIsSpeech(false);
        // The line uses the TextMeshPro <br> tag to split the date over two lines.
        letterByLetter.SetLine($"{StatusUIAssets.Instance.NumberText(Manager<TimeManager>.Instance.day - 1)} Day of {Manager<TimeManager>.Instance.year},<br>" +
                               $"Year {Manager<TimeManager>.Instance.cycleYear} of {Manager<TimeManager>.Instance.season}");

        Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("DayIntro"));

        // Seconds of unscaled time before the fade-out starts.
        remaining = 5f;
    }

    /// <summary>
    /// Clears the intro on destruction, whatever way the window is removed.
    /// </summary>
    public void OnDestroy()
    {
        Manager<TimeManager>.Instance.ClearDayIntro();
    }

    protected override void Update()
    {
        base.Update();

        // Dividing deltaTime by timeScale gives real elapsed time. For example, deltaTime 0.04 at
        // timeScale 2 counts 0.02 seconds. At timeScale 0 nothing advances, and no division by
        // zero happens.
        if (Time.timeScale > 0)
        {
            letterByLetter.Tick(Time.deltaTime / Time.timeScale);

            // The countdown phase comes first. After the fade starts, each frame checks for the
            // finished fade and then closes the window.
            if (remaining > 0f)
            {
                remaining -= Time.deltaTime / Time.timeScale;
                if (remaining <= 0)
                {
                    window.FadeOut(0.25f);
                    Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("DayIntro"));
                }
            }
            else
            {
                if (window.IsFaded())
                {
                    window.Close();
                }
            }
        }
    }
}
