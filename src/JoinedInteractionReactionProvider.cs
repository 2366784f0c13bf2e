/*
 * Builds a joined reaction from the subject and pawn read from a script context, with the final
 * argument fixed to true.
 */
using UnityEngine;

public class JoinedInteractionReactionProvider : ReactionProvider
{
	public string pawnKey = "pawn";
	public JoinedInteractionReactionProvider() { }
	public JoinedInteractionReactionProvider(string subjectKey, string pawnKey = "pawn") : base(subjectKey) 
    {
        this.subjectKey = subjectKey;
		this.pawnKey = pawnKey;
    }

    public override InformationReaction GetReaction(Pawn from, OctScriptContext context)
    {
        return JoinedInformation.GetReaction(from, context.GetValue<ISubject>(this.subjectKey), context.GetValue<Pawn>(this.pawnKey), true);
    }
}
