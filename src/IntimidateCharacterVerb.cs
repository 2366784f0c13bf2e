using UnityEngine;

/// <summary>
/// Rolls Melee against the target's Melee until one outcome lands; both success and failure
/// complete after the first roll.
/// </summary>
public class IntimidateCharacterVerb : Verb
{
    private Character target;
    private EscapeInstinct escapeInstinct;
    private TimeStamp timeToIntimidate;
    private int intimidationRolls;

    public IntimidateCharacterVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }
    
    public IntimidateCharacterVerb(Character target, EscapeInstinct escapeInstinct)
    {
        this.target = target;
        this.escapeInstinct = escapeInstinct;
    }
    
    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);
        
        var character = (Character)executor.actor;

        // Note that we start drawing the weapon when starting the animation
        executor.character.inventory.Draw("Primary");

        executor.character.SetForward((target.pos - executor.actor.pos).normalized, false);
        executor.character.animations.PlayAnimation("Armature|Intimidate", 1.0f);

        // First attempt waits one Melee-rated interval after the animation starts.
        timeToIntimidate = RollRate("Melee", 1.0f);
    }

    // Called whenever we are given a new verb to execute, or are stopped without any new verb
    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        from.character.inventory.StowAll();

        base.Unassigned(from, nextVerb);
    }

    // Called every frame to let the verb act
    public override void Tick(float dt)
    {
        base.Tick(dt);
        
        var character = (Character)executor.actor;

        if (Manager<TimeManager>.Instance.seconds >= timeToIntimidate)
        {
            timeToIntimidate = RollRate("Melee", 1.0f);
            
            var intimidationConfidence = character.DistributedRoll("Melee", 1.0f);
            var courage = target.DistributedRoll("Melee", 1.0f);
            // Half the roll difference becomes the obedience change: 1.4 against 0.6 gives +0.4,
            // and a loss gives a negative change.
            var deltaObedience = (intimidationConfidence - courage) * 0.5f;

            if (deltaObedience > 0.0f)
            {
                target.pawn.obedience.AddMemory(deltaObedience, (FeelingReason)(character.GetName() + " intimidated me"));
                // Just for fun let's add 'Rat Boss'-ness every time we succeed in intimidation.
                character.AwardExperience("Melee", Mathf.RoundToInt(2 * 1.0f));
                Complete();
                return;
            }
            else
            {
                target.pawn.obedience.AddMemory(deltaObedience, (FeelingReason)(character.GetName() + " failed to intimidate me"));
                // Gain some B-melee from the failed attempt
                character.AwardExperience("Melee", Mathf.RoundToInt(10.0f / 3));
                Complete();
                return;
            }
        }
    }
}
