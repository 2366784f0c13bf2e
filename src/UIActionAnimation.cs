/*
 * Runs a stored callback once at one point on the controller's timeline. Start and end are both
 * `at`, so the controller removes and invokes it on the first frame its time passes `at`.
 */
using UnityEngine;

public class UIActionAnimation : UIAnimation
{
    public System.Action action { get; private set; }

    public UIActionAnimation(
        UIAnimationController controller, 
        float at, 
        System.Action action, 
        bool ignoreExceptions = true
    ) : base(
        controller, 
        at,
        at, 
        ignoreExceptions
    ) {
        this.action = action;
    }
    /// <summary>
    /// Exceptions from the action follow the ignoreExceptions flag given at construction: they are
    /// either logged, or rethrown out of the controller's Update.
    /// </summary>
    public override void Apply()
    {
        this.action.Invoke();
    }
}
