/*
 * Pairs a subject with a reaction that holds opinion and obedience changes and an optional reason.
 */
using UnityEngine;

public struct InformationSubjectReaction
{
	public ISubject subject;
	public InformationReaction reaction;

	public InformationSubjectReaction(ISubject subject, InformationReaction reaction)
	{
		this.subject = subject;
		this.reaction = reaction;
	}
}

public struct InformationReaction
{
	public float deltaOpinion;
	public float deltaObedience;
	public Information reason;

	public InformationReaction(float deltaOpinion, float deltaObedience = 0, Information information = null)
	{
		this.deltaOpinion = deltaOpinion;
		this.deltaObedience = deltaObedience;
		this.reason = information;
	}

	/// <summary>
	/// Negligible when both values are below 0.01 in magnitude; for example, (0.009, −0.005) is
	/// negligible.
	/// </summary>
	public bool IsNegligible() { return Mathf.Abs(this.deltaOpinion) < 0.01f && Mathf.Abs(this.deltaObedience) < 0.01f; }

	/// <summary>
	/// All fields are zero, so None is always negligible.
	/// </summary>
	public static InformationReaction None = new InformationReaction();
}
