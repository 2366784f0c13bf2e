/*
 * Plays the action's sound on each target that has a behavior, or on the caster when self is set,
 * and stops looping sounds on End. One-shot sounds are not tracked and play out.
 */
using System.Collections.Generic;
using UnityEngine;

public class SoundAbilityActionType : AbilityActionType
{
    public IAudioHandle audio;
    public bool loop;
    /// <summary>
    /// Default voice channel used both to play the sound and later to stop it.
    /// </summary>
    public string voice = "ability";

    public override AbilityAction Begin(Ability ability)
    {
        return new SoundAbilityAction(this, ability);
    }
}

public class SoundAbilityAction : AbilityAction
{
    /// <summary>
    /// Copied at construction, so End stops the same voice the sound was started on.
    /// </summary>
    string voice;
    List<ActorBehavior> playingOn = new List<ActorBehavior>();
    public SoundAbilityAction(SoundAbilityActionType soundType, Ability ability) : base(soundType, ability)
    {
        voice = soundType.voice;
        foreach (Actor target in soundType.TargetsOf(ability))
        {
            PlaySoundOn(soundType, target);
        }
    }

    public SoundAbilityAction(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void End(AbilityResolution resolution)
    {
        foreach (ActorBehavior behavior in playingOn)
            behavior.StopVoice(voice);
        playingOn.Clear();
        base.End(resolution);
    }

    void PlaySoundOn(SoundAbilityActionType soundActionType, Actor target)
    {
        // Targets without a behavior get no sound.
        if (target.behavior != null)
        {
            target.behavior.PlayAudio(soundActionType.audio, soundActionType.voice, soundActionType.loop);
            if (soundActionType.loop)
            {
                playingOn.Add(target.behavior);
            }
        }
    }
}
