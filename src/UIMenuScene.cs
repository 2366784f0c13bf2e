/*
 * Builds and runs the title screen and the in-game pause menu as one scene, choosing between them
 * in Awake from ManagerBehavior.Instance.isMainMenu. Layout is built once in Awake. Every later
 * visual change is queued on the inherited anims timeline, mostly at anims.End(), so calls made in
 * sequence play in that order. The private State field drives Update: on the title screen it steps
 * through an intro of two images and a startup save, then a menu. After a new or loaded game
 * starts, Update waits for play before fading out and closing. Menu actions swap the entries in
 * menuEntries and open window scenes, which return here through the Back... methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;
using TMPro;

public class UIMenuScene : UIScene {
    public const int DisplayedEntries = 5;

    private UIImageBehavior gradiantImage;
    private UIImageBehavior xobermon;
    private UIImageBehavior logo;
    private UIImageBehavior text;
    private UILabelBehavior versionLabel;
    private UILabelBehavior statusLabel;
    private UILabelBehavior newsLabel;
    private State state;
    /// <summary>
    /// Entries currently on screen, in the order they were added. Update's back-key handling relies
    /// on that order: the first entry and the last entry are the ones it clicks.
    /// </summary>
    private List<UIClickableLabelBehavior> menuEntries = new List<UIClickableLabelBehavior>();
    /// <summary>
    /// Set only when Awake took a music hold, so OnDisable releases exactly the hold it took and
    /// never one it didn't.
    /// </summary>
    private bool heldMusic;

    /// <summary>
    /// Set to true only for the in-game menu in Awake and cleared only by a successful save, so it
    /// stays false on the title screen and the discard prompts never appear there.
    /// </summary>
    public bool hasUnsavedProgress { get; private set; }
    private UIElementBehavior panel;
    private UILayoutBehavior menu;

    protected override float SkipSpeed { get { return 5.0f; } }
    protected override bool CanClickSkip { get { return false; } }

    protected override void Awake() {
		base.Awake();
        // Title screen: a black background, plus a corner gradient that starts fully transparent
        // and is darkened later in Cut.
        if (ManagerBehavior.Instance.isMainMenu) {
            SetBackgroundColor(Color.black);
            gradiantImage = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(this, ManagerBehavior.Instance.cornerGradiant).SetRaycastTarget(false).SetWidth(1600).SetHeight(1200);
            gradiantImage.SetAnchoredPositionWithAnchors(Vector3.zero, Vector2.zero, Vector2.zero);
            gradiantImage.SetPivot(new Vector2(0.0f, 0.0f));
            gradiantImage.SetColor(OctoberUtils.WithAlpha(Color.black, 0.0f));

            panel = Manager<UIManager>.Instance.AddBlank(this);
            // Offsets the panel by half the screen minus 275 on each axis, so a 550-wide panel
            // sits centred. For a 1920x1080 screen that is (685, 265) from the lower-left anchor.
            // Cut later slides it back to the corner.
            panel.SetAnchoredPositionWithAnchors(new Vector3(Screen.width *0.5f - 275, Screen.height * 0.5f - 275), Vector2.zero, Vector2.zero);
        } else {
            panel = Manager<UIManager>.Instance.AddBlank(this);
            panel.SetAnchoredPosition(new Vector3(-525, -275));
        }

        logo = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(panel, ManagerBehavior.Instance.logoSprite.texture).SetWidth(512).SetHeight(512);
        logo.SetAnchoredPositionWithAnchors(new Vector3(275, 410), Vector2.zero, Vector2.zero);
        // The logo, the name image and the version label all start fully transparent, and each
        // later path fades them in.
        logo.SetColor(OctoberUtils.WithAlpha(Color.white, 0.0f));

        text = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(panel, ManagerBehavior.Instance.whiteNameSprite.texture).SetWidth(512).SetHeight(512);
        text.SetAnchoredPositionWithAnchors(new Vector3(275, 150), Vector2.zero, Vector2.zero);
        text.SetColor(OctoberUtils.WithAlpha(Color.white, 0.0f));

        versionLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(panel, Application.version).SetAlignment(TextAlignmentOptions.Center);
        versionLabel.SetAnchoredPositionWithAnchors(new Vector3(275, 35), Vector2.zero, Vector2.zero);
        versionLabel.SetFontColor(OctoberUtils.WithAlpha(Color.white, 0.0f));

        UIElementBehavior newsPanel = Manager<UIManager>.Instance.AddBlank(this);
        newsPanel.SetAnchoredPositionWithAnchors(new Vector3(-35, -35), new Vector2(1.0f, 1.0f), new Vector2(1.0f, 1.0f));
        // The news label is anchored to the top-right corner, 35 units in from each edge. It stays
        // hidden until a path that checks isMainMenu turns it on.
        newsLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(newsPanel, UIManager.ColorText("<size=32><b>News</b></size>", ManagerBehavior.Instance.titleTextColor) + "\nNoble Fates 0.24 (The Hospitality Update) has been released!\n\n" + UIManager.ColorText("<b>NOTE:</b>", ManagerBehavior.Instance.titleTextColor) + "The Hospitality Update is incompatible with 0.23 saves.\nContinue a 0.23 save by switching to the " + UIManager.ColorText("<b>retired_0_23</b>", ManagerBehavior.Instance.titleTextColor) + " Beta on Steam.\n\nThanks for playing,\nThe Noble Fates Team").SetAlignment(TextAlignmentOptions.TopRight).SetWrapping(true);
        newsLabel.SetMaterial(ManagerBehavior.Instance.notoSerifLight);
        newsLabel.SetFontSize(20);
        newsLabel.SetAnchoredPositionWithAnchors(Vector3.zero, Vector2.one, Vector2.one).SetPivot(Vector2.one);
        newsLabel.SizeWidthToContent();
        newsLabel.SizeHeightToContent();
        newsLabel.SetActive(false);

        statusLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this, "Loading...").SetAnchoredPosition(new Vector3(0.0f, -0.5f * Screen.height + 30)).SetWidth(600).SetHeight(60);
        statusLabel.SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold);
        statusLabel.SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps);
        statusLabel.SetAlignment(TextAlignmentOptions.Center);
        statusLabel.SetFontColor(OctoberUtils.WithAlpha(Color.white, 0.0f));
        statusLabel.SetFontSize(15);

        if (ManagerBehavior.Instance.isMainMenu) {
            xobermon = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(this, ManagerBehavior.Instance.xobermon).SetRaycastTarget(false).SetWidth(768).SetHeight(768);
            xobermon.SetAnchoredPosition(Vector3.zero);
            xobermon.SetColor(OctoberUtils.WithAlpha(Color.white, 0.0f));

            // Skip path: Initialize is called repeatedly until the game leaves the Initializing
            // state, and a new game starts at once. Update's LoadingGame case then closes the
            // scene without any fade.
            if (ManagerBehavior.SkipMainMenu) {
                do {
                    ManagerBehavior.Instance.Initialize();
                } while (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Initializing);
                ManagerBehavior.Instance.NewGame();
                SetState(State.LoadingGame);
            } else {
                // Intro path: the uncut logo texture is shown first, and SwapLogo later replaces
                // it. The xobermon image fades in, and the queued XobermonUp call moves the state
                // on so Update can start polling initialization.
                logo.SetTexture(ManagerBehavior.Instance.logoUncutSprite.texture);
                heldMusic = true;
                Manager<MusicManager>.Instance.IncrementHold();
                anims.AnimateColor(anims.End(), anims.End() + 0.5f, xobermon.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
                anims.AnimateAction(anims.End() + 0.016f, XobermonUp, true);
                anims.AnimateColor(anims.End(), anims.End() + 0.125f, statusLabel.SetFontColor, statusLabel.fontColor, OctoberUtils.WithAlpha(Color.white, 0.125f));
                anims.AnimateAction(anims.End(), () => ManagerBehavior.Instance.throbber.SetActive(true), true);

                SetState(State.ShowingXobermon);
            }
        } else {

            anims.AnimateColor(anims.End(), anims.End() + 0.5f, logo.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
            anims.AnimateColor(anims.End() + 0.25f, anims.End() + 0.5f, text.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
            anims.AnimateColor(anims.End(), anims.End(), versionLabel.SetFontColor, Color.white, Color.white, EasingFunction.Ease.Linear);
            anims.AnimateBool(anims.End(), newsLabel.SetActive, false);

            // In-game menu: the logo fades back in, but the news label stays off. Progress is
            // assumed unsaved until the player saves from this menu.
            hasUnsavedProgress = true;
            ShowRootMenu();
            anims.AddCheckpoint();
            Skip();
        }

        if (Manager<CameraManager>.Instance.thirdPersonTarget != null) {
            Manager<CameraManager>.Instance.SetThirdPersonCursor(true);
        }
    }

    protected override void OnDisable() {
        base.OnDisable();

        // The game UI is re-enabled and the third-person cursor setting made in Awake is reversed,
        // however the scene ends.
        ManagerBehavior.Instance.gameUI.SetActive(true);
        if (heldMusic) {
            Manager<MusicManager>.Instance.DecrementHold();
        }
        if (Manager<CameraManager>.Instance.thirdPersonTarget != null) {
            Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
        }
    }

    /// <summary>
    /// Creates one entry that can't be clicked and is fully transparent at first. Both clicking and
    /// full opacity are queued at the timeline's end, so an entry can't be clicked while it is
    /// still appearing. With animate false the fade has zero length, so the entry appears at once.
    /// </summary>
    private void AddMenuEntry(string caption, Action clicked, int total, bool animate=true) {
        UIClickableLabelBehavior entry = Manager<UIManager>.Instance.AddClickableLabel(menu, caption, clicked);
        entry.SetHeight(60);
        entry.SizeWidthToContent();
        entry.SetAlignment(TextAlignmentOptions.Left);
        entry.SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps);
        entry.SetFontSize(48);
        entry.SetOverflowMode(TextOverflowModes.Overflow);
        entry.SetRaycastTarget(false);
        entry.SetAlphaScale(0.0f);

        anims.AnimateBool(anims.End(), entry.SetRaycastTarget, true);
        anims.AnimateFloat(anims.End(), animate ? (anims.End() + 0.0625f): anims.End(), entry.SetAlphaScale, 0.0f, 1.0f);

        menuEntries.Add(entry);
    }

    private void HideLogo() {
        // Both fades are queued inside one batch. The version label is hidden after them, and the
        // news label is switched off.
        using (UIAnimationController.AnimationBatch batch = anims.Batch()) {
            anims.AnimateColor(anims.End(), anims.End() + 0.5f, logo.SetColor, Color.white, OctoberUtils.WithAlpha(Color.white, 0.0f));
            anims.AnimateColor(anims.End(), anims.End() + 0.5f, text.SetColor, Color.white, OctoberUtils.WithAlpha(Color.white, 0.0f));
        }
        anims.AnimateColor(anims.End(), anims.End(), versionLabel.SetFontColor, Color.white, OctoberUtils.WithAlpha(Color.white, 0.0f), EasingFunction.Ease.Linear);
        anims.AnimateBool(anims.End(), newsLabel.SetActive, false);
    }

    /// <summary>
    /// Clears the menu and hides the logo, then queues Close. Earlier checkpoints are cleared and a
    /// single new one is added before Skip is called.
    /// </summary>
    private void Resume() {
        ClearMenu();
        HideLogo();
        anims.AnimateAction(anims.End(), Close, true);
        anims.ClearCheckpoints();
        anims.AddCheckpoint();
        Skip();
    }

    private void NewGame() {
        ClearMenu();
        Loading();
        // The 0.1 s delay lets the loading visuals queued by Loading begin before the new game is
        // requested and the state switches to LoadingGame.
        anims.AnimateAction(anims.End() + 0.1f, () => {
            SetState(State.LoadingGame);
            ManagerBehavior.Instance.NewGame();
        }, false);
    }

    /// <summary>
    /// With unsaved progress, opens a yes/no window: Yes runs the action, and No is given null.
    /// Without unsaved progress, the action runs at once. The in-game New Game entry passes NewGame
    /// through here.
    /// </summary>
    public void ConfirmProgressThen(Action action) {
        if (hasUnsavedProgress) {
            UIYesNoPopupWindowContents windowContents = Manager<UIManager>.Instance.PushScene<UIWindowScene>().window.InstanceContents<UIYesNoPopupWindowContents>();
            windowContents.SetTitle("Discard Progress?");
            windowContents.SetText("Unsaved progress will be lost.<br><br>Continue?<br>");
            windowContents.SetYesButton("Yes", action);
            windowContents.SetNoButton("No", null);
        } else {
            action.Invoke();
        }
    }

    public void LoadGame(string filename) {
        ClearMenu();
        Loading();
        anims.AnimateAction(anims.End() + 0.1f, () => {
            SetState(State.LoadingGame);
            ManagerBehavior.Instance.LoadGame(filename);
        }, false);
    }

    private void SaveGame() {
        // The flag is cleared only once the save has succeeded, so a failed save still counts as
        // unsaved for the discard prompts that follow.
        string outfn;
        bool result = ManagerBehavior.Instance.SaveGame(out outfn);
        if (result) hasUnsavedProgress = false;
        // The result popup is placed at the horizontal centre, 60% up the screen, and shown
        // whether or not the save succeeded.
        UIDismissPopupWindowContents windowContents = Manager<UIManager>.Instance.AddPopupWindow(new Vector3(Screen.width * 0.5f, Screen.height * 0.6f), false).InstanceContents<UIDismissPopupWindowContents>();
        if (result) {
            windowContents.SetTitle("Game Saved!");
            windowContents.SetText("Filename: " + outfn);
        } else {
            windowContents.SetTitle("Save Failed!");
            windowContents.SetText("We apologize for the inconvenience, Please Report this issue at support.example along with relevant details.");
        }
    }

    /// <summary>
    /// Works like ConfirmProgressThen, but always with QuitGame as the action.
    /// </summary>
    private void ConfirmQuit() {
        if (hasUnsavedProgress) {
            UIYesNoPopupWindowContents windowContents = Manager<UIManager>.Instance.PushScene<UIWindowScene>().window.InstanceContents<UIYesNoPopupWindowContents>();
            windowContents.SetTitle("Discard Progress?");
            windowContents.SetText("Unsaved progress will be lost.<br><br>Continue?<br>");
            windowContents.SetYesButton("Yes", QuitGame);
            windowContents.SetNoButton("No", null);
        } else {
            QuitGame();
        }
    }

    private void QuitGame() {
        ClearMenu();
        HideLogo();
        // Fades the background to black from its current colour before Application.Quit is queued,
        // so the quit happens on a black screen.
        anims.AnimateColor(anims.End(), anims.End() + 0.25f, SetBackgroundColor, background.color, Color.black);
        anims.AnimateAction(anims.End(), Application.Quit, true);
    }

    private void ShowRootMenu() {
        // Whether entries were already showing decides if the new ones fade in. On the first
        // title-screen menu, reached from Cut with no entries, they appear instantly.
        bool transitionFromExisting = menuEntries.Count > 0;
        if (menuEntries.Count > 0) ClearMenu();

        menu = Manager<UIManager>.Instance.AddVerticalGroup(panel);
        menu.SetChildAlignment(TextAnchor.LowerLeft);
        // The menu group is anchored at the panel's lower-left corner and offset 550 units right
        // and 75 up, with entries stacked from the bottom.
        menu.SetAnchoredPositionWithAnchors(new Vector3(550, 75), Vector3.zero, Vector3.zero).SetPivot(Vector2.zero);

        if (ManagerBehavior.Instance.isMainMenu) {
            int total = 5;
            AddMenuEntry("New Game", NewGame, total, transitionFromExisting);
            AddMenuEntry("Load Game", ShowLoadMenu, total, transitionFromExisting);
            AddMenuEntry("Options", ShowOptionsMenu, total, transitionFromExisting);
            AddMenuEntry("Credits", ShowCredits, total, transitionFromExisting);
            AddMenuEntry("Exit", ConfirmQuit, total, transitionFromExisting);
        } else {
            AddMenuEntry("Resume", Resume, 6);
            AddMenuEntry("Options", ShowOptionsMenu, 6);
            bool canNew = false;
            // Save, Load and New Game are offered only outside the intro, and only when no other
            // scene is stacked. That means the scene stack is either empty or holds just this
            // scene.
            if (!ManagerBehavior.Instance.isIntro) {
                if (Manager<UIManager>.Instance.sceneStack.Count == 0) {
                    canNew = true;
                } else if (Manager<UIManager>.Instance.sceneStack.Count == 1 && Manager<UIManager>.Instance.sceneStack[0] == this) {
                    canNew = true;
                }
            }
            if (canNew) {
                AddMenuEntry("Save Game", SaveGame, 6);
                AddMenuEntry("Load Game", ShowLoadMenu, 6);
                AddMenuEntry("New Game", () => ConfirmProgressThen(NewGame), 6);
            }
            AddMenuEntry("Exit", ConfirmQuit, 6);
        }
    }

    private void ShowLoadMenu() {
        ClearMenu();
        HideLogo();
        // This scene is passed to the load window. LoadGame and BackFromLoad are public, unlike
        // most other actions here, so they can be called from outside this scene.
        anims.AnimateAction(anims.End(), () => {
            Manager<UIManager>.Instance.PushScene<UIWindowScene>().window.InstanceContents<UILoadGameWindowContents>().SetMenu(this);
        }, true);
        anims.AddCheckpoint();
        Skip();
    }

    public void BackFromLoad() {
        anims.AnimateColor(anims.End(), anims.End() + 0.5f, logo.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        anims.AnimateColor(anims.End() + 0.25f, anims.End() + 0.5f, text.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        anims.AnimateColor(anims.End(), anims.End(), versionLabel.SetFontColor, Color.white, Color.white, EasingFunction.Ease.Linear);
        // The return paths from load, settings and credits share the same restore steps: fade the
        // logo and name back in, show the version label, and show the news label only on the title
        // screen.
        anims.AnimateBool(anims.End(), newsLabel.SetActive, ManagerBehavior.Instance.isMainMenu);
        ShowRootMenu();
        anims.AddCheckpoint();
        Skip();
    }

    private void ShowSettings(SettingsCategory category) {
        ClearMenu();
        HideLogo();
        anims.AnimateAction(anims.End(), () => {
            UIWindowScene window = Manager<UIManager>.Instance.PushScene<UIWindowScene>();
            window.window.InstanceContents<UISettingsWindowContents>().SetSettingsCategory(category);
            // Closing the settings window returns to the options list through BackFromSettings,
            // rather than to the root menu.
            window.window.onClose += BackFromSettings;
        }, true);
        anims.AddCheckpoint();
        Skip();
    }

    private void BackFromSettings() {
        anims.AnimateColor(anims.End(), anims.End() + 0.5f, logo.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        anims.AnimateColor(anims.End() + 0.25f, anims.End() + 0.5f, text.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        anims.AnimateColor(anims.End(), anims.End(), versionLabel.SetFontColor, Color.white, Color.white, EasingFunction.Ease.Linear);
        anims.AnimateBool(anims.End(), newsLabel.SetActive, ManagerBehavior.Instance.isMainMenu);
        ShowOptionsMenu();
        anims.AddCheckpoint();
        Skip();
    }

    private void ShowOptionsMenu() {
        ClearMenu();

        menu = Manager<UIManager>.Instance.AddVerticalGroup(panel);
        menu.SetChildAlignment(TextAnchor.LowerLeft);
        menu.SetAnchoredPositionWithAnchors(new Vector3(550, 75), Vector3.zero, Vector3.zero).SetPivot(Vector2.zero);

        // One count per global category, plus one for Back. In game, the per-game categories are
        // added too: for example, 3 global and 2 game categories give 6.
        int total = Manager<SettingsManager>.Instance.globalSettingsCategories.Count + 1;
        if (!ManagerBehavior.Instance.isMainMenu) {
            total += Manager<SettingsManager>.Instance.gameSettingsCategories.Count;
            for (int it = 0; it < Manager<SettingsManager>.Instance.gameSettingsCategories.Count; ++it) {
                // The category is declared inside the loop, so each entry's lambda captures its
                // own category and not the last one in the list.
                SettingsCategory category = Manager<SettingsManager>.Instance.gameSettingsCategories[it];
                AddMenuEntry(category.name, () => ShowSettings(category), total);
            }
        }
        // Global categories come after any game categories, so Back is always the last entry.
        // Update's back key relies on that.
        for (int it = 0; it < Manager<SettingsManager>.Instance.globalSettingsCategories.Count; ++it) {
            SettingsCategory category = Manager<SettingsManager>.Instance.globalSettingsCategories[it];
            AddMenuEntry(category.name, () => ShowSettings(category), total);
        }
        AddMenuEntry("Back", ShowRootMenu, DisplayedEntries - 2);
    }

    private void ShowCredits() {
        ClearMenu();
        HideLogo();

        PlayableDirector keyartDirector = ManagerBehavior.Instance.keyArt.GetComponent<PlayableDirector>();
        // While the background is black, the credits scene is pushed and BackFromCredits is
        // registered to run when it closes. The key art jumps to a random frame, and then the
        // black fades to clear.
        anims.AnimateColor(anims.End(), anims.End() + 0.25f, SetBackgroundColor, background.color, Color.black);
        anims.AnimateAction(anims.End(), () => Manager<UIManager>.Instance.PushScene<UICreditsScene>().AddOnClose(BackFromCredits));
        anims.AnimateAction(anims.End(), () => keyartDirector.time = UnityEngine.Random.value * keyartDirector.duration);
        anims.AnimateAction(anims.End(), keyartDirector.Evaluate);
        anims.AnimateColor(anims.End(), anims.End() + 0.25f, SetBackgroundColor, Color.black, Color.clear);
        anims.AddCheckpoint();
    }

    private void BackFromCredits(UIScene scene) {
        anims.AnimateColor(anims.End(), anims.End() + 0.5f, logo.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        anims.AnimateColor(anims.End() + 0.25f, anims.End() + 0.5f, text.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        anims.AnimateColor(anims.End(), anims.End(), versionLabel.SetFontColor, Color.white, Color.white, EasingFunction.Ease.Linear);
        anims.AnimateBool(anims.End(), newsLabel.SetActive, ManagerBehavior.Instance.isMainMenu);
        ShowRootMenu();
        anims.AddCheckpoint();
        Skip();
    }

    private void ClearMenu() {
        // With no menu group present there are no entries to clear, so the call does nothing.
        if (menu != null) {
            foreach (UIClickableLabelBehavior entry in menuEntries) {
                entry.SetRaycastTarget(false);
                // Each entry loses click input immediately, then fades out over 0.0625 s and is
                // destroyed, each step queued at the timeline's end at the time it is added.
                anims.AnimateFloat(anims.End(), anims.End() + 0.0625f, entry.SetAlphaScale, 1.0f, 0.0f);
                anims.AnimateAction(anims.End(), () => Destroy(entry.gameObject), true);
            }

            // The group's GameObject is copied to a local before menu is set to null, so the
            // queued destroy still reaches the right object.
            GameObject menuObject = menu.gameObject;
            anims.AnimateAction(anims.End(), () => Destroy(menuObject), false);
            menu = null;
            menuEntries.Clear();
        }
    }

    private void SetState(State state) {
        this.state = state;
    }

    private void XobermonUp() {
        SetState(State.XobermonUp);
    }

    private void ShowUncut() {
        SetState(State.ShowingUncut);
        anims.AnimateColor(anims.End(), anims.End() + 0.125f, statusLabel.SetFontColor, statusLabel.fontColor, OctoberUtils.WithAlpha(Color.white, 0.0f));
        anims.AnimateColor(anims.End(), anims.End() + 0.5f, xobermon.SetColor, Color.white, OctoberUtils.WithAlpha(Color.white, 0.0f));
        anims.AnimateColor(anims.End() + 0.5f, anims.End() + 1.0f, logo.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        // UncutUp runs 0.016 s after the logo fade ends. Until then the state stays ShowingUncut,
        // which Update ignores.
        anims.AnimateAction(anims.End() + 0.016f, UncutUp, true);
    }

    private void UncutUp() {
        SetState(State.UncutUp);
        // The version-mismatch override is disposed at the end of the using block, so only this
        // startup save load ignores a mismatch.
        using (OctSaveManager.OverrideIgnoreVersionMismatch o = new OctSaveManager.OverrideIgnoreVersionMismatch(true)) {
            ManagerBehavior.Instance.LoadGame("startup.octsav.gz", Application.streamingAssetsPath);
        }
        ManagerBehavior.Instance.SetMainMenu(true);
        // This marks the loaded world as the title screen and sets the time speed to 2. Update's
        // UncutUp case then waits until loading is over before calling Cut.
        Manager<TimeManager>.Instance.SetSpeed(2);
    }

    private void SwapLogo() {
        logo.SetTexture(ManagerBehavior.Instance.logoSprite.texture);
        Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("CrownCracked"));
    }

    private void StartMusic() {
        Manager<MusicManager>.Instance.PlayTrack("Oct.Music.Background.MainTheme");
    }

    private void Cut() {
        ManagerBehavior.Instance.throbber.SetActive(false);
        // The background flashes from black to white in 1/16 s, the logo texture is swapped with a
        // sound, and then white fades to black over 0.75 s.
        anims.AnimateColor(anims.End(), anims.End() + 1 / 16.0f, SetBackgroundColor, Color.black, Color.white);
        anims.AnimateAction(anims.End(), SwapLogo, true);
        anims.AnimateColor(anims.End(), anims.End() + 0.75f, SetBackgroundColor, Color.white, Color.black);
        // Scheduled 0.5 s before the end of the white-to-black fade, so the music starts while the
        // fade is still running.
        anims.AnimateAction(anims.End() - 0.5f, StartMusic, true);
        anims.AnimateColor(anims.End(), anims.End(), gradiantImage.SetColor, OctoberUtils.WithAlpha(Color.black, 0.0f), OctoberUtils.WithAlpha(Color.black, 0.5f), EasingFunction.Ease.Linear);
        anims.AnimateColor(anims.End() + 0.5f, anims.End() + 0.75f, text.SetColor, OctoberUtils.WithAlpha(Color.white, 0.0f), Color.white);
        // The panel stays put for 1.75 s after the preceding steps and then slides over 1 s to
        // anchored position zero, which is the lower-left corner on the title screen.
        anims.AnimateVector(anims.End() + 1.75f, anims.End() + 2.75f, panel.SetAnchoredPosition, panel.GetAnchoredPosition(), new Vector3(0, 0, 0), EasingFunction.Ease.EaseInOutExpo);
        anims.AnimateColor(anims.End() + 0.5f, anims.End() + 1.0f, SetBackgroundColor, OctoberUtils.WithAlpha(Color.black, 1.0f), OctoberUtils.WithAlpha(Color.black, 0.0f));
        anims.AnimateColor(anims.End(), anims.End(), versionLabel.SetFontColor, Color.white, Color.white, EasingFunction.Ease.Linear);
        anims.AnimateBool(anims.End(), newsLabel.SetActive, ManagerBehavior.Instance.isMainMenu);

        // The rest is added before ShowRootMenu, so the root entries are queued to appear 0.75 s
        // after everything above. The state becomes Menu right away, but the back key does nothing
        // until entries exist.
        anims.AddRest(anims.End() + 0.75f);
        ShowRootMenu();
        SetState(State.Menu);
    }

    private void Loading() {
        statusLabel.SetText("Loading...");
        statusLabel.SetFontSize(24);

        // The logo is hidden only if it is currently visible at all, so a hide isn't queued for a
        // logo that is already transparent.
        if (logo.image.color.a > 0.0f) {
            HideLogo();
        }

        PlayableDirector keyartDirector = ManagerBehavior.Instance.keyArt.GetComponent<PlayableDirector>();
        anims.AnimateColor(anims.End(), anims.End() + 0.25f, SetBackgroundColor, background.color, Color.black);
        anims.AnimateColor(anims.End(), anims.End() + 0.125f, statusLabel.SetFontColor, statusLabel.fontColor, Color.white);
        anims.AnimateAction(anims.End(), () => ManagerBehavior.Instance.throbber.SetActive(true));
        anims.AnimateAction(anims.End(), () => ManagerBehavior.Instance.keyArt.SetActive(true));
        // A random point in the key art timeline is chosen and evaluated, so each loading screen
        // shows a different frame. For example, with a 20 s duration and Random.value 0.35, time
        // becomes 7 s.
        anims.AnimateAction(anims.End(), () => keyartDirector.time = UnityEngine.Random.value * keyartDirector.duration);
        anims.AnimateAction(anims.End(), keyartDirector.Evaluate);
        anims.AnimateColor(anims.End(), anims.End() + 0.25f, SetBackgroundColor, Color.black, Color.clear);
    }

    /// <summary>
    /// The throbber and key art are switched off before the base close, because Loading and Awake
    /// may have left them on.
    /// </summary>
    public override void Close() {
        ManagerBehavior.Instance.throbber.SetActive(false);
        ManagerBehavior.Instance.keyArt.SetActive(false);
        base.Close();
    }

    public void StartPlaying() {
        // The throbber and key art are hidden while the background is black, and only then is the
        // black faded out and Close queued.
        anims.AnimateColor(anims.End(), anims.End() + 0.25f, SetBackgroundColor, background.color, Color.black);
        anims.AnimateColor(anims.End(), anims.End() + 0.125f, statusLabel.SetFontColor, statusLabel.fontColor, Color.clear);
        anims.AnimateAction(anims.End(), () => ManagerBehavior.Instance.throbber.SetActive(false), true);
        anims.AnimateAction(anims.End(), () => ManagerBehavior.Instance.keyArt.SetActive(false), true);
        anims.AnimateColor(anims.End(), anims.End() + 0.25f, SetBackgroundColor, Color.black, Color.clear);
        anims.AnimateAction(anims.End(), Close, true);
    }

    public override void Update() {
        base.Update();
        switch (state) {
            case State.ShowingXobermon:
                break;
            case State.XobermonUp:
                // While the game is still initializing, the status label mirrors ManagerBehavior's
                // status text. Once initializing ends, the uncut phase starts, and only once,
                // because ShowUncut leaves this state.
                if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Initializing) {
                    ShowUncut();
                } else {
                    statusLabel.SetText(ManagerBehavior.Instance.status);
                }
                break;
            case State.ShowingUncut:
                break;
            case State.UncutUp:
                if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Loading) {
                    Cut();
                }
                break;
            case State.LoadingGame:
                // The scene waits for the Playing state outside the intro. The skip path closes at
                // once, and the normal path fades out through StartPlaying.
                if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !ManagerBehavior.Instance.isIntro) {
                    if (ManagerBehavior.SkipMainMenu) {
                        Close();
                    } else {
                        StartPlaying();
                    }
                }
                break;
            case State.Menu:
                if (menuEntries.Count > 0 && Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.UI.Back")) {
                    // Queued animations are skipped first, so the back action isn't delayed behind
                    // fades still playing.
                    if (anims.hasAnimations) {
                        anims.AddCheckpoint();
                        Skip();
                    }
                    // The back key clicks Exit or Back on the title screen, since both are last.
                    // In game it clicks Resume when the root menu is showing, and otherwise the
                    // last entry, Back.
                    if (ManagerBehavior.Instance.isMainMenu) {
                        menuEntries[menuEntries.Count - 1].LeftClick();
                    } else if (menuEntries[0].GetText() == "Resume") {
                        menuEntries[0].LeftClick();
                    } else {
                        menuEntries[menuEntries.Count - 1].LeftClick();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// ShowingXobermon and ShowingUncut are waiting phases that Update ignores. Queued actions move
    /// them on to XobermonUp and UncutUp, which Update polls.
    /// </summary>
    private enum State {
        Menu,

        ShowingXobermon,
        XobermonUp,

        ShowingUncut,
        UncutUp,

        LoadingGame
    }
}
