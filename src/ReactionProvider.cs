/*
 * Base for types that compute a reaction from a script context, keyed by subjectKey; by default it
 * returns None.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class ReactionProvider
{
	public string subjectKey;

	public List<string> additionalReactorKeys;
	
	public ReactionProvider() { }

	public ReactionProvider(string subjectKey) { this.subjectKey = subjectKey; }

	public virtual InformationReaction GetReaction(Pawn from, OctScriptContext context) { return InformationReaction.None; }
}
