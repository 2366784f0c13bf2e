/*
 * Plays one emote animation for a random 1 to 3 seconds, completing when that body verb finishes.
 */
using System;
using UnityEngine;

public class EmoteCommand : Command
{
	public string animation { get; private set; }

	public EmoteCommand(Actor owner, string animation) : base(owner)
	{
		this.animation = animation;
	}

	public EmoteCommand(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override string ToString()
	{
		return "Dancing";
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (this.bodyVerb != null && this.bodyVerb.complete)
		{
			this.Complete();
			return;
		}
		if (this.bodyVerb == null)
		{
			// The duration is 1 + 2 × Random.value, so it ranges from 1 to 3.
			this.AttemptTransitionToVerb(new EmoteVerb(this.animation, 1f + 2f * UnityEngine.Random.value));
		}
	}
}
