/*
 * Makes a bed a piece of furniture that can hold one sleeper and offers rest commands. When a
 * character is selected, VisitMicroInteractions lists "Rest" for that character. It also lists
 * "Rest Until Healed" when the character's Health is below MaxHealth. Each entry passes a method
 * that builds a RestCommand for the owner it is given.
 */
using UnityEngine;

public class BedPropActor : FurniturePropActor {
    public BedPropType bedType => type as BedPropType;

    /// <summary>
    /// Changed only through SetSleeper; null is accepted and stored as is.
    /// </summary>
    public Character sleeper { get; private set; }

    public void SetSleeper(Character sleeper) {
        this.sleeper = sleeper;
    }

    public BedPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction) { }

    public BedPropActor(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// The true flag sets the command to rest until healed; IssueRest passes false for an ordinary
    /// rest.
    /// </summary>
    public Command IssueRestUntilHealed(Character owner) {
        return new RestCommand(owner, true);
    }

    public Command IssueRest(Character owner) {
        return new RestCommand(owner, false);
    }

    public override void VisitMicroInteractions(IMicroInteractionVisitor visitor) {
        base.VisitMicroInteractions(visitor);

        // Nothing beyond the base interactions is offered unless the selected object is a
        // Character.
        if (Manager<SelectionManager>.Instance.GetSelectedCharacter() is Character character) {
            if (character.stats.GetStatValue("Health") < character.stats.GetStatValue("MaxHealth")) {
                visitor.VisitMicroInteraction("Rest Until Healed", IssueRestUntilHealed);
            }

            visitor.VisitMicroInteraction("Rest", IssueRest);
        }
    }
}
