/*
 * Hosts a window in a full-screen scene. A stretched vertical layout centers one window, and the
 * window is linked back to this scene.
 */
using UnityEngine;

public class UIWindowScene : UIScene
{
    public UILayoutBehavior layout {get; private set;}

    public UIWindowBehavior window {get; private set;}

    void WindowClosed ()
    {
        // Closes only while UIManager still lists this scene, so a scene already popped is not
        // popped again.
        if (Manager<UIManager>.Instance.HasScene(this))
        {
            Close();
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Anchors 0 to 1 stretch the layout over the whole scene, and its children stay centered.
        layout = (UILayoutBehavior)Manager<UIManager>.Instance.AddVerticalGroup(this)
            .SetChildAlignment(TextAnchor.MiddleCenter)
            .SetAnchoredPositionWithAnchors(Vector3.zero, Vector2.zero, Vector2.one);

        window = Manager<UIManager>.Instance.AddWindow(layout);
        window.SetScene(this);
    }
}
