/*
 * Base for full-screen UI scenes. Awake pushes a soft time pause, disables ambient audio,
 * optionally hides the in-game UI and closes popups. OnDisable pops the same counters, so each
 * push has a matching pop. A left click tries to skip the scene's animations, and Close runs the
 * registered close callbacks before asking UIManager to pop the scene.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIScene : UIElementBehavior
{
    private SceneDelegate onClose;

    virtual protected float SkipSpeed
    {
        get
        {
            return 10f;
        }
    }

    virtual protected bool CanClickSkip
    {
        get
        {
            return true;
        }
    }

    virtual protected bool HideGameUI {get; } = true;

    /// <summary>
    /// Pops the old flag's push before pushing for the new one, which keeps the counter balanced.
    /// For example, switching from true to false while enabled pops once and pushes nothing.
    /// </summary>
    public void SetHideGameUI (bool hideGameUI)
    {
        if (this.hideGameUI && isActiveAndEnabled)
        {
            Manager<UIManager>.Instance.PopInGameUIDisabled();
        }
        this.hideGameUI = hideGameUI;
        if (this.hideGameUI && isActiveAndEnabled)
        {
            Manager<UIManager>.Instance.PushInGameUIDisabled();
        }
    }

    public bool hideGameUI {get; private set;} = true;

    public Image background {get; private set;}

    public UIScene SetBackgroundColor (Color color)
    {
        background.color = color;
        return this;
    }

    public void AddOnClose (SceneDelegate onClose)
    {
        this.onClose += onClose;
    }

    public UIAnimationController anims {get; private set;}

    public virtual void Skip()
    {
        // A skip only happens while animation checkpoints remain.
        if (anims.checkpoints.Count > 0)
        {
            anims.Skip(SkipSpeed);
        }
    }

    public void TrySkip()
    {
        if (CanClickSkip)
        {
            Skip();
        }
    }

    protected override void Awake()
    {
        base.Awake();

        background = GetComponent<Image>();
        anims = GetComponent<UIAnimationController>();

        AddLeftClickHandler(TrySkip);

        Manager<TimeManager>.Instance.PushSoftPause();
        Manager<AudioManager>.Instance.PushAmbientDisabled();

        // This push is undone in OnDisable only if hideGameUI is still true then.
        if (hideGameUI)
        {
            Manager<UIManager>.Instance.PushInGameUIDisabled();
        }

        Manager<UIManager>.Instance.ClosePopups();
    }

    public virtual void Update()
    {
    }

    protected override void OnDisable ()
    {
        Manager<TimeManager>.Instance.PopSoftPause();
        Manager<AudioManager>.Instance.PopAmbientDisabled();

        if (hideGameUI)
        {
            Manager<UIManager>.Instance.PopInGameUIDisabled();
        }

        base.OnDisable();
    }

    public virtual void Close()
    {
        if (onClose != null)
        {
            // Callbacks receive this scene before it is popped.
            onClose(this);
        }
        Manager<UIManager>.Instance.PopScene(this);
    }
}
