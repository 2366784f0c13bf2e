/*
 * Builds an inspired reaction from values read from a script context under configurable keys,
 * which default to "inspirer" and "job".
 */
using UnityEngine;

public class InspiredReactionProvider : ReactionProvider
{
	public string inspirerKey = "inspirer";
	public string jobKey = "job";

	public InspiredReactionProvider() { }
	
	public InspiredReactionProvider(string subjectKey, string inspirerKey = "inspirer", string jobKey = "job") : base(subjectKey) 
	{
		this.inspirerKey = inspirerKey;
		this.jobKey = jobKey;
	}

    public override InformationReaction GetReaction(Pawn from, OctScriptContext context)
    {
        return InspiredInformation.GetReaction(from, context.GetValue<ISubject>(this.subjectKey), context.GetValue<Pawn>(this.inspirerKey), context.GetValue<Job>(this.jobKey));
    }
}
