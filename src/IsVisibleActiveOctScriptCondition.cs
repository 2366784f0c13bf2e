/*
 * Scores 1 while the prop manager reports the configured category as visible, and 0 otherwise. The
 * context is never read.
 */
using UnityEngine;

public class IsVisibleActiveOctScriptCondition : OctScriptCondition
{
    public IsVisibleActiveOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        if (!Manager<PropManager>.Instance.IsVisible(category))
        {
            return 0f;
        }

        return 1f;
    }

    private string category;
}
