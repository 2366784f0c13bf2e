/*
 * A script operation that records a rejected petition, but only for a petitioner found under
 * `petitionerKey` who holds a Noble title within a kingdom.
 */
using UnityEngine;

public class RejectedPetitionOctScriptOperation : OctScriptOperation {

    public string petitionerKey = "petitioner";

    public RejectedPetitionOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) {
    }

    public override void Execute(OctScriptContext context) {
        base.Execute(context);

        Pawn petitioner = context.GetValue(petitionerKey) as Pawn;
        if (petitioner == null) {
            // A missing value or a non-Pawn value ends the operation quietly.
            return;
        }

        if (petitioner.title.kingdom == null) {
            return;
        }

        if (petitioner.title.type != PawnTitleType.Noble) {
            return;
        }

        // The object is not kept here; its constructor informs the subjects.
        new RejectedPetitionInformation(petitioner);
    }

}
