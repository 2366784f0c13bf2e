/*
 * Stores a ruler's context, tells its pawn subjects at construction and describes the ruler
 * inheriting the kingdom.
 */
using UnityEngine;

public class InheritedKingdomInformation : Information
{
	public PawnContext ruler { get; private set; }

	public InheritedKingdomInformation(PawnContext ruler)
	{
		this.ruler = ruler;
		InformSubjects();
	}

	public InheritedKingdomInformation(OctSaveInitializer initializer) : base(initializer) { }

	protected override void VisitSubjects()
	{
		VisitContextSubject(ruler);
	}

	public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
	{
		// The ruler is named as "I" or "You" in conversation; the kingdom comes from the same
		// context.
		return NameVariant(speaker, listener, ruler.ruler, "I", "You") + " inherited " + ruler.kingdom.GetName();
	}
}
