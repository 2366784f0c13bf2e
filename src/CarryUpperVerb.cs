/*
 * Layers a carrying pose on top of a body verb while a character carries things. Unassigned stops
 * the pose and drops or stores all carried items, and Tick completes once nothing is carried.
 * CanLayerOver decides which body verbs this layer may run over.
 */
using System.Linq;

public class CarryUpperVerb : UpperVerb {
    public CarryUpperVerb() { }

    public CarryUpperVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.animations.PlayAnimation("Armature|Carry", 1f);
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
        from.character.animations.StopAnimation("Armature|Carry");

        // When the next upper verb is eating, the actor holding the food is passed as skipDrop so
        // it is not dropped before it is eaten.
        ItemActor skipDrop = null;
        if (nextVerb is EatUpperVerb) {
            skipDrop = ((EatUpperVerb)nextVerb).item.inActor;
        }

        from.character.DropOrStoreAll(skipDrop);
        base.Unassigned(from, nextVerb);
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // Completes as soon as the carried list is empty, so dropping the last item ends the pose.
        if (executor.character.carrying.Count == 0) {
            Complete();
        }
    }

    public override bool CanLayerOver(VerbCharacterFacet bodyVerbs) {
        // Strafing movement never takes the carry layer.
        if (bodyVerbs.character.strafeMovement) {
            return false;
        }

        Verb verb = bodyVerbs.verb;
        if (verb != null) {
            // Only these body verbs, checked by type, allow carrying on top; a null body verb or
            // any other type returns false.
            if (verb is IdleVerb || verb is GotoVerb || verb is JumpVerb ||
                verb is JumpInterpVerb || verb is FallVerb || verb is LandVerb ||
                verb is SitDownVerb || verb is ControlledVerb ||
                verb is PickUpActorVerb || verb is WithdrawItemsVerb ||
                verb is StoreItemVerb || verb is FeedCharacterVerb ||
                verb is CratePropVerb || verb is PutCharacterInBedVerb) {
                return true;
            }
        }

        return false;
    }
}
