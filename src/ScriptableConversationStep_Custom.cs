/*
 * Conversation steps that act on the current diorama, the music and the ambience. Most Enter
 * overrides do their work and call instance.Progress to move on, while waiting steps leave
 * Progress to Tick once a condition holds. Character steps look up a speaker by key in the
 * conversation context, then its DioramaCharacterInstance. If the booth has no behavior, the key
 * is not a speaker, or no character matches, they progress at once.
 */
using System;
using UnityEngine;

/// <summary>
/// Snaps one named transform onto another's pose.
/// </summary>
public class SnapTransformDioramaScriptableConversationStep : ScriptableConversationStep
{
	/// <summary>
	/// Names of transforms under the diorama, resolved with FindInChildren.
	/// </summary>
	public string transform;
	public string to;

	public SnapTransformDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	/// <summary>
	/// If either transform is missing, nothing moves and the step still continues.
	/// </summary>
	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			var trans = DioramaBooth.Instance.dioramaBeh.GetTransform(transform);
			if (trans != null)
            {
				var toTrans = DioramaBooth.Instance.dioramaBeh.GetTransform(to);
				if (toTrans != null)
                {
					trans.position = toTrans.position;
					trans.rotation = toTrans.rotation;
                }
            }
		}
		instance.Progress();
	}
}

public class SetCharacterTransformDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string characterKey;
	public string transform;

	public SetCharacterTransformDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			// The key must resolve to an IConversationSpeaker in the conversation context; any
			// other value skips the work.
			if (instance.context.GetValue(characterKey) is IConversationSpeaker speaker)
			{
                var chara = DioramaBooth.Instance.dioramaBeh.GetSpeaker(speaker);
                if (chara != null)
                {
                    var trans = DioramaBooth.Instance.dioramaBeh.GetTransform(transform);
                    if (trans != null)
                    {
                        // Re-anchors the character's model and all its labels on the named
                        // transform.
                        chara.SetTransform(trans);
                    }
                }
            }
		}
		instance.Progress();
	}
}

public class UpdateCharacterTorchDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string characterKey;
	public bool lit;
	public bool drawn;

	public UpdateCharacterTorchDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
        {
			// Requires a Pawn, whose character inventory holds the torch.
			if (instance.context.GetValue(characterKey) is Pawn pawn)
            {
                var chara = DioramaBooth.Instance.dioramaBeh.GetSpeaker(pawn);
                if (chara != null)
                {
                    // Acts only when a TorchStackedItem is equipped in the Torch slot. Regenerate
                    // without full then refreshes cosmetics so the change shows.
                    if (pawn.character.inventory.GetEquipped("Torch") is TorchStackedItem torch)
                    {
						if (lit)
							torch.Light();
						else
							torch.PutOut();

						if (drawn) 
							pawn.character.inventory.Draw("Torch");
						else
							pawn.character.inventory.Stow("Torch");

						chara.Regenerate();
                    }
                }
            }

        }
		instance.Progress();
	}
}

public class RegenerateCharacterDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string key;

	public RegenerateCharacterDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			if (instance.context.GetValue(key) is IConversationSpeaker speaker)
			{
				var chara = DioramaBooth.Instance.dioramaBeh.GetSpeaker(speaker);
				if (chara != null)
				{
					// A non-full regenerate builds the model if it is missing and otherwise
					// refreshes cosmetics and facets.
					chara.Regenerate();
				}
			}
		}
		instance.Progress();
	}
}

/// <summary>
/// Plays a clip on a character, optionally from a random point, crossfaded, and waiting for it to
/// finish.
/// </summary>
public class PlayAnimationCharacterDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string characterKey;
	public string animation;
	public bool randomTime;
	public bool blend;
	public bool wait;

	public PlayAnimationCharacterDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
        {
			if (instance.context.GetValue(characterKey) is IConversationSpeaker speaker)
            {
                var chara = DioramaBooth.Instance.dioramaBeh.GetSpeaker(speaker);
                if (chara != null)
                {
                    chara.PlayAnimation(animation, randomTime, blend);
                    // With wait set, Tick holds the conversation until the clip's time reaches its
                    // length. It moves on at once if a different clip is current, for example
                    // because the requested one does not exist.
                    if (!wait)
						instance.Progress();
                }
				else
					instance.Progress();
            }
			else
				instance.Progress();

		}
		else
			instance.Progress();
	}

	/// <summary>
	/// The speaker is re-resolved on each Tick, so a character removed mid-wait lets the
	/// conversation continue.
	/// </summary>
	public override void Tick(ScriptableConversationInstance instance)
	{
		base.Tick(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			if (instance.context.GetValue(characterKey) is IConversationSpeaker speaker)
			{
				var chara = DioramaBooth.Instance.dioramaBeh.GetSpeaker(speaker);
				if (chara != null)
				{
					if (chara.animName == animation)
                    {
                        if (chara.anim.time >= chara.anim.length)
                        {
							instance.Progress();
                        }
                    }
					else
						instance.Progress();
				}
				else
					instance.Progress();
			}
			else
				instance.Progress();

		}
		else
			instance.Progress();
	}
}

public class CharacterAnimationTimeDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string characterKey;
	public string animation;
	public float time;

	public CharacterAnimationTimeDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	/// <summary>
	/// Has no Enter override. Tick progresses once the named clip's time reaches time seconds, or
	/// at once if another clip is current.
	/// </summary>
	public override void Tick(ScriptableConversationInstance instance)
	{
		base.Tick(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			if (instance.context.GetValue(characterKey) is IConversationSpeaker speaker)
			{
				var chara = DioramaBooth.Instance.dioramaBeh.GetSpeaker(speaker);
				if (chara != null)
				{
					if (chara.animName == animation)
					{
						if (chara.anim.time >= time)
						{
							instance.Progress();
						}
					}
					else
						instance.Progress();
				}
				else
					instance.Progress();
			}
			else
				instance.Progress();

		}
		else
			instance.Progress();
	}
}

public class CharacterAnimationCompleteDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string characterKey;
	public string animation;

	public CharacterAnimationCompleteDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	/// <summary>
	/// Progresses once the named clip's time reaches its length, or at once if another clip is
	/// current or the character is gone.
	/// </summary>
	public override void Tick(ScriptableConversationInstance instance)
	{
		base.Tick(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			if (instance.context.GetValue(characterKey) is IConversationSpeaker speaker)
			{
				var chara = DioramaBooth.Instance.dioramaBeh.GetSpeaker(speaker);
				if (chara != null)
				{
					if (chara.animName == animation)
                    {
                        if (chara.anim.time >= chara.anim.length)
                        {
							instance.Progress();
                        }
                    }
					else
						instance.Progress();
				}
				else
					instance.Progress();
			}
			else
				instance.Progress();

		}
		else
			instance.Progress();
	}
}

public class PlaymakerInStateDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string state;

	public PlaymakerInStateDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	/// <summary>
	/// With a state set, Enter does nothing more and Tick waits until the FSM's active state name
	/// equals it. With no state, or no FSM, the step moves on at once.
	/// </summary>
	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaFSM != null)
		{
            if (state == null)
            {
                instance.Progress();
                return;
            }
        }
		else
			instance.Progress();
	}

	public override void Tick(ScriptableConversationInstance instance)
	{
		base.Tick(instance);
        if (DioramaBooth.Instance.dioramaFSM.ActiveStateName == state)
		{
			instance.Progress();
		}
	}
}

public class PlaymakerEventDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string eventName;
	public string state;

	public PlaymakerEventDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	/// <summary>
	/// With a target state, the event is sent on Enter and again on each Tick until the FSM reports
	/// that state. Without one, it is sent once and the step continues.
	/// </summary>
	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaFSM != null)
		{
            if (state != null)
            {
				DioramaBooth.Instance.dioramaFSM.SendEvent(eventName);
			}
			else
			{
				DioramaBooth.Instance.dioramaFSM.SendEvent(eventName);
				instance.Progress();
			}
		}
		else
			instance.Progress();
	}

	public override void Tick(ScriptableConversationInstance instance)
	{
		base.Tick(instance);
		if (DioramaBooth.Instance.dioramaFSM.ActiveStateName == state)
		{
			instance.Progress();
			return;
		}

		DioramaBooth.Instance.dioramaFSM.SendEvent(eventName);
	}
}

/// <summary>
/// until holds the absolute deadline set in Enter.
/// </summary>
public class WaitDioramaScriptableConversationStep : ScriptableConversationStep
{
	public float length;
	private float until;

	public WaitDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		// Real time since startup, so the wait ignores the time scale. The check happens in Tick,
		// so even a zero length lasts until the first Tick.
		until = Time.realtimeSinceStartup + length;

	}

	public override void Tick(ScriptableConversationInstance instance)
	{
		base.Tick(instance);
        if (Time.realtimeSinceStartup >= until)
        {
			instance.Progress();
		}
	}
}

public class FadeMusicDioramaScriptableConversationStep : ScriptableConversationStep
{
	public FadeMusicDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);
		Manager<MusicManager>.Instance.Fade();
		instance.Progress();
	}
}

public class PlayMusicDioramaScriptableConversationStep : ScriptableConversationStep
{
	public string track;

	public PlayMusicDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		Manager<MusicManager>.Instance.PlayTrack(track);
		instance.Progress();
	}
}

public class PlayAmbientDioramaScriptableConversationStep : ScriptableConversationStep
{
	public IAudioHandle ambient;

	public PlayAmbientDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		// Resolves the audio handle, marks it played, and hands its loaded clip to the behavior,
		// which forwards it to the audio manager.
		if (DioramaBooth.Instance.dioramaBeh != null && ambient != null)
        {
			var amb = ambient.Resolve();
			if (amb != null)
            {
				amb.Played();
				DioramaBooth.Instance.dioramaBeh.SetAmbientOverride(amb.GetClip().loadedClip);
            }
		}
		instance.Progress();
	}
}

public class StopAmbientDioramaScriptableConversationStep : ScriptableConversationStep
{
	public StopAmbientDioramaScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			// Clears the override only if the audio manager still holds this diorama's clip, as
			// SetAmbientOverride checks.
			DioramaBooth.Instance.dioramaBeh.SetAmbientOverride(null);
        }
		instance.Progress();
	}
}

public class RerollPlayerPartyScriptableConversationStep : ScriptableConversationStep
{
	public RerollPlayerPartyScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		// Builds a new player party and rebinds its context keys. The rerolledGroup flag set below
		// records that a reroll happened.
		Manager<KingdomManager>.Instance.GeneratePlayerParty();
		Manager<KingdomManager>.Instance.SetupPlayerPartyContext(instance.context);

		// Only an intro behavior's characters are rebuilt, so they show the new party members;
		// other dioramas keep theirs.
		if (DioramaBooth.Instance.dioramaBeh is IntroDioramaBehavior intro)
        {
			intro.RegenerateCharacters();
        }

		instance.context.SetValue("rerolledGroup", true);
		instance.Progress();
	}
}
