/*
 * Lazily looks up and caches the conversation asset set from the UIManager, which supplies the
 * choice button sprite.
 */
using UnityEngine;

public class ConversationUIAssets : UIAssets
{
    public ConversationUIAssets(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public Sprite button;

    private static ConversationUIAssets instance;

    public static ConversationUIAssets Instance
    {
        get
        {
            // The cast gives null if the registered asset is another type, and the lookup then
            // repeats on each access.
            if (instance == null)
            {
                instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Conversation") as ConversationUIAssets;
            }

            return instance;
        }
    }
}
