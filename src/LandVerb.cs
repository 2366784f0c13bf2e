public class LandVerb : Verb {
	public LandVerb() {
	}

    public LandVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

	public override bool CanTransitionTo(VerbCharacterFacet executor) {
		// Landing only follows a fall or a jump.
		return executor.verb is FallVerb || executor.verb is JumpVerb;
	}
	
	// Called whenever we are assigned a new verb to execute
	protected override void Assigned(Verb previousVerb)
	{
		base.Assigned(previousVerb);
		
		executor.character.animations.PlayAnimation("Armature|Land", 1.0f);
		executor.character.audio.PlayAudio(executor.character.GetAudioHandle("Grunt"), "Verb", false, 0.25f);
		
		if (executor.character.GetControlInput().magnitude > 0.0f) {
			executor.character.animations.AdjustRate(1.5f);
		}
	}

	// Called whenever we are given a new verb to execute, or are stopped without any new verb
	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
	{
		// After landing, a defending fight command restarts its defence from the new position,
		// keeping its range.
		base.Unassigned(from, nextVerb);

		if (from.character.commands != null)
		{
			var fightCommand = from.character.commands.command as FightCommand;

			if (fightCommand != null && fightCommand.defend)
			{
				// Note that this command re-issues itself
				fightCommand.Defend(from.character.pos, fightCommand.defendRange);
			}
		}
	}

	// Called every frame to let the verb act
	public override void Tick(float dt) {
		base.Tick(dt);

		var controlInput = executor.character.GetControlInput();
		
		if (controlInput.magnitude > 0.0f) {
			executor.character.Move(controlInput * executor.character.moveSpeedRamp * dt, dt, out _);
			executor.character.Moving();
			executor.character.SetForward(controlInput, false);
		}

		// Completes straight away if some other animation has replaced the landing one.
		if (executor.character.animations.IsPlaying("Armature|Land"))
		{
			if (executor.character.animations.IsAnimationComplete())
			{
				Complete();
			}
		}
		else
		{
			// In case the 'land' animation isn't playing, still Complete
			Complete();
		}
	}
}
