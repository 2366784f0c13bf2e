/*
 * Conversation speaker defined in data, exposing name, title, voice, pitch and colour through
 * IConversationSpeaker. For the "scene" speaking type it spawns its visual effect at the photo
 * booth, draws it with unscaled time, billboarded to the booth camera and on layer 10, and aims
 * the booth at it. The portrait is the booth's render texture. EndSpeaking releases the booth
 * target and destroys the effect.
 */
using UnityEngine;

public class Demigod : OctDatGlobal, IConversationSpeaker
{
    public string name { get; private set; }

    public string title { get; private set; }

    public string voice { get; private set; }

    public float pitch { get; private set; }

    public EffectType visuals { get; private set; }

    public EffectActor photoVisuals { get; private set; }

    public Color speakerColor { get; private set; }

    public Demigod(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public string GetName()
    {
        return this.name;
    }

    /// <summary>
    /// Returns the full name; no separate short form is kept.
    /// </summary>
    public string GetShortName()
    {
        return this.name;
    }

    public override string ToString()
    {
        return this.name;
    }

    public string GetTitle()
    {
        return this.title;
    }

    public float GetPitch()
    {
        return this.pitch;
    }

    public void BeginSpeaking(string type)
    {
        if (type == "scene")
        {
            this.photoVisuals = Manager<EffectsManager>.Instance.InstanceEffect(this.visuals, PhotoBooth.Instance.transform.position);
            this.photoVisuals.SetWriteAndIgnoreDepth(true);
            this.photoVisuals.SetUnscaledTime(true);
            this.photoVisuals.SetBillboardCamera(PhotoBooth.Instance.camera);
            this.photoVisuals.behavior.gameObject.SetLayer(10, true);
            PhotoBooth.Instance.SetTarget(this.photoVisuals.behavior.gameObject, null, null, 1f);
        }
    }

    public void EndSpeaking(string type)
    {
        if (type == "scene" && this.photoVisuals != null)
        {
            PhotoBooth.Instance.SetTarget(null, null, null, 0.2f);
            this.photoVisuals.Destroy();
        }
    }

    public Color GetColor()
    {
        return this.speakerColor;
    }

    public string GetVoice()
    {
        return this.voice;
    }

    public Texture GetPortrait()
    {
        return PhotoBooth.Instance.texture;
    }
}
