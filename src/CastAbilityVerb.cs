/*
 * Plays a casting animation for an ability and ends when the ability stops being active. Leaving
 * the verb early cancels an ability that is still active.
 */
using UnityEngine;

public class CastAbilityVerb : Verb {
    private Ability ability;
    public Actor target;

    public CastAbilityVerb(Ability ability, Actor target) {
        this.ability = ability;
        this.target = target;
    }

    public CastAbilityVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        // A null target is allowed; the character then keeps its current facing.
        if (target != null) {
            executor.character.SetForward((target.pos - executor.character.pos).normalized);
        }
        executor.character.animations.PlayAnimation("Armature|Cast");
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
        // Deactivates with Cancelled only while active, so an ability that already ended on its
        // own is left alone.
        if (ability.active) {
            ability.Deactivate(AbilityResolution.Cancelled);
        }
        base.Unassigned(from, nextVerb);
    }

    public override void Tick(float dt) {
        base.Tick(dt);
        // The verb's length is driven by the ability, not by a timer.
        if (!ability.active) {
            Complete();
        }
    }
}
