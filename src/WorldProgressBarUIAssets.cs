/*
 * Shared settings for world progress bars, looked up by key through UIManager the first time they
 * are needed; it holds the bar color, which defaults to yellow.
 */
using UnityEngine;

public class WorldProgressBarUIAssets : UIAssets {
    private static WorldProgressBarUIAssets instance;
    public static WorldProgressBarUIAssets Instance {
        get {
            if (instance == null) {
                // If the lookup fails or returns another asset type, the result is null and the
                // lookup is tried again on the next access.
                instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.WorldProgressBars") as WorldProgressBarUIAssets;
            }
            return instance;
        }
    }

    public Color color = Color.yellow;

    public WorldProgressBarUIAssets(OctDatGlobalInitializer initializer) : base(initializer) {
    }
}
