/*
 * Builds and runs the window for a conversation with a pawn or a speech, driven by the
 * ConversationManager singleton. Awake builds every widget once: a speech panel, a log panel, an
 * options panel with an optional filter row, a pawn panel when a conversation is active, and three
 * pooled esteem-change notification windows. Refresh reads the manager to choose which panel is
 * visible. It sets up the option list again whenever the topic changes. The two scroll lists call
 * back into the Display and Filter methods to fill their rows. Update mirrors the typing of the
 * spoken line, fades finished notifications, shows queued esteem changes at most once per second,
 * and sizes the esteem bar.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// One pending esteem change for a pawn. It is a mutable value type, so QueueEsteemChange must
/// write a modified copy back into the list.
/// </summary>
public struct UIConversationEsteemChangeNotification
{
    public Pawn pawn;
    public float delta;
    public UIConversationEsteemChangeNotification(Pawn pawn, float delta)
    {
        this.pawn = pawn;
        this.delta = delta;
    }
}

public class UIConversationWindowContents : UIWindowContents
{
    /// <summary>
    /// Number of label rows created for the log scroll list; it also sizes logLabels.
    /// </summary>
    private const int DisplayedLogEntries = 8;
    /// <summary>
    /// Number of option buttons created. When the filter row or the response log label is shown,
    /// the scroll list uses one fewer slot and button 0 is deactivated.
    /// </summary>
    private const int DisplayedOptions = 4;

    private const int DisplayedEsteemChangeNotifications = 3;

    /// <summary>
    /// Which of the three panels Refresh shows. Speech is forced whenever the manager has a
    /// speaker. LogOrOptions toggles between Options and Log.
    /// </summary>
    private enum State
    {
        Options,
        Log,
        Speech
    }

    private State state;

    // Properties
    public UILabelBehavior speechLineLabel { get; private set; }

    // Assets

    ChooseRulerUIAssets chooseAssets;
    PortraitUIAssets    portraitAssets;

    // Widgets

    UILabelBehavior header;

    // For both speech and options
    UIButtonBehavior logButton;

    // For speech
    UILayoutBehavior   speechPanel;
    UIImageBehavior    speechPortrait;
    UILabelBehavior    speechNameLabel;
    UILabelBehavior    speechTitleLabel;

    // For log

    UILayoutBehavior       logPanel;
    /// <summary>
    /// Row labels owned by logScroll and written through DisplayLogEntry by display slot.
    /// </summary>
    UILabelBehavior[]      logLabels = new UILabelBehavior[DisplayedLogEntries];
    UIVerticalScrollList   logScroll;

    // For options

    UILayoutBehavior       optionsPanel;
    UILayoutBehavior       optionsTop;
    UILabelBehavior        optionsLogLabel;
    // For filter
    UILayoutBehavior       filter;
    UILabelBehavior        filterLabel;
    UIInputBoxBehavior     filterBox;

    /// <summary>
    /// Option row buttons. The display slot maps to an index here shifted by one while button 0 is
    /// inactive.
    /// </summary>
    UIButtonBehavior[]     optionButtons = new UIButtonBehavior[DisplayedOptions];
    UIVerticalScrollList   optionsScroll;
    UIButtonBehavior       backButton;
    UIButtonBehavior       leave;

    /// <summary>
    /// Topic that Refresh last set up the option list for. A different topic resets the scroll and
    /// the filter or label layout.
    /// </summary>
    ConversationTopic      lastTopic;

    // For conversation only
    UILayoutBehavior       pawnPanel;
    UIImageBehavior        pawnPortrait;
    UILabelBehavior        pawnNameLabel;
    UISpriteBehavior       pawnEsteemBackground;
    UISpriteBehavior       pawnEsteem;

    /// <summary>
    /// Pool of notification windows created in Awake. A window whose alphaScale is zero or less
    /// counts as free for the next queued change.
    /// </summary>
    List<UIEsteemChangeWindowContents> esteemChangeNotifications = new List<UIEsteemChangeWindowContents>();
    /// <summary>
    /// Esteem changes not yet shown, in arrival order, holding at most one entry per pawn because
    /// QueueEsteemChange merges them.
    /// </summary>
    List<UIConversationEsteemChangeNotification> esteemChangeQueue = new List<UIConversationEsteemChangeNotification>();
    UILayoutBehavior notificationPin;
    /// <summary>
    /// Value of Time.realtimeSinceStartup when a notification was last shown. Update waits until
    /// more than one second has passed since then.
    /// </summary>
    float lastNotification;

    /// <summary>
    /// Merges the delta into an existing entry for the same pawn instead of adding a second one.
    /// For example, queuing +2 and then -5 for one pawn leaves a single entry of -3. The copy is
    /// stored back because list elements are structs.
    /// </summary>
    public void QueueEsteemChange(Pawn pawn, float delta)
    {
        for (int i = 0; i < esteemChangeQueue.Count; ++i)
        {
            var entry = esteemChangeQueue [i];
            if (entry.pawn == pawn)
            {
                entry.delta += delta;
                esteemChangeQueue [i] = entry;
                return;
            }
        }

        esteemChangeQueue.Add (new UIConversationEsteemChangeNotification (pawn, delta));
    }

    /// <summary>
    /// Reports completion only when nothing is left in the queue and every notification window has
    /// fully faded to alpha zero.
    /// </summary>
    public bool IsDone()
    {
        if (esteemChangeQueue.Count > 0)
        {
            return false;
        }

        foreach (var notification in esteemChangeNotifications)
        {
            if (notification.window.alphaScale > 0f)
            {
                return false;
            }
        }

        return true;
    }

    // Accessors

    private Pawn             pawn                                     => Manager<ConversationManager>.Instance.pawn;

    /// <summary>
    /// Pops a stacked topic first, and only that branch refreshes the window. The conversation is
    /// ended, or the speech finished, only when no topic is left on the stack.
    /// </summary>
    void Back()
    {
        if (Manager<ConversationManager>.Instance.HasTopicsOnStack())
        {
            Manager<ConversationManager>.Instance.PopTopic();
            Refresh();
            return;
        }
        if (Manager<ConversationManager>.Instance.inConversation)
        {
            Manager<ConversationManager>.Instance.EndConversation();
        }
        else if (Manager<ConversationManager>.Instance.inSpeech)
        {
            Manager<ConversationManager>.Instance.FinishSpeech();
        }
    }

    /// <summary>
    /// Handler of the "..." log button. It swaps the Options and Log panels and does nothing in
    /// Speech state.
    /// </summary>
    void LogOrOptions()
    {
        if (state == State.Options)
        {
            state = State.Log;
            Refresh();
        }
        else if (state == State.Log)
        {
            state = State.Options;
            Refresh();
        }
    }

    /// <summary>
    /// Builds one log line. When the speaker matches the previous entry's speaker, the name is
    /// written with the TextMeshPro alpha tag set to zero. It then takes up its width but is
    /// invisible, so consecutive lines stay aligned. Otherwise a character link is used. For entry
    /// 0 the previous speaker is taken as null.
    /// </summary>
    public string GetLogEntryText(int entry)
    {
        Character prevSpeaker = entry > 0 ? Manager<ConversationManager>.Instance.GetLogEntry(entry - 1).speaker.character : null;

        ConversationSpokenWords words = Manager<ConversationManager>.Instance.GetLogEntry(entry);
        string text;
        if (words.speaker.character == prevSpeaker)
        {
            text = "<alpha=#00>" + words.speaker.character.GetName() + ": </color>";
        }
        else
        {
            text = UIManager.CharacterLink(words.speaker.character) + ": ";
        }
        text += words.lines;

        return text;
    }

    /// <summary>
    /// Fill callback of logScroll: disp is the row slot and entry is the log index.
    /// </summary>
    public void DisplayLogEntry(int disp, int entry)
    {
        logLabels[disp].SetText(GetLogEntryText(entry));
    }

    /// <summary>
    /// Blank callback of logScroll, used for slots with no entry.
    /// </summary>
    public void DisplayBlankLogEntry(int disp)
    {
        logLabels[disp].SetText("");
    }

    /// <summary>
    /// Fill callback of optionsScroll. While button 0 is inactive, slot 0 goes to optionButtons[1],
    /// and so on. SetIndex stores the option entry, not the slot, so the click and tooltip handlers
    /// know which option a button stands for.
    /// </summary>
    public void DisplayOptionEntry(int disp, int entry)
    {
        var button = optionButtons[disp+(optionButtons[0].gameObject.activeSelf ? 0 : 1)];
        var topic = Manager<ConversationManager>.Instance.topic;
        button.SetHidden(false);
        button.SetText(topic.GetOptionCaption(entry));
        button.SetIndex(entry);
    }

    /// <summary>
    /// Tooltip provider of every option button. The hovered element's index is the entry set in
    /// DisplayOptionEntry.
    /// </summary>
    public void DisplayOptionTooltip(UIWindowBehavior popup)
    {
        if (Manager<ConversationManager>.Instance.topic != null)
        {
            Manager<ConversationManager>.Instance.topic.DisplayOptionTooltip(popup, UIElementBehavior.current.index);
        }
    }

    /// <summary>
    /// Blank callback of optionsScroll. It uses the same slot shift as DisplayOptionEntry and hides
    /// the button.
    /// </summary>
    public void DisplayBlankOptionEntry(int disp)
    {
        optionButtons[disp+(optionButtons[0].gameObject.activeSelf ? 0 : 1)].SetHidden(true).SetText("");
    }

    /// <summary>
    /// Filter callback handed to optionsScroll, which forwards the decision to the current topic.
    /// It assumes a topic is set.
    /// </summary>
    public bool FilterOptionEntry(int entry)
    {
        return Manager<ConversationManager>.Instance.topic.OptionFiltered(entry);
    }

    /// <summary>
    /// Value-changed handler of the filter box. The topic keeps the filter text, and Refresh
    /// redraws the list with it.
    /// </summary>
    void FilterChanged(string value)
    {
        Manager<ConversationManager>.Instance.topic.FilterOptions(value);
        Refresh();
    }

    /// <summary>
    /// Click handler of the option buttons. It passes the button's stored entry index to the topic.
    /// </summary>
    public void OptionChosen()
    {
        if (UIElementBehavior.current is UIButtonBehavior button)
        {
            Manager<ConversationManager>.Instance.topic.OptionChosen(button.index);
        }
    }

    /// <summary>
    /// Tooltip of the esteem bar, showing the pawn's opinion of the conversation's ruler as text.
    /// </summary>
    void EsteemTooltip(UIWindowBehavior popup)
    {
        TextTooltipWindowContents.InstanceTooltip(popup,
            pawn.GetOpinion(Manager<ConversationManager>.Instance.ruler).ToString()
        );
    }

    /// <summary>
    /// Builds the whole widget tree once. Refresh, called at the end, needs every field to exist,
    /// and its early return on a null speechPanel covers any refresh before this point.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        ((UIWindowBehavior)window.SetChildAlignment(TextAnchor.UpperCenter)
              .SetPadding(new RectOffset(8, 8, 8, 8))
              .SetSpacing(8f))
              .SetSprite(Manager<UIManager>.Instance.sharedAssets.fadeWindow)
              .SetColor(Color.black.WithAlpha(0.98f));
        
        
        // Anchored at the window's top-right corner with a top-left pivot and an x offset of 8.
        // Notifications therefore stack downward just to the right of the window.
        notificationPin = (UILayoutBehavior)Manager<UIManager>.Instance.AddVerticalGroup(window)
            .SetAnchoredPositionWithAnchors(new Vector2(8f,0f), new Vector2(1f, 1f), new Vector2(1f, 1f))
            .SetPivot(new Vector2(0f, 1f));
        
        // Holds the speech panel, the right-hand column and, in conversations, the pawn panel side
        // by side.
        var topGroup = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.MiddleCenter);

        // Starts hidden; Refresh shows it only in Speech state.
        speechPanel   = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(topGroup)
                           .SetChildAlignment(TextAnchor.UpperLeft)
                           .SetPadding(new RectOffset(12, 12, 12, 12))
                           .SetActive(false);

        speechPortrait = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(speechPanel)
                            .AddOutline()
                            .SetMaterial(ManagerBehavior.Instance.PortraitMaterial)
                            .SetRaycastTarget(false)
                            .SetWidth(128)
                            .SetHeight(128);

        var speechRight = Manager<UIManager>.Instance.AddVerticalGroup(speechPanel)
                             .SetChildAlignment(TextAnchor.UpperLeft);

        speechNameLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(speechRight)
                                    .SetFontStyle(FontStyles.SmallCaps)
                                    .SetFontSize(36f)
                                    .SetAlignment(TextAlignmentOptions.Left)
                                    .SetWidth(574f)
                                    .SizeHeightToContent();

        speechNameLabel
                    .SetFont(ManagerBehavior.Instance.texturina)
                    .SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
                    .SetFontColor(Color.white);

        speechTitleLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(speechRight)
                                     .SetFontStyle(FontStyles.Normal)
                                     .SetMaterial(ManagerBehavior.Instance.notoSerifRegular)
                                     .SetFontSize(12.0f)
                                     .SetFontColor(Color.white)
                                     .SetAlignment(TextAlignmentOptions.TopLeft)
                                     .SetWidth(574)
                                     .SetHeight(18);

        speechLineLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(speechRight)
                                         .SetWrapping(true)
                                         .SetFontStyle(FontStyles.Normal)
                                         .SetMaterial(ManagerBehavior.Instance.notoSerifLight)
                                         .SetFontSize(18.0f)
                                         .SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
                                         .SetAlignment(TextAlignmentOptions.TopLeft)
                                         .SetWidth(574f)
                                         .SetHeight(48f);

        // Column that holds the header, the log panel and the options panel.
        var rightSide = Manager<UIManager>.Instance.AddVerticalGroup(topGroup)
                           .SetChildAlignment(TextAnchor.UpperLeft)
                           .SetPadding(new RectOffset(8, 8, 8, 8));

        // The header text is chosen once here from inConversation and is not updated by Refresh.
        header =
            (UILabelBehavior)Manager<UIManager>.Instance
                                           .AddLabel(rightSide,
                                                     Manager<ConversationManager>.Instance.inConversation
                                                         ? "Conversation with " +
                                                           Manager<ConversationManager>.Instance.pawn.GetName()
                                                         : "Speech")
                                           .SetFontStyle(FontStyles.Bold)
                                           .SetAutoSize(true, 14, 24)
                                           .SetAlignment(TextAlignmentOptions.Center)
                                           .SetFontColor(ManagerBehavior.Instance.titleTextColor)
                                           .SetWidth(584)
                                           .SetHeight(32);

        // Parented to the header and pinned to its right edge, so hiding the header in Speech
        // state also hides this button.
        logButton = (UIButtonBehavior) Manager<UIManager>.Instance.AddButton(header, "...", LogOrOptions)
                                                        .SetAnchoredPositionWithAnchors(Vector3.zero,
                                                                                        new Vector2(1f, 0.5f),
                                                                                        new Vector2(1f, 0.5f))
                                                        .SetPivot(new Vector2(1f, 0.5f))
                                                        .SetWidth(50f);


        // Starts hidden; Refresh shows it only in Log state.
        logPanel = (UILayoutBehavior)Manager<UIManager>.Instance.AddVerticalGroup(rightSide)
                                                      .SetChildAlignment(TextAnchor.MiddleRight)
                                                      .SetActive(false);
        logPanel.SetSpacing(8f);
        // Built with no filter callback and a bottom-to-top, auto-scrolling direction for the log.
        logScroll = (UIVerticalScrollList) Manager<UIManager>.Instance.AddVerticalScrollList(
                                                                logPanel,
                                                                DisplayedLogEntries,
                                                                DisplayLogEntry,
                                                                DisplayBlankLogEntry,
                                                                null,
                                                                false,
                                                                UIVerticalScrollList.Direction.BottomToTopAutoScrollDown)
                                                            .SetSpacing(1);

        for (int i = 0; i < DisplayedLogEntries; ++i)
        {
            // Each row starts with a single space and is filled through DisplayLogEntry.
            logLabels[i] = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(logScroll, " ", false)
                                                              .SetAlignment(TextAlignmentOptions.Left)
                                                              .SetWidth(584);
        }

        optionsPanel = Manager<UIManager>.Instance.AddVerticalGroup(rightSide);

        // Shows the last run of lines by one speaker above the options, and only for the manager's
        // response topic.
        optionsLogLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(optionsPanel)
                              .SetAlignment(TextAlignmentOptions.Left)
                              .SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
                              .SetWidth(600)
                              .SetHeight(30);
        optionsLogLabel.SetActive(false);

        // Label width 75 plus box width 509 matches the 584 width of the option buttons.
        filter = Manager<UIManager>.Instance.AddHorizontalGroup(optionsPanel)
                                 .SetChildAlignment(TextAnchor.MiddleRight);
        filterLabel = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(filter, "Filter:").SetWidth(75);
        filterBox = (UIInputBoxBehavior) Manager<UIManager>.Instance.AddInputBox(filter).AddValueChangedHandler(FilterChanged).SetWidth(509);
        filterBox.SetHeight(30);
        filter.SetActive(false);

        // Rows are filled through DisplayOptionEntry and DisplayBlankOptionEntry and filtered
        // through FilterOptionEntry.
        optionsScroll = (UIVerticalScrollList) Manager<UIManager>.Instance.AddVerticalScrollList(optionsPanel, DisplayedOptions,
                            DisplayOptionEntry, DisplayBlankOptionEntry, FilterOptionEntry);


        // The captions "Choice i" are placeholders that DisplayOptionEntry overwrites.
        for (int i = 0; i < DisplayedOptions; ++i)
        {
            var b = (UIButtonBehavior) Manager<UIManager>.Instance.AddButton(optionsScroll, "Choice " + i, OptionChosen)
                                                        .SetTooltipProvider(DisplayOptionTooltip)
                                                        .SetWidth(584);
                                                        
            optionButtons[i] = b;
        }

        // portraitAssets supplies the esteem bar sprites below. chooseAssets is stored for the
        // window.
        portraitAssets = Manager<UIManager>.Instance.GetAssets("Oct.UI.Portraits") as PortraitUIAssets;
        chooseAssets   = Manager<UIManager>.Instance.GetAssets("Oct.UI.ChooseRuler") as ChooseRulerUIAssets;

        Manager<UIManager>.Instance.AddPadding(optionsPanel).SetHeight(4f);
        // Its caption is set in Refresh to match the branch Back will take.
        backButton = (UIButtonBehavior) Manager<UIManager>.Instance.AddButton(optionsPanel, "Back", Back)
                                                        .SetWidth(584);


        // The pawn panel exists only if a conversation is active when Awake runs. Otherwise
        // pawnPanel stays null, which Refresh and Update check.
        if (Manager<ConversationManager>.Instance.inConversation)
        {
            pawnPanel = Manager<UIManager>.Instance.AddVerticalGroup(topGroup)
                                          .SetChildAlignment(TextAnchor.MiddleCenter);

            // The 128 by 144 box leaves room for the 128-pixel portrait, raised by 6, with the
            // name label placed 128 below the box's top.
            var portraitWidget = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(pawnPanel)
                                                                     .SetWidth(128)
                                                                     .SetHeight(144);
            
            pawnPortrait = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(portraitWidget,
                                                                  pawn.character.portrait.GetTexture(false))
                                           .AddOutline()
                                           .SetMaterial(ManagerBehavior.Instance.PortraitMaterial)
                                           .SetRaycastTarget(false)
                                           .SetAnchoredPositionWithAnchors(
                                                new Vector3(0, 6), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f))
                                           .SetWidth(128)
                                           .SetHeight(128);

            
            pawnNameLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(portraitWidget, pawn.GetShortName())
                                                     .SetFont(ManagerBehavior.Instance.texturina)
                                                     .SetAutoSize(true, 12, 28)
                                                     .SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
                                                     .SetAlignment(TextAlignmentOptions.Center)
                                                     .SetFontStyle(FontStyles.SmallCaps)
                                                     .SetFontColor(CharacterBehavior.GetCharacterColor(pawn.character, false))
                                                     .SetAnchoredPositionWithAnchors(
                                                         new Vector3(0, -128),
                                                         new Vector2(0.5f, 1f), new Vector2(0.5f, 1f))
                                                     .SetWidth(130)
                                                     .SetHeight(36);

            // The background is 96 wide, which is the largest width Update gives the bar drawn on
            // it.
            pawnEsteemBackground = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(pawnPanel, portraitAssets.statBarBackground)
                                                 .SetWidth(96f)
                                                 .SetHeight(15f)
                                                 .SetTooltipProvider(EsteemTooltip);
            // Left-anchored and left-pivoted so that changing its width in Update grows the bar to
            // the right.
            pawnEsteem = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(pawnEsteemBackground, portraitAssets.statBar)
                                     .SetColor(ManagerBehavior.Instance.playerOpinionColor)
                                     .SetAnchoredPositionWithAnchors(new Vector3(0, 0, 0), new Vector2(0f, 0.5f),
                                                                     new Vector2(0f, 0.5f))
                                     .SetPivot(new Vector2(0f, 0.5f))
                                     .SetWidth(50f)
                                     .SetHeight(15f);
        }


        // Creates the notification pool with fade set to zero, so each window starts free for
        // Update to use.
        for (int i = 0; i < 3; ++i)
        {
            UIWindowBehavior w = Manager<UIManager>.Instance.AddWindow(notificationPin);
            var contents = w.InstanceContents<UIEsteemChangeWindowContents>();
            w.SetFade(0);
            esteemChangeNotifications.Add(contents);
        }

        Refresh();
    }

    /// <summary>
    /// Sets the portrait and short name again from the manager's current pawn.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        if (pawn != null)
        {
            pawnPortrait.SetTexture(pawn.character.portrait.GetTexture(false));
            pawnNameLabel.SetText(pawn.GetShortName());
        }
    }

    /// <summary>
    /// Recomputes state and every panel from the manager. It is called on topic pops, filter
    /// changes, panel toggles and at the end of Awake.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();

        if (speechPanel == null)
        {
            return;
        }

        // While the manager has a speaker, the window copies that speaker's portrait, name, title
        // and on-screen spoken text. This includes its style and visible-character count, so the
        // panel mirrors the line being typed.
        if (Manager<ConversationManager>.Instance.speaker != null)
        {
            state = State.Speech;
            speechPortrait.SetActive(true);
            speechPortrait.SetTexture(Manager<ConversationManager>.Instance.speaker.portrait.GetTexture(false));
            speechNameLabel.SetText(Manager<ConversationManager>.Instance.speaker.GetShortName());
            speechNameLabel.SetFontColor(CharacterBehavior.GetCharacterColor(Manager<ConversationManager>.Instance.speaker, false));
            speechTitleLabel.SetText(Manager<ConversationManager>.Instance.speaker.pawn.GetTitle());
            speechLineLabel.SetText(Manager<ConversationManager>.Instance.speaker.charBeh.spokenText.textMesh.text);
            speechLineLabel.SetFontStyle(Manager<ConversationManager>.Instance.speaker.charBeh.spokenText.textMesh.fontStyle);
            speechLineLabel.SetMaxVisibleCharacters(Manager<ConversationManager>.Instance.speaker.charBeh.spokenText
                                                                          .GetMaxVisibleCharacters());
        }
        else if (state == State.Speech)
        {
            // Transition out of speech.
            optionsScroll.Reset();
            // Leaving speech returns to Options with the option list reset to its top.
            state = State.Options;
        }

        logScroll.Refresh(Manager<ConversationManager>.Instance.GetLogCount());

        // A new topic resets the list. Filterable topics and the response topic show three slots
        // and hide button 0, so the filter row or log label takes its place. For example, a
        // filterable topic sets 3 displays, and DisplayOptionEntry maps slots 0 to 2 onto buttons
        // 1 to 3.
        if (Manager<ConversationManager>.Instance.topic != lastTopic)
        {
            optionsScroll.Reset();
            lastTopic = Manager<ConversationManager>.Instance.topic;

            if (lastTopic != null && lastTopic.CanFilterOptions())
            {
                filter.SetActive(true);
                filterBox.SetText(lastTopic.GetFilter());
                optionsLogLabel.SetActive(false);
                optionsScroll.SetDisplays(DisplayedOptions - 1);
                optionButtons[0].SetActive(false);
            }
            else
            {
                filter.SetActive(false);
                if (lastTopic == Manager<ConversationManager>.Instance.responseTopic)
                {
                    optionsLogLabel.SetActive(true);
                    optionsScroll.SetDisplays(DisplayedOptions - 1);
                    optionButtons[0].SetActive(false);
                }
                else
                {
                    optionsLogLabel.SetActive(false);
                    optionsScroll.SetDisplays(DisplayedOptions);
                    optionButtons[0].SetActive(true);
                }
            }
        }

        // The header, and the log button inside it, are hidden while a speech line is shown.
        header.SetActive(state != State.Speech);

        // Walks back from the newest entry to the first entry of the trailing run by the same
        // speaker. For example, with speakers A, B, B the walk stops at entry 1. Entries 1 and 2
        // are then joined with a newline, and the second hides its name through GetLogEntryText.
        if (Manager<ConversationManager>.Instance.GetLogCount() > 0)
        {
            logButton.SetActive(true);
            int first = Manager<ConversationManager>.Instance.GetLogCount() - 1;
            Character curSpeaker = Manager<ConversationManager>.Instance.GetLogEntry(first).speaker.character;
            for (; first > 0; --first)
            {
                if (Manager<ConversationManager>.Instance.GetLogEntry(first-1).speaker.character != curSpeaker)
                {
                    break;
                }
            }

            string log = "";
            for (int i = first; i < Manager<ConversationManager>.Instance.GetLogCount(); ++i)
            {
                if (log != "")
                {
                    log += "\n";
                }

                log += GetLogEntryText(i);
            }

            optionsLogLabel.SetText(log);
        }
        else
        {
            logButton.SetActive(false);
        }

        // With no topic the list is refreshed with zero options, so every slot is blanked.
        optionsScroll.Refresh(Manager<ConversationManager>.Instance.topic != null
                                            ? Manager<ConversationManager>.Instance.topic.GetOptionCount()
                                            : 0);

        backButton.SetText(Manager<ConversationManager>.Instance.HasTopicsOnStack()
                               ? "Back"
                               : Manager<ConversationManager>.Instance.inConversation
                                   ? "End Conversation"
                                   : "Finish Speech");

        // Exactly one of the three panels is visible, matching state.
        speechPanel.SetActive(state == State.Speech);
        logPanel.SetActive(state == State.Log);
        optionsPanel.SetActive(state == State.Options);

        if (pawnPanel != null)
        {
            pawnPanel.SetActive(state != State.Speech);
        }
    }

    /// <summary>
    /// A positive width is kept between 6 and 96 so a small positive value still shows a sliver.
    /// Zero or a negative value gives 0. For example, 3 becomes 6 and 100 becomes 96.
    /// </summary>
    float ClampedEsteem(float esteem)
    {
        if (esteem > 0)
        {
            return Mathf.Clamp(esteem, 6f, 96f);
        }

        return 0;
    }

    protected override void Update()
    {
        base.Update();

        // Cleared while the speech line is still typing, which holds back new esteem notifications
        // for this frame.
        bool canDelayNotification = true;
        if (state == State.Speech && Manager<ConversationManager>.Instance.speaker != null)
        {
            // While fewer characters are visible than the stripped text holds, the count is copied
            // from the speaker's spoken text each frame.
            if (speechLineLabel.strippedText != null && speechLineLabel.GetMaxVisibleCharacters() != speechLineLabel.strippedText.Length)
            {
                speechLineLabel.SetMaxVisibleCharacters(Manager<ConversationManager>.Instance.speaker.charBeh.spokenText
                                                                              .GetMaxVisibleCharacters());
                canDelayNotification = false;
            }
        }

        // A finished notification that is still visible gets a 0.25-second fade-out unless an
        // animation is already running. A finished one that has fully faded stops taking tooltips.
        for (int i = esteemChangeNotifications.Count - 1; i >= 0; --i)
        {
            if (esteemChangeNotifications[i] != null && esteemChangeNotifications[i].IsDone())
            {
                if (esteemChangeNotifications[i].window.alphaScale > 0)
                {
                    if (!esteemChangeNotifications[i].window.anims.hasAnimations)
                    {
                        esteemChangeNotifications[i].window.FadeOut(0.25f);
                    }
                }
                else
                {
                    esteemChangeNotifications [i].window.SetWantsTooltips(false);
                }
            }
        }

        // Shows the oldest queued change in the first free window, when typing is not in progress
        // and more than a second has passed. If no window is free, the entry stays queued for a
        // later frame.
        if (canDelayNotification && esteemChangeQueue.Count > 0 && Time.realtimeSinceStartup - lastNotification > 1f)
        {
            for (int i = 0; i < esteemChangeNotifications.Count; ++i)
            {
                if (esteemChangeNotifications[i].window.alphaScale <= 0)
                {
                    lastNotification = Time.realtimeSinceStartup;
                    // The notification is set up against the player kingdom's ruler, not the
                    // ConversationManager ruler used by the bar and its tooltip.
                    esteemChangeNotifications[i].Setup(esteemChangeQueue[0].pawn, Manager<KingdomManager>.Instance.playerKingdom.ruler, esteemChangeQueue[0].delta);
                    esteemChangeNotifications[i].window.SetFade(1);
                    esteemChangeNotifications[i].window.SetWantsTooltips(true);
                    esteemChangeQueue.RemoveAt(0);
                    break;
                }
            }
        }

        // The pawn is gone from the frame the conversation ends in (the window goes at the frame's end).
        if (pawnPanel != null && pawnPanel.active && pawn != null)
        {
            // The bar is shown only while the esteem gate is open and the pawn's character is not
            // dead.
            pawnEsteemBackground.SetActive(Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Esteem") && !pawn.character.dead);
            // Maps an opinion value v to 96 * (v / 2 + 0.5). So -1 gives 0, 0 gives 48 and 1 gives
            // 96, before ClampedEsteem is applied.
            float w = 96f * (pawn.GetOpinionValue(Manager<ConversationManager>.Instance.ruler, true) * 0.5f + 0.5f);
            pawnEsteem.SetWidth(ClampedEsteem(w));
            pawnEsteem.SetColor(ManagerBehavior.Instance.playerOpinionColor);
        }
    }
}
