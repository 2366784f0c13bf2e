/*
 * A shared registry of pawn principles and valuation modifier criteria. The constructors of those
 * definitions fill it. It also broadcasts opinion changes to the callbacks registered on one
 * multicast delegate. Callbacks are added and removed with += and -=, so a callback that is
 * registered twice is called twice.
 */
using System.Collections.Generic;

public class PawnManager : Manager<PawnManager>
{
	public void AddPawnPrinciple(PawnPrincipleDefinition principle)
	{
		this.principles.Add(principle);
	}

	public void AddModifierCriteria(PawnValuationModifierCriteria criteria)
	{
		this.modifierCriteria.Add(criteria);
	}

	public void RemoveModifierCriteria(PawnValuationModifierCriteria criteria)
	{
		this.modifierCriteria.Remove(criteria);
	}

	public void RegisterDeltaCallback(PawnOpinionDeltaCallback callback)
	{
		this.deltaCallbacks += callback;
	}

	public void DeregisterDeltaCallback(PawnOpinionDeltaCallback callback)
	{
		this.deltaCallbacks -= callback;
	}

	public void OpinionDelta(Pawn pawn, ISubject of, float delta, FeelingReason reason)
	{
		// The delegate is null when no callback is registered, so invoking it without this check
		// would throw.
		if (this.deltaCallbacks != null)
		{
			this.deltaCallbacks(pawn, of, delta, reason);
		}
	}

	[OctSaveIgnoreField]
	public List<PawnPrincipleDefinition> principles = new List<PawnPrincipleDefinition>();

	[OctSaveIgnoreField]
	public List<PawnValuationModifierCriteria> modifierCriteria = new List<PawnValuationModifierCriteria>();

	private PawnOpinionDeltaCallback deltaCallbacks;

	public const int AllowedPrestigeAmbitionGap = 25;
}
