/*
 * Presents a scripted conversation in one of several exclusive modes: a portrait line, a line
 * spoken by a diorama character, narration, a choice list or a title. The Show methods switch mode
 * through SetState, which tears down the old mode's widgets and any pushed overlays before
 * enabling the new ones. Lines are revealed by a letter-by-letter component that Update ticks;
 * once a line is done and faded, a click prompt appears. Skip then advances the conversation
 * instance through Progress, or speeds the animation up if the line is still being revealed.
 * Choices come from the instance through a five-slot scroll list with a short click lockout.
 */
using Shapes;
using TMPro; 
using UnityEngine;

public class UIScriptableConversationScene : UIScene
{
    /// <summary>
    /// Picks what fills the title slot under the name: Title uses the speaker's title, Profession
    /// uses the pawn's profession (blank for non-pawns), and the remaining values leave the slot
    /// blank.
    /// </summary>
    public enum SpeakerTitle
    {
        Title,
        TitleMorpheme,
        Profession,
        None
    }
    
    /// <summary>
    /// Sets both the size of the button array and the number of slots the scroll list is created
    /// with.
    /// </summary>
    public const int DisplayedChoices = 5;

    public enum State
    {
        None,
        SpeakerLine,
        DioramaLine,
        Narration,
        Choice,
        Title
    }

    private int stateFrame;
    State state;

    private UIImageBehavior speakerPortrait;

    private UILabelBehavior speakerNameLabel;

    private UILabelBehavior speakerTitleLabel;

    private UILabelBehavior speakerLineLabel;

    private UILabelBehavior titleLabel;

    private UILabelBehavior narrationLabel;

    private UILabelBehavior progressLabel;

    private UILabelBehavior choicePrompt;

    /// <summary>
    /// Filled in Awake with one button per slot, all parented to the choice list.
    /// </summary>
    UIButtonBehavior[] choiceButtons = new UIButtonBehavior[DisplayedChoices];

    private UIVerticalScrollList choiceList;

    public LetterByLetterBehavior letterByLetter {get; private set;}

    public UIElementBehavior choiceLayout {get; private set;}

    public DioramaCharacterInstance dioramaSpeaker {get; private set;}

    public ScriptableConversationInstance instance {get; private set;}

    private void SetState (State state)
    {
        // These resets run on every call, even when the mode is unchanged, so showing a new line
        // never inherits the previous label or a visible prompt.
        letterByLetter.SetLabel(null);
        progressLabel.SetActive(false);
        stateFrame = Time.frameCount;
        
        // Exit and entry work run only on an actual mode change.
        if (this.state != state)
        {
            switch (this.state)
            {
                case State.Choice:
                    // Leaving Choice snaps the buttons and pops every overlay this scene pushed.
                    // When visitors were pushed, trading is re-enabled on the current visitor
                    // list.
                    foreach (UIButtonBehavior choice in choiceButtons)
                    {
                        choice.clickable.SnapToState();
                    }
                    choiceLayout.SetActive(false);

                    if (pushedPortraits)
                    {
                        Manager<CharacterManager>.Instance.PopPortraitGroupInFront();
                        pushedPortraits = false;
                    }

                    if (pushedVisitors)
                    {
                        Manager<ListsManager>.Instance.PopListInFront();
                        if (Manager<ListsManager>.Instance.currentList is VisitorListType vlt)
                        {
                            vlt.SetCanTrade(true);
                        }
                        pushedVisitors = false;
                    }

                    if (pushedProperties)
                    {
                        Manager<SelectionManager>.Instance.PopPropertiesInFront();
                        pushedProperties = false;
                    }

                    break;
                case State.DioramaLine:
                    if (dioramaSpeaker != null)
                    {
                        dioramaSpeaker.SetSpokenLine(null, false, true);

                        // The speaker is ended with "diorama" here because the diorama line began
                        // under that scene type.
                        if (speaker != null)
                        {
                            speaker.EndSpeaking("diorama");
                            speaker = null;
                        }
                    }
                    dioramaSpeaker = null;
                    break;
                case State.SpeakerLine:
                    speakerPortrait.SetActive(false);
                    speakerNameLabel.SetActive(false);
                    speakerTitleLabel.SetActive(false);
                    speakerLineLabel.SetActive(false);
                    break;
                case State.Narration:
                    narrationLabel.SetActive(false);
                    break;
                case State.Title:
                    titleLabel.SetActive(false);
                    break;
            }

            this.state = state;

            switch (this.state)
            {
                case State.Choice:
                    choiceLayout.SetActive(true);
                    break;
                case State.DioramaLine:
                    break;
                case State.SpeakerLine:
                    speakerPortrait.SetActive(true);
                    speakerNameLabel.SetActive(true);
                    speakerTitleLabel.SetActive(true);
                    speakerLineLabel.SetActive(true);
                    break;
                case State.Narration:
                    narrationLabel.SetActive(true);
                    break;
                case State.Title:
                    titleLabel.SetActive(true);
                    break;
            }
        }
    }

    public void SetInstance (ScriptableConversationInstance instance)
    {
        this.instance = instance;
    }

    public IConversationSpeaker speaker {get; private set;}

    /// <summary>
    /// BeginSpeaking and EndSpeaking fire only when the speaker changes, so consecutive lines by
    /// the same speaker do not restart them. A line goes into a diorama bubble when the diorama has
    /// a character for the speaker; otherwise it goes to the portrait panel. A null speaker
    /// switches the scene to None.
    /// </summary>
    public void ShowSpeakerLine (IConversationSpeaker speaker, string line, bool thought = false, bool name = true, SpeakerTitle title = SpeakerTitle.Title)
    {
        string oldSceneType = "scene";
        string speakerSceneType = "scene";

        // A bubble owned by a different speaker is cleared here, and the old speaker is later
        // ended under the "diorama" scene type.
        if (dioramaSpeaker != null && dioramaSpeaker.speaker != speaker)
        {
            oldSceneType = "diorama";

            dioramaSpeaker.SetSpokenLine(null, false, true);
            dioramaSpeaker = null;
        }

        // Looks up the new speaker in the diorama, if one exists; a match routes the line to the
        // bubble.
        if (speaker != null && DioramaBooth.Instance.dioramaBeh != null)
        {
            dioramaSpeaker = DioramaBooth.Instance.dioramaBeh.GetSpeaker(speaker);

            if (dioramaSpeaker != null)
            {
                speakerSceneType = "diorama";
            }
        }

        if (this.speaker != speaker)
        {
            if (this.speaker != null)
            {
                this.speaker.EndSpeaking(oldSceneType);
            }

            this.speaker = speaker;

            if (speaker != null)
            {
                speaker.BeginSpeaking(speakerSceneType);
            }
        }

        if (speaker != null)
        {
            if (dioramaSpeaker != null)
            {
                SetState(State.DioramaLine);

                // Passing name as false hides the speaker's identity behind "???".
                if (name) dioramaSpeaker.SetName(speaker.GetShortName());
                else dioramaSpeaker.SetName("???");

                    if (title == SpeakerTitle.Title)
                    {
                        dioramaSpeaker.SetTitle(speaker.GetTitle());
                    }
                    else if (title == SpeakerTitle.Profession)
                    {
                        dioramaSpeaker.SetTitle("");
                        // The title is cleared first so that non-pawn speakers end up with a blank
                        // title.
                        if (speaker is Pawn pawn)
                        {
                            dioramaSpeaker.SetTitle(pawn.professionInfo.GetProfession());
                        }
                    }
                    else
                    {
                        dioramaSpeaker.SetTitle("");
                    }

                dioramaSpeaker.SetSpokenLine(line, thought, false);
            }
            else
            {
                SetState(State.SpeakerLine);
                speakerPortrait.SetTexture(speaker.GetPortrait());

                if (name) speakerNameLabel.SetText(speaker.GetShortName());
                else speakerNameLabel.SetText("???");

                speakerNameLabel.SetFontColor(speaker.GetColor());
                if (title == SpeakerTitle.Title)
                {
                    speakerTitleLabel.SetText(speaker.GetTitle());
                }
                else if (title == SpeakerTitle.Profession)
                {
                    speakerTitleLabel.SetText("");
                    if (speaker is Pawn pawn)
                    {
                        speakerTitleLabel.SetText(pawn.professionInfo.GetProfession());
                    }
                }
                else
                {
                    speakerTitleLabel.SetText("");
                }
                // The speaker, label and speech flag are set before SetLine, which starts the
                // reveal.
                letterByLetter.SetSpeaker(speaker);
                letterByLetter.SetLabel(speakerLineLabel);
                letterByLetter.SetIsSpeech(true);
                letterByLetter.SetLine(line, thought);
            }

            
        }
        else
        {
            // Any previous speaker has already been ended above, since the speaker changed to
            // null.
            SetState(State.None);
        }
    }

    public void ShowNarration (string line)
    {
        SetState(State.Narration);

        // Narration has no speaker and is not speech, unlike portrait lines.
        letterByLetter.SetSpeaker(null);
        letterByLetter.SetLabel(narrationLabel);
        letterByLetter.SetIsSpeech(false);
        letterByLetter.SetLine(line);
    }

    bool pushedPortraits;
    bool pushedVisitors;
    bool pushedProperties;

    /// <summary>
    /// Real-time deadline during which choices are unusable, with 0 meaning unlocked. For example,
    /// ShowChoices at 10.0s sets 10.25. The buttons are drawn unusable until the first Update at or
    /// after 10.25 resets the lockout to 0 and refreshes the list.
    /// </summary>
    float choiceLockout;

    public void ShowChoices(string prompt, bool portraits = false, bool visitors = false, string properties = null)
    {
        SetState(State.Choice);

        choiceLockout = Time.realtimeSinceStartup + 0.25f;

        // Context variables in the prompt are substituted before it is shown.
        choicePrompt.SetText(Manager<ConversationManager>.Instance.scriptableInstance.context.ReplaceVars(prompt));

        // This refresh runs while locked, so every row is drawn unusable.
        choiceList.Refresh(instance.GetOptionCount());
        foreach (UIButtonBehavior choice in choiceButtons)
        {
            choice.clickable.SnapToState();
        }

        // Each overlay is pushed at most once per choice session. The flags make sure SetState or
        // OnDisable pops it exactly once.
        if (portraits && !pushedPortraits)
        {
            pushedPortraits = true;
            Manager<CharacterManager>.Instance.PushPortraitGroupInFront();
        }

        if (visitors && !pushedVisitors)
        {
            // Trading is turned off only when a list of the visitor type is found, and it is
            // restored when the list is popped.
            if (Manager<ListsManager>.Instance.GetListType("Oct.Lists.Visitors") is VisitorListType visitorList)
            {
                pushedVisitors = true;
                visitorList.SetCanTrade(false);
                Manager<ListsManager>.Instance.SetList(visitorList);
                Manager<ListsManager>.Instance.PushListInFront();
            }
        }

        // properties names a context variable holding a Pawn. Its character is selected while the
        // properties overlay is in front, and a pawn without a character or behavior is skipped.
        if (properties != null)
        {
            if (!pushedProperties)
            {
                pushedProperties = true;
                Manager<SelectionManager>.Instance.PushPropertiesInFront();
            }

            Pawn p = Manager<ConversationManager>.Instance.scriptableInstance.context.GetValue<Pawn>(properties);
            if (p != null && p.character != null && p.character.behavior != null)
            {
                Manager<SelectionManager>.Instance.Select(p.character.behavior);
            }
        }
    }

    public void ShowTitle (string title)
    {
        SetState(State.Title);

        titleLabel.SetText(title);
    }

    public void None ()
    {
        SetState(State.None);
    }

    protected override bool CanClickSkip 
    {
        get
        {
            // Clicking does not skip while the current step is a choose-ruler step.
            return !(Manager<ConversationManager>.Instance.scriptableInstance.step is ChooseRulerScriptableConversationStep);
        }
    }

    /// <summary>
    /// The checks run in order: a visible prompt, a finished panel reveal, then a finished diorama
    /// reveal, and each one advances the conversation. If nothing has finished, animation and
    /// diorama speed rise to 10, which Update also uses to speed the letter reveal.
    /// </summary>
    public override void Skip()
    {
        base.Skip();

        if (progressLabel.active)
        {
            Progress();
            return;
        }

        if (letterByLetter.label != null)
        {
            if (letterByLetter.Done())
            {
                Progress();
                return;
            }
        }

        if (dioramaSpeaker != null && dioramaSpeaker.letterByLetter.Done())
        {
            Progress();
            return;
        }

        anims.SetSpeed(10f);
        if (DioramaBooth.Instance.dioramaBeh != null)
        {
            DioramaBooth.Instance.dioramaBeh.SetSpeed(10f);
        }
    }

    void Progress()
    {
        // The reveal is cleared before instance.Progress, so whatever line the instance shows next
        // is not wiped. Speeds return to 1 afterward.
        letterByLetter.Clear();
        letterByLetter.SetLabel(null);
        letterByLetter.SetSpeaker(null);
        progressLabel.SetActive(false);
        instance.Progress();

        anims.SetSpeed(1f);
        if (DioramaBooth.Instance.dioramaBeh != null)
        {
            DioramaBooth.Instance.dioramaBeh.SetSpeed(1f);
        }
    }

    /// <summary>
    /// Scroll list callback. disp is the slot and entry is the option. The entry index is stored on
    /// the button for ChoiceChosen to read.
    /// </summary>
    void DisplayChoice (int disp, int entry)
    {
        choiceButtons[disp].SetText(instance.GetOptionCaption(entry));
        // A row is usable only after the lockout has cleared.
        choiceButtons[disp].SetUsable(choiceLockout == 0);
        choiceButtons[disp].SetHidden(false);
        choiceButtons[disp].SetIndex(entry);
    }

    void DisplayBlankChoice (int disp)
    {
        choiceButtons[disp].SetText("");
        choiceButtons[disp].SetUsable(false);
        choiceButtons[disp].SetHidden(true);
        // An index of -1 marks the slot as holding no option.
        choiceButtons[disp].SetIndex(-1);
    }

    bool ChoiceFiltered (int entry)
    {
        return instance.OptionFiltered(entry);
    }

    void ChoiceChosen()
    {
        // Clicks during the lockout are ignored; the chosen option comes from the clicked
        // element's stored index.
        if (choiceLockout == 0)
        {
            instance.OptionChosen(UIElementBehavior.current.index);
        }
    }

    void ChoiceTooltip (UIWindowBehavior popup)
    {
        instance.OptionTooltip(popup, UIElementBehavior.current.index);
    }

    protected override void Awake()
    {
        base.Awake();

        // Every widget is created here and anchored: the title to the top center, narration and
        // the prompt to the bottom center, and the portrait offset to the left.
        titleLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (
            this, 
            "",
            false
        ).SetWrapping(true)
        .SetFontSize(24f)
        .SetFontColor(ManagerBehavior.Instance.textColor)
        .SetAlignment(TextAlignmentOptions.Top)
        .SetWidth(800)
        .SetHeight(40);
        titleLabel.SetAnchoredPositionWithAnchors(new Vector3(0,-64), new Vector2(0.5f,1), new Vector2(0.5f,1));

        speakerPortrait = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(
            this,
            ManagerBehavior.Instance.BlankTexture,
            false
        ).SetHeight(192).SetWidth(192);
        speakerPortrait.SetMaterial(ManagerBehavior.Instance.PortraitMaterial);
        speakerPortrait.SetAnchoredPosition(new Vector3(-500, 25));

        speakerNameLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (
            this,
            "",
            false).SetFontStyle(TMPro.FontStyles.SmallCaps)
            .SetFontSize(36f)
            .SetAlignment(TextAlignmentOptions.Left)
            .SetWidth(800)
            .SizeHeightToContent();
        speakerNameLabel.SetFont(ManagerBehavior.Instance.texturina);
        speakerNameLabel.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold);
        speakerNameLabel.SetFontColor(UnityEngine.Color.white);
        speakerNameLabel.SetAnchoredPosition(new Vector3(0, 75));

        speakerTitleLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (
            this,
            "",
            false).SetFontStyle(TMPro.FontStyles.Normal)
            .SetMaterial(ManagerBehavior.Instance.notoSerifRegular)
            .SetFontSize(12f)
            .SetFontColor(UnityEngine.Color.white)
            .SetAlignment(TextAlignmentOptions.Left)
            .SetWidth(800)
            .SizeHeightToContent();
        speakerTitleLabel.SetAnchoredPosition(new Vector3(0, 50));

        speakerLineLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (
            this,
            "",
            false).SetWrapping(true)
            .SetFontStyle(TMPro.FontStyles.Normal)
            .SetMaterial(ManagerBehavior.Instance.notoSerifLight)
            .SetFontSize(18f)
            .SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
            .SetAlignment(TextAlignmentOptions.TopLeft)
            .SetWidth(800)
            .SetHeight(200);
        speakerLineLabel.SetAnchoredPosition(new Vector3(0, -65));

        narrationLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (
            this,
            "",
            false).SetWrapping(true)
            .SetFontSize(24f)
            .SetAlignment(TextAlignmentOptions.Top)
            .SetWidth(800)
            .SetHeight(96);
        narrationLabel.SetFont(ManagerBehavior.Instance.texturina);
        narrationLabel.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold);
        narrationLabel.SetFontColor(UnityEngine.Color.white);
        narrationLabel.SetAnchoredPositionWithAnchors(new Vector3(0,128), new Vector2(0.5f, 0), new Vector2(0.5f, 0));

        progressLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (
            this,
            "Click Anywhere   >",
            false).SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
            .SetAlignment(TextAlignmentOptions.Center)
            .SetFontSize(16f)
            .SizeWidthToContent()
            .SizeHeightToContent();
        progressLabel.SetFont(ManagerBehavior.Instance.texturina);
        progressLabel.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold);
        progressLabel.SetAnchoredPositionWithAnchors(new Vector3(0,32), new Vector2(0.5f, 0), new Vector2(0.5f, 0));

        choiceLayout = Manager<UIManager>.Instance.AddBlank(this);
        choiceLayout.SetAnchoredPosition(new Vector3(0, 25));

        choicePrompt = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel (
            choiceLayout,
            "",
            false).SetFontColor(ManagerBehavior.Instance.textColor)
            .SetAlignment(TextAlignmentOptions.Bottom)
            .SetWrapping(true)
            .SetFontSize(16f)
            .SetWidth(800)
            .SetHeight(96);
        choicePrompt.SetFont(ManagerBehavior.Instance.texturina);
        choicePrompt.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold);
        choicePrompt.SetAnchoredPosition(new Vector3(0, 32));

        // This must exist before the SetState call below, which clears its label.
        letterByLetter = gameObject.AddComponent<LetterByLetterBehavior>();

        choiceList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(choiceLayout,
            DisplayedChoices,
            DisplayChoice,
            DisplayBlankChoice,
            ChoiceFiltered
        ).SetSpacing(4f);
        choiceList.SetAnchoredPosition(new Vector3(0, -112.5f));

        // Each button starts hidden until the list fills it through DisplayChoice.
        for (int q = 0; q < DisplayedChoices; q++)
        {
            choiceButtons[q] = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton (
                choiceList, 
                "", 
                ChoiceChosen
            ).SetButton(
                ConversationUIAssets.Instance.button
            ).SetHidden(true).SetTooltipProvider(ChoiceTooltip)
            .SetWidth (240f);
        }

        SetState (State.None);
    }

    public override void Update ()
    {
        base.Update();

        // The third-person cursor is kept on while a third-person target exists.
        if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
        {
            Manager<CameraManager>.Instance.SetThirdPersonCursor(true);
        }

        if (state == State.Choice && choiceLockout > 0)
        {
            // Clears the lockout and redraws the list so the rows become usable.
            if (Time.realtimeSinceStartup >= choiceLockout)
            {
                choiceLockout = 0f;

                choiceList.Refresh(instance.GetOptionCount());
            }
        }

        if (letterByLetter.HasLine())
        {
            // Uses unscaled time so the soft pause does not freeze the reveal, multiplied by the
            // animation speed. For example, at speed 10 a 0.016s frame advances 0.16s of reveal.
            letterByLetter.Tick(Time.unscaledDeltaTime * anims.speed);

            if (letterByLetter.Done())
            {
                anims.SetSpeed(1f);
                if (DioramaBooth.Instance.dioramaBeh != null)
                {
                    DioramaBooth.Instance.dioramaBeh.SetSpeed(1f);
                }

                // The click prompt waits until the line's fade has fully finished.
                if (letterByLetter.FadeRemaining() <= 0)
                {
                    progressLabel.SetActive(true);
                }
            }
        }
        else
        {
            // A diorama character runs its own reveal; here it is only watched for completion.
            if (dioramaSpeaker != null)
            {
                if (dioramaSpeaker.letterByLetter.Done())
                {
                    anims.SetSpeed(1f);
                    if (DioramaBooth.Instance.dioramaBeh != null)
                    {
                        DioramaBooth.Instance.dioramaBeh.SetSpeed(1f);
                    }

                    if (dioramaSpeaker.letterByLetter.FadeRemaining() <= 0)
                    {
                        progressLabel.SetActive(true);
                    }
                }
            }
        }
    }

    protected override void OnDisable() 
    {
        // Repeats the cleanup done when leaving Choice, in case the scene is disabled mid-choice.
        // It also ends the speaker under the scene type that matches where the speaker was shown.
        base.OnDisable();

        if (pushedPortraits)
        {
            Manager<CharacterManager>.Instance.PopPortraitGroupInFront();
            pushedPortraits = false;
        }

        if (pushedVisitors)
        {
            Manager<ListsManager>.Instance.PopListInFront();
            if (Manager<ListsManager>.Instance.currentList is VisitorListType vlt)
            {
                vlt.SetCanTrade(true);
            }
            pushedVisitors = false;
        }

        if (pushedProperties)
        {
            Manager<SelectionManager>.Instance.PopPropertiesInFront();
            pushedProperties = false;
        }

        if (speaker != null)
        {
            speaker.EndSpeaking(dioramaSpeaker != null ? "diorama" : "scene");
            speaker = null;
        }
    }
}
