/*
 * Shows the credits over the key art. Awake turns both on with a transparent background and adds a
 * Back button that closes the scene, OnDestroy turns them off again, and Skip passes the skip
 * speed to the credits' animation controller.
 */
using UnityEngine;

public class UICreditsScene : UIScene
{
    public override void Skip()
    {
        base.Skip();
        ManagerBehavior.Instance.credits.GetComponent<UIAnimationController>().Skip(SkipSpeed);
    }

    protected override void Awake()
    {
        base.Awake();
        SetBackgroundColor(Color.clear);
        ManagerBehavior.Instance.keyArt.SetActive(value: true);
        ManagerBehavior.Instance.credits.SetActive(value: true);
        Manager<UIManager>.Instance.AddButton(this, "Back", Close).SetAnchoredPositionWithAnchors(new Vector3(0f, 65f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
    }

    protected override void OnDestroy()
    {
        ManagerBehavior.Instance.credits.SetActive(value: false);
        ManagerBehavior.Instance.keyArt.SetActive(value: false);
        base.OnDestroy();
    }
}
