/*
 * Shows a centered "Autosaving..." caption in small caps as a full-screen UI scene, inheriting the
 * base scene's pause, audio and UI-hiding behavior.
 */
using UnityEngine;
using TMPro;

public class UISavingScene : UIScene
{
    protected override void Awake()
    {
        base.Awake();
        
        // The label is built once in Awake and has no stored reference, so its text cannot be
        // changed later.
        Manager<UIManager>.Instance.AddLabel(
            this, 
            "Autosaving...",
                false
            )   
            .SetFontStyle(
                FontStyles.SmallCaps
            ) 
            .SetFontSize(24f)
            .SetFont(ManagerBehavior.Instance.texturina)
            .SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
            .SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
            .SetAlignment(TextAlignmentOptions.Center)
            .SetWidth(480)
            .SetHeight(80);

    }
}
