using UnityEngine;

public class ParryVerb : Verb
{
    private Actor attacker;
    
    private TimeStamp doneTime;

    public ParryVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    public ParryVerb(Actor attacker)
    {
        this.attacker = attacker;
        staminaCost = 10.0f;
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        return true;
    }

    public override bool CanInterrupt(Verb nextVerb)
    {
        // Only reactions, death or another parry can break a parry.
        return nextVerb is ReactVerb || nextVerb is DieVerb || nextVerb is ParryVerb;
    }

    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        var character = executor.character;

        // Hard-coded to parry with the primary hand?
        character.animations.PlayAnimation("Armature|CombatParryRight", 1.0f);
        
        Manager<AudioManager>.Instance.PlayOneShot(character.pos, Manager<AudioManager>.Instance.@global.GetHandle("Parry"));

        if (attacker != null)
        {
            character.SetForward((attacker.pos - executor.actor.pos).normalized, false);
        }
        
        // The floating icon is only added when the actor has a behaviour to attach it to.
        if (executor.actor.behavior)
        {
            var newAlertIcon = Manager<UIManager>.Instance.AddFloatingIcon(character.behavior);
            if (newAlertIcon != null)
            {
                // Set icon texture cached by CharacterManager Awake
                newAlertIcon.SetTexture(Manager<CharacterManager>.Instance.parryIcon);

                // Set icon color to the health bar color
                newAlertIcon.SetColor(UIHealthBarBehavior.GetColor(character));
            }    
        }
        
        // A parry always lasts half a second of game time.
        doneTime = Manager<TimeManager>.Instance.seconds + 0.5f;
    }

    // Called every frame to let the verb act
    public override void Tick(float dt)
    {
        base.Tick(dt);
        
        if (Manager<TimeManager>.Instance.seconds >= doneTime)
        {
            Complete();
            return;
        }
    }
}
