/*
 * Runs one diorama scene. Begin binds a diorama definition and a script context, hides the
 * placeholder renderers under each character anchor, builds a DioramaCharacterInstance for each
 * anchor it finds, and then picks the camera parent. Update ticks those characters each frame, and
 * End destroys them, undoes the ambient override if it is still active, and frees the context that
 * Begin referenced. Speed and the ambient override are shared state, read by the characters and by
 * the audio manager.
 */
using System.Collections.Generic;
using UnityEngine;

public class DioramaBehavior : OctBehavior
{
    /// <summary>
    /// Multiplier on the letter-by-letter text speed; DioramaCharacterInstance.Tick scales its
    /// delta by it.
    /// </summary>
    public float speed { get; private set; } = 1.0f;
    public List<DioramaCharacterInstance> characters { get; private set; } = new List<DioramaCharacterInstance>();
    public Diorama diorama { get; private set; }
    public OctScriptContext context { get; private set; }
    public Transform cameraParent { get; private set; }

    public void SetSpeed(float speed)
    {
        this.speed = speed;
    }

    public AudioClip ambientOverride { get; private set; }

    public void SetAmbientOverride(AudioClip ambientOverride)
    {
        var prev = this.ambientOverride;
        this.ambientOverride = ambientOverride;
        // Clearing resets the audio manager only when its override is still the clip this diorama
        // set, so an override installed elsewhere in the meantime survives.
        if (ambientOverride != null)
        {
            Manager<AudioManager>.Instance.SetAmbientOverride(ambientOverride);
        }
        else if (Manager<AudioManager>.Instance.ambientOverride == prev)
        {
            Manager<AudioManager>.Instance.SetAmbientOverride(null);
        }
    }

    /// <summary>
    /// Linear scan by reference; returns the first character bound to the speaker, or null.
    /// </summary>
    public DioramaCharacterInstance GetSpeaker(IConversationSpeaker speaker)
    {
        foreach (var character in characters)
        {
            if (character.speaker == speaker)
                return character;
        }
        return null;
    }

    public virtual bool CanClickSkip => true;

    public virtual Color GetColor(DioramaCharacterInstance character)
    {
        return character.speaker?.GetColor() ?? Color.white;
    }

    public void RegenerateCharacters()
    {
        // Destroys in reverse and clears, then rebuilds from the definition against the current
        // context, so changed context values get new characters.
        for (var i = characters.Count - 1; i >= 0; --i)
        {
            characters[i].Destroy();
        }
        characters.Clear();

        foreach (var characterData in diorama.characters)
        {
			var trans = transform.FindInChildren(characterData.transform);
			if (trans != null)
			{
				foreach (var rend in trans.GetComponentsInChildren<Renderer>())
				{
					rend.enabled = false;
				}

				var character = new DioramaCharacterInstance(context.GetValue(characterData.key) as IConversationSpeaker, trans);
				characters.Add(character);
			}
		}
    }

    public void UpdateUI()
    {
        foreach (var character in characters)
        {
            character.UpdateUI();
        }
    }

    public virtual void Begin(Diorama diorama, OctScriptContext context)
    {
        this.diorama = diorama;
        this.context = context;

        // Paired with Free in End; with a null context the characters get no speaker.
        if (context != null)
            context.Reference();

		foreach (var characterData in diorama.characters)
		{
			// Anchors missing from the hierarchy are skipped, so characters can hold fewer entries
			// than the definition lists.
			var trans = transform.FindInChildren(characterData.transform);
			if (trans != null)
			{
				foreach (var rend in trans.GetComponentsInChildren<Renderer>())
                {
					rend.enabled = false;
                }

				var character = new DioramaCharacterInstance(context?.GetValue(characterData.key) as IConversationSpeaker, trans);
				characters.Add(character);
			}
		}

		SetCameraParent(diorama.camera);
    }

    public virtual void End()
    {
        for (var i = characters.Count - 1; i >= 0; --i)
        {
            characters[i].Destroy();
        }
        characters.Clear();

        if (ambientOverride != null && Manager<AudioManager>.Instance.ambientOverride == ambientOverride)
        {
            Manager<AudioManager>.Instance.SetAmbientOverride(null);
        }

        if (context != null)
        {
            context.Free();
            context = null;
        }
    }

    public Transform GetTransform(string name)
    {
        return transform.FindInChildren(name);
    }

    /// <summary>
    /// An unknown name keeps the previous camera parent.
    /// </summary>
    public void SetCameraParent(string name)
    {
        var tran = GetTransform(name);
        if (tran != null)
        {
            cameraParent = tran;
        }
    }

	/// <summary>
	/// Unscaled time keeps characters ticking even when the time scale is zero.
	/// </summary>
	public virtual void Update()
	{
		foreach (var character in characters)
		{
			character.Tick(Time.unscaledDeltaTime);
		}
	}
}
