using UnityEngine;

public class JumpVerb : Verb
{
    private bool launched;

    public JumpVerb()
    {
    }

    public JumpVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }
    
    /// <summary>
    /// Also allowed straight out of a fall, even when the base rules refuse it.
    /// </summary>
    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        if (base.CanTransitionTo(executor))
        {
            return true;
        }

        if (executor.verb is FallVerb)
        {
            return true;
        }
        
        return false;
    }

    public override bool CanInterrupt(Verb nextVerb)
    {
        // Don't interrupt a Jump going into a Fall.
        if (nextVerb is FallVerb)
        {
            return false;
        }

        return true;
    }

    private void Launch(Character character)
    {
        // Launch runs from several paths (Notify, Assigned, Tick, Unassigned); the flag applies
        // the impulse only once.
        if (!launched)
        {
            // Without stamina the jump keeps two thirds of its moving strength and plays a warning
            // sound.
            var jumpMultiplier = 0.66f;
            
            if (character.stats.GetStatValue("Stamina") > 0.0f)
            {
                jumpMultiplier = 1.0f;
            }
            else
            {
                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle("InsufficientStamina"));
            }

            executor.character.audio.PlayAudio(executor.character.GetAudioHandle("Grunt"), "Verb");
            
            launched = true;
            character.Launch(
                character.GetControlInput() * character.moveSpeedRamp * 1.5f * jumpMultiplier +
                Vector3.up * (2.75f + character.moveSpeedRamp * 1.25f * jumpMultiplier));
        }
    }
    
    /// <summary>
    /// A jump always hands over to a fall.
    /// </summary>
    public override Verb NextVerb()
    {
        return new FallVerb();
    }

    public override void Notify(string message)
    {
        base.Notify(message);

        if (message == "Launch")
        {
            Launch(executor.character);
        }
    }

    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        executor.character.animations.PlayAnimation("Armature|Jump", 1.0f);
        
        // Charge the jump up more rapidly if running towards it
        if (executor.character.GetControlInput().magnitude > 0.0f)
        {
            executor.character.animations.AdjustRate(1.5f);
            Launch(executor.character);
        }
    }
    
    // Called whenever we are given a new verb to execute, or are stopped without any new verb
    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        // Ensures the character is launched if the jump animation is cut short.
        if (nextVerb is FallVerb && !launched) {
            Launch(from.character);
        }
        
        base.Unassigned(from, nextVerb);
    }

    // Called every frame to let the verb act
    public override void Tick(float dt)
    {
        base.Tick(dt);

        var controlInput = executor.character.GetControlInput();
        if (controlInput.magnitude > 0.0f && !launched)
        {
            executor.character.Moving();
            executor.character.SetForward(controlInput, false);
            Launch(executor.character);
        }
        
        // Completion also forces the launch in case the animation's Launch event never fired.
        if (executor.character.animations.IsAnimationComplete())
        {
            // In case the jump animation is interrupted somehow or the timing isn't right, ensure we launch.
            Launch(executor.character);
            Complete();
        }
    }
}
