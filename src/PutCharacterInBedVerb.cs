/*
 * Lays a carried character onto a bed and finishes at once: Assigned drops the character at the
 * bed's tile position, marks them as in that bed and completes, so the verb does all its work when
 * it is assigned.
 */
using UnityEngine;

public class PutCharacterInBedVerb : Verb
{
    private Character targetCharacter;
    private BedPropActor targetBed;

    public PutCharacterInBedVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    public PutCharacterInBedVerb(Character character, BedPropActor bed)
    {
        this.targetCharacter = character;
        this.targetBed = bed;
    }

    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        executor.character.Drop(targetCharacter, (Vector3)targetBed.tilePos);
        
        targetCharacter.SetInBed(targetBed);

        Complete();
    }
}
