/*
 * Reveals a text label a few characters at a time and plays a voice sound as characters appear.
 * SetLine formats the line and installs it with zero characters visible: speech is quoted, and
 * thoughts are italic with a thought sprite in front. Tick is called each frame and counts down
 * nextChar. Each time nextChar runs out, Tick reveals more characters and adds a delay chosen by
 * the last character. Once the whole line shows, the timer becomes a hold time that can drive a
 * fade and then clear. The label should be set before SetLine, which does nothing without one.
 */
using UnityEngine;
using TMPro;


public class LetterByLetterBehavior : MonoBehaviour
{
    /// <summary>
    /// Seconds until the next reveal. Once the line is fully shown, it becomes the hold time left,
    /// read by the fade and FadeRemaining.
    /// </summary>
    private float nextChar;
    /// <summary>
    /// Time since startup, in real seconds, before which no new voice sound may start. It is reset
    /// to 0 per line so the first spoken character can play.
    /// </summary>
    private float nextVocalization;
    public UITextBehavior label { get; private set; }
    public void SetLabel(UITextBehavior label)
    {
        this.label = label;
    }

    public bool isSpeech { get; private set; } = true;
    public void SetIsSpeech(bool isSpeech)
    {
        this.isSpeech = isSpeech;
    }

    public IConversationSpeaker speaker { get; private set; }
    public void SetSpeaker(IConversationSpeaker speaker)
    {
        this.speaker = speaker;
    }

    public Transform worldTransform { get; private set; }
    public void SetWorldTransform(Transform worldTransform)
    {
        this.worldTransform = worldTransform;
    }

    public string line { get; private set; }
    /// <summary>
    /// True after revealing a character of a non-thought line. It goes false on punctuation and
    /// when the line ends.
    /// </summary>
    public bool flap { get; private set; }
    public bool isThought { get; private set; }
    public bool isUI { get; private set; }
    public void SetIsUI(bool isUI)
    {
        this.isUI = isUI;
    }
    public bool fade { get; private set; }
    public void SetLine(string line, bool isThought = false, bool isUI = false, bool fade = false)
    {
        if(label == null)
        {
            return;
        }
        // A null line skips formatting and the timer reset, but the label text is still replaced
        // and its visible count zeroed.
        if(line != null)
        {
            this.isThought = isThought;
            if (isSpeech)
            {
                if (isThought)
                {
                    label.SetFontStyle(FontStyles.Italic);
                    line = "<sprite name=\"thought\">" + line;
                }
                else
                {
                    label.SetFontStyle(FontStyles.Normal);
                    line = "\"" + line + "\"";
                }
            }
            else
            {
                label.SetFontStyle(FontStyles.Normal);
            }
            // The first character appears after a quarter second.
            nextChar = 0.25f;
            nextVocalization = 0f;
        }
        this.isUI = isUI;
        this.fade = fade;
        label.SetText(line);
        label.SetMaxVisibleCharacters(0);
        // Restores full opacity in case an earlier fade lowered it.
        label.SetFontColor(OctoberUtils.WithAlpha(label.fontColor, 1f));
    }

    public void Clear()
    {
        if(label != null)
        {
            label.SetText(null);
            label.SetMaxVisibleCharacters(0);
        }
    }

    public bool Done()
    {
        // Compares the visible count with the label's stripped text, not with the raw line passed
        // to SetLine.
        return !HasLine() || label.GetMaxVisibleCharacters() == label.strippedText.Length;
    }

    public float FadeRemaining()
    {
        if(Done())
        {
            return nextChar;
        }
        // While characters are still being revealed, a fixed 2 is reported. Once done, the
        // remaining hold time is reported instead, which starts at 2.5.
        return 2f;
    }

    public bool HasLine()
    {
        return label != null && label.strippedText != null;
    }

    public void Tick(float dt)
    {
        if (HasLine())
        {
            // The timer keeps running after the line is done, which drives the fade below.
            nextChar -= dt;

            if(Done())
            {
                if(fade)
                {
                    if(nextChar <= 0f)
                    {
                        Clear();
                    }
                    else
                    {
                        // Alpha is nextChar × 2, clamped to [0, 1]. With 2.5 s left it stays 1, at
                        // 0.25 s it is 0.5, and at 0 the label clears. Only the last half second
                        // visibly fades.
                        label.SetFontColor(OctoberUtils.WithAlpha(label.fontColor, Mathf.Clamp(nextChar * 2f, 0f, 1f)));
                    }
                }
                return;
            }

            // A long frame can cover several reveal steps. Each pass adds its delay to nextChar
            // until the timer is positive again.
            while (nextChar <= 0f)
            {
                flap = !isThought;

                char c = '\0';
                // Reveals one character per pass and stops when both the character just revealed
                // and the next one are not skip characters, or when the text ends. A skip
                // character is therefore revealed together with its neighbour, never on its own.
                while (true)
                {
                    label.SetMaxVisibleCharacters(label.GetMaxVisibleCharacters() + 1);
                    if (label.GetMaxVisibleCharacters() >= label.strippedText.Length)
                    {
                        break;
                    }
                    // c is the last revealed character. If the end was reached first it stays
                    // '\0', but the end check below breaks out before c is used.
                    c = label.strippedText[label.GetMaxVisibleCharacters() - 1];
                    if (!Manager<UIManager>.Instance.IsSkip(c))
                    {
                        char n = label.strippedText[label.GetMaxVisibleCharacters()];
                        if (!Manager<UIManager>.Instance.IsSkip(n))
                        {
                            break;
                        }
                    }
                };

                float volume = 1f;
                string voice = "Writing";
                // A speaker voice replaces the default "Writing" sound and halves the volume.
                if (speaker != null && speaker.GetVoice() != null)
                {
                    voice = speaker.GetVoice();
                    volume = 0.5f;
                }

                if (label.GetMaxVisibleCharacters() == label.strippedText.Length)
                {
                    // After the last character the line is held for 2.5 s. This is the time
                    // FadeRemaining and the fade work from.
                    nextChar = 2.5f;
                    flap = false;
                    break;
                }

                // Punctuation adds a 0.2 s pause and plays no sound.
                if (Manager<UIManager>.Instance.IsPunctuation(c))
                {
                    nextChar += 0.2f;
                    flap = false;
                }
                else
                {
                    // Only one voice sound plays at a time. A new one may start only after the
                    // previous sound's duration plus a random gap.
                    if (Time.realtimeSinceStartup > nextVocalization)
                    {
                        float pitch = OctoberMath.DistributedRandom(0.99375f, 1.00625f, 2f);
                        if (speaker != null)
                        {
                            pitch += speaker.GetPitch();
                        }
                        float duration = 0f;
                        // UI lines play at volume × 0.75, or × 0.375 for thoughts. World lines
                        // play at the transform's position at × 0.5, or × 0.25 for thoughts. A
                        // spoken world line with a speaker voice therefore plays at 0.5 × 0.5 =
                        // 0.25. With neither UI nor a transform, nothing plays.
                        if (isUI)
                        {
                            duration = Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle(voice), volume * (isThought ? 0.375f : 0.75f), pitch);
                        }
                        else if (worldTransform != null)
                        {
                            duration = Manager<AudioManager>.Instance.PlayOneShot(worldTransform.position, Manager<AudioManager>.Instance.global.GetHandle(voice), volume * (isThought ? 0.25f : 0.5f), pitch);
                        }
                        if (duration > 0f)
                        {
                            // The gap is drawn between -0.05 and 0.2 × 0.1 × (9 + 1/pitch). At
                            // pitch 1 the upper bound is 0.2 s, and higher pitches lower it
                            // slightly.
                            nextVocalization = Time.realtimeSinceStartup + duration + OctoberMath.DistributedRandom(-0.05f, 0.2f * (0.1f * (9f + 1f / pitch)), 1.5f);
                        }
                        else
                        {
                            // When nothing played, sounds stay blocked for the rest of the line,
                            // until SetLine resets nextVocalization.
                            nextVocalization = float.MaxValue;
                        }
                    }
                    if (Manager<UIManager>.Instance.IsSeparator(c))
                    {
                        // Separator characters wait 0.075 s and other characters 0.025 s, so words
                        // come out in short bursts.
                        nextChar += 0.075f;
                    }
                    else
                    {
                        nextChar += 0.025f;
                    }
                }
            };
        }
    }
}
