/*
 * Script operation that first runs the base step, then reads the pawn stored under the petitioner
 * key. Only for a noble whose title has a kingdom does it create an approved-petition fact; the
 * constructor spreads that fact itself, so the object isn't kept. Anything else in the context is
 * ignored.
 */
using UnityEngine;

public class ApprovedPetitionOctScriptOperation : OctScriptOperation
{
    public string petitionerKey = "petitioner";

    public ApprovedPetitionOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Execute(OctScriptContext context)
    {
        base.Execute(context);
        if (!(context.GetValue(petitionerKey) is Pawn petitioner))
            return;
        if (petitioner.title.kingdom == null)
            return;
        if (petitioner.title.type != PawnTitleType.Noble)
            return;
        new ApprovedPetitionInformation((PawnContext)petitioner);
    }
}
