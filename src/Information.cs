/*
 * Base type for a piece of knowledge with an id, a timestamp, an optional reason and a set of
 * subjects. Subclasses list their subjects in VisitSubjects(), and the public
 * VisitSubjects(Action) pushes a frame with a dedupe set onto a static stack, so every helper that
 * walks subjects, including nested walks, sees each subject once. The Inform methods hand the
 * information to pawns while the static mintingInformation points at it. Reactions, conversation
 * scores and responses are derived from each subject and faded by age in ScaleReaction. Text
 * helpers build phrases with pronouns, reasons and year ranges that are shared through an
 * OctScriptContext.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Linq;

public abstract class Information
{
	[field: OctSaveIgnoreInStartup]
	public Information reason { get; private set; }
	public void SetReason(Information reason) { this.reason = reason; }

	public int id { get; private set; }
	public TimeStamp timestamp { get; private set; }

	/// <summary>
	/// Static and cleared to null at the end of each Inform method, so it is non-null only while
	/// pawns are being told.
	/// </summary>
	public static Information mintingInformation { get; private set; }

	public void InformSubjects()
	{
		mintingInformation = this;
		VisitSubjects((ISubject subject) =>
		{
			var pawn = subject as Pawn;
			// Only pawn subjects receive the information; kingdoms, jobs and other subjects are
			// skipped.
			if (pawn != null) pawn.AddInformation(this);
		});
		mintingInformation = null;
	}
	
	public void ReinformSubjects()
	{
		mintingInformation = this;
		VisitSubjects((ISubject subject) =>
		{
			var pawn = subject as Pawn;
			if (pawn != null)
			{
				// Removing first makes pawns that already hold it take it in again.
				pawn.RemoveInformation(this);
				pawn.AddInformation(this);
			}
		});
		mintingInformation = null;
	}

	public void InformPlace(Place place)
	{
		mintingInformation = this;
		foreach (var pawn in place.present)
		{
			pawn.AddInformation(this);
		}
		mintingInformation = null;
	}

	/// <summary>
	/// Nothing is told when the pawn or its place is null. When spoken, each nearby pawn learns it
	/// from the speaker; in a playing place it also hears the reason, if IncludeReason allows, and
	/// gets a Hear call.
	/// </summary>
	public void InformNearby(Pawn pawn, bool spoken = false, float radius = 5)
	{
		mintingInformation = this;
		if (pawn != null && pawn.place != null)
		{
			pawn.VisitNearby(delegate(Pawn other)
			{
				other.AddInformation(this, speaker: spoken ? pawn : null);
				if (pawn.place.playing)
				{
					if (spoken)
					{
						if (IncludeReason(pawn, null))
						{
							other.AddInformation(this.reason, pawn);
						}
						if (other.character != null) other.character.Hear(pawn.character, this);
					}
				}
			}, radius: radius);
		}
		mintingInformation = null;
	}

	public Information()
	{
		// The id comes from a counter that ResetGame sets back to 0, and the timestamp is the
		// current game time in seconds.
		this.id = Manager<InformationManager>.Instance.AssignId();
		this.timestamp = Manager<TimeManager>.Instance.seconds;
	}

	/// <summary>
	/// The loading constructor sets neither id nor timestamp.
	/// </summary>
	public Information(OctSaveInitializer initializer) { }

	public virtual InformationReaction GetInitialReaction(Pawn from, ISubject of) { return InformationReaction.None; }

	public virtual void VisitImplied(InformationVisitor visitor) { }
	public virtual void VisitDetails(InformationVisitor visitor) { if (this.reason != null) visitor.Invoke(this.reason); }

	protected abstract void VisitSubjects();

	/// <summary>
	/// The frame is pushed by value, but the HashSet is a reference, so the stack entry and the
	/// disposed local share one set. Frames must be disposed in reverse order, which the using in
	/// VisitSubjects ensures.
	/// </summary>
	struct VisitorStackFrame : IDisposable
	{
		public HashSet<ISubject> visited;
		public Action<ISubject> visitor;
		public VisitorStackFrame(Action<ISubject> visitor) 
		{ 
			this.visitor = visitor;
			if (visitedCache.Count > 0)
			{
                // Sets are reused from the pool front, and Dispose returns them cleared.
                this.visited = visitedCache[0];
				visitedCache.RemoveAt(0);
			}
			else this.visited = new HashSet<ISubject>();
			visitorStack.Add(this); 
		}

		public void Dispose() 
		{ 
			visitorStack.RemoveAt(visitorStack.Count - 1);
			visited.Clear();
			visitedCache.Add(visited);
		}
	}

	static List<HashSet<ISubject>> visitedCache = new List<HashSet<ISubject>>();
	static List<VisitorStackFrame> visitorStack = new List<VisitorStackFrame>();

    public void VisitSubjects(Action<ISubject> visitor)
	{
		// Nested visits, such as IncludesSubject called from inside another visitor, push their
		// own frame and pop back to the outer one.
		using (new VisitorStackFrame(visitor))
		{
			VisitSubjects();
		}
	}

    protected void VisitSubject(ISubject subject)
	{
		if (subject != null)
		{
			// This targets the top frame, so it must run during a visit, since an empty stack
			// gives an index of -1. A subject already in the set is not passed on again.
			int stackSize = visitorStack.Count - 1;
			if (visitorStack[stackSize].visited.Add(subject))
			{
				visitorStack[stackSize].visitor.Invoke(subject);
			}
		}
	}

	/// <summary>
	/// Visits pawn, kingdom and ruler in that order; a pawn that is its own ruler is visited only
	/// once.
	/// </summary>
	protected void VisitContextSubject(PawnContext context)
	{
		VisitSubject(context.pawn);
		VisitSubject(context.kingdom);
		VisitSubject(context.ruler);
	}

	public bool IncludesSubject(ISubject subject)
	{
		bool included = false;
		// Walks every subject without stopping early.
		VisitSubjects(delegate(ISubject potSubject) { included |= potSubject == subject; });
		return included;
	}

	/// <summary>
	/// The list is cleared first. Each reaction must be non-negligible both before and after it is
	/// faded by age and by the pawn's own scaling; for example, a delta of 0.005 is dropped before
	/// any scaling.
	/// </summary>
	public void GetReactions(Pawn from, List<InformationSubjectReaction> reactions, Pawn speaker = null)
	{
		reactions.Clear();
		VisitSubjects(delegate(ISubject subject)
		{
			if (subject is HighLevelInformationSubject) return;
			var initialReaction = this.GetInitialReaction(from, subject);
			if (!initialReaction.IsNegligible())
			{
				this.ScaleReaction(ref initialReaction);
				from.ScaleReaction(subject, ref initialReaction, speaker);
				if (!initialReaction.IsNegligible())
				{
					reactions.Add(new InformationSubjectReaction(subject, initialReaction));
				}
			}
		});
	}

	public virtual bool CanRememberLongTerm { get { return true; } }

    public string GetLinesOrDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
	{
		// Playing places get spoken lines, and elsewhere the plain details are used; speaker must
		// not be null.
		if (speaker.place != null && speaker.place.playing) return GetLines(speaker, listener, context);
		else return GetDetails(speaker, listener, context);
	}

	public virtual string GetDetails(Pawn speaker = null, Pawn listener = null, OctScriptContext context = null) { return null; }

	public virtual bool UseCustomTooltip() { return false; }

    public virtual string GetTooltip(Pawn thinker, OctScriptContext context = null, Color? color = null)
	{
		var result = GetDetails(thinker, null, context);
		if (color.HasValue) return UIManager.ColorText(result, color.Value);
		return result;
	}

	public virtual string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
	{
		return GetDetails(speaker, listener, context);
	}

	public virtual float GetStoryValue() { return 0; }

	public override string ToString()
	{
		return GetDetails(null, null, null);
	}

	public bool IncludeReason(Pawn speaker, OctScriptContext context = null)
	{
		// A reason is included only when it exists and the speaker is in a playing place and knows
		// it. With a context, the "information.skipreason" flag suppresses it, and so does an
		// optional condition scoring 0; the reason is placed in the context only while the
		// condition scores.
		if (this.reason != null && speaker != null && speaker.place != null && speaker.place.playing && speaker.Knows(this.reason))
		{
			if (context != null)
			{
				if (!context.GetValue<bool>("information.skipreason"))
				{
					var reasonCondition = context.GetValue<OctScriptCondition>("information.skipreason.condition");
					if (reasonCondition != null)
					{
						context.SetValue("information.reason", this.reason);
						var score = reasonCondition.Score(context);
						context.RemoveValue("information.reason");
						if (score == 0) return false;
					}
					return true;
				}
				else return false;
			}
			return true;
		}
		else return false;
	}

	public static string FormatReason(string reason) 
	{ 
		if (reason == null) return null;
		// Lower-cases a leading "You " and drops one trailing punctuation mark; for example, "You
		// stole bread." becomes " because you stole bread".
		if (reason.StartsWith("You ", StringComparison.Ordinal))
		{
			reason = "y" + reason.Substring(1, reason.Length - 1);
		}
		if (reason.Length > 0 && Manager<UIManager>.Instance.IsPunctuation(reason.Last())) reason = reason.Substring(0, reason.Length - 1);
		return " because " + reason; 
	}
	public string ReasonString(Pawn speaker, Pawn listener, OctScriptContext context)
	{
		if (IncludeReason(speaker, context))
		{
			// Taking a reference balances the Free below, so a caller's context survives. The
			// skipreason flag stops the reason's own details from chaining its reason.
			if (context != null) context.Reference();
			else context = OctScriptContext.AllocateContext();

			context.SetValue("information.skipreason", true);
			var result = reason.GetDetails(speaker, listener, context);
			context.RemoveValue("information.skipreason");
			context.Free();

			return FormatReason(result);
		}
		return null;
	}

	public string YearString(OctScriptContext context)
	{
		if (context != null)
		{
			// A true "noTimes" value in the context suppresses all years.
			var noTimes = context.GetValue("noTimes");
			if (noTimes is bool)
			{
				bool notimes = (bool)noTimes;
				if (notimes)
				{
					return null;
				}
			}
		}

		var taleYear = Manager<TimeManager>.Instance.YearFromTime(this.timestamp);

		if (context != null)
		{
			var contextYear = context.GetValue("year");
			if (contextYear is int)
			{
				var year = (int)contextYear;
				// A year already stated earlier in the context is not repeated; otherwise it is
				// recorded for the next phrase.
				if (taleYear == year) return null;
			}
			context.SetValue("year", taleYear);
		}

		// The current year is left implicit; for example, tale year 812 in year 812 gives null,
		// and 810 gives " in 810".
		if (taleYear == Manager<TimeManager>.Instance.year) return null;
		else return " in " + taleYear;
	}

	public string YearRangeString(Information from, Information through, OctScriptContext context)
	{
		if (context != null)
		{
			var noTimes = context.GetValue("noTimes");
			if (noTimes is bool)
			{
				bool notimes = (bool)noTimes;
				if (notimes)
				{
					return null;
				}
			}
		}

		// A value of -1 marks a missing endpoint.
		var fromYear = from != null ? Manager<TimeManager>.Instance.YearFromTime(from.timestamp) : -1;
		var toYear = through != null ? Manager<TimeManager>.Instance.YearFromTime(through.timestamp) : -1;

		if (context != null) context.SetValue("taleYear", null);

		if (fromYear != -1)
		{
			if (toYear != -1)
			{
				if (fromYear == toYear)
				{
					if (toYear == Manager<TimeManager>.Instance.year) return null;
					else
					{
						if (context != null) context.SetValue("year", toYear);
						return " in " + toYear;
					}
				}
				else
				{
					// For example, 810 to 812 with the current year 812 gives " from 810 until
					// recently", and with 815 it gives " from 810 through 812" and stores 812 as
					// "year".
					if (toYear == Manager<TimeManager>.Instance.year)
						return " from " + fromYear + " until recently";
					else
					{
						if (context != null) context.SetValue("year", toYear);
						return " from " + fromYear + " through " + toYear;
					}
				}
			}
			else
			{
				// An open range that started this year gives null.
				if (fromYear != Manager<TimeManager>.Instance.year)
				{
					if (context != null) context.SetValue("year", fromYear);
					return " from " + fromYear;
				}
			}
		}
		else
		{
			if (toYear != -1)
			{
				if (toYear == Manager<TimeManager>.Instance.year)
					return " until recently";
				else
				{
					if (context != null) context.SetValue("year", toYear);
					return " through " + toYear;
				}
			}
		}

		return null;
	}

	public static string NameVariant(Pawn speaker, Pawn listener, ISubject subject, string speakerPronoun = "me", string listenerPronoun = "you",  string subjectVariant = "{subject}", string speakerKingdomPronoun = null, string listenerKingdomPronoun = null)
	{
		// Checks run in order: speaker, listener, then the speaker's or listener's kingdom when
		// those pronouns are given, then the plural form, then the name; a null subject gives
		// null.
		if (subject == speaker) return speakerPronoun;
		if (subject == listener) return listenerPronoun;
		var kingdomSubject = subject as Kingdom;
		if (kingdomSubject != null)
		{
			if (speakerKingdomPronoun != null && speaker != null && kingdomSubject == speaker.title.kingdom) return speakerKingdomPronoun;
			if (listenerKingdomPronoun != null && listener != null && kingdomSubject == listener.title.kingdom) return listenerKingdomPronoun;
		}
		if (subject is IPluralTextSubstitution) return subjectVariant.Replace("{subject}", ((IPluralTextSubstitution)subject).ToPluralString());
		if (subject != null) return subjectVariant.Replace("{subject}", subject.GetName());
		return null;
	}

	/// <summary>
	/// Same as NameVariant, but it compares against given subjects and has no kingdom step.
	/// </summary>
	public static string SubjectVariant(ISubject speakerSubject, ISubject listenerSubject, ISubject subject, string speakerPronoun = "we", string listenerPronoun = "you", string subjectVariant = "{subject}")
	{
		if (subject == speakerSubject) return speakerPronoun;
		if (subject == listenerSubject) return listenerPronoun;
		if (subject is IPluralTextSubstitution) return subjectVariant.Replace("{subject}", ((IPluralTextSubstitution)subject).ToPluralString());
		if (subject != null) return subjectVariant.Replace("{subject}", subject.GetName());
		return null;
	}

    public virtual string Speak(Pawn speaker, Pawn listener, OctScriptContext context = null, bool informNearby = true)
	{
		// The listener learns the information and, if allowed, its reason before the lines are
		// built and spoken.
		if (listener != null) { listener.AddInformation(this, speaker: speaker); }
		if (listener != null && IncludeReason(speaker, context)) { listener.AddInformation(reason, speaker: speaker); }

		var lines = GetLines(speaker, listener, context);
		speaker.Speak(lines, listener, this);

		if (speaker.place != null && speaker.place.playing)
		{
			// Only playing places record this and everything it implies in the world history.
			Manager<ConversationManager>.Instance.worldHistory.Discussed(this);
			this.VisitImplied(Manager<ConversationManager>.Instance.worldHistory.Discussed);
		}

		if (informNearby) InformNearby(speaker, spoken: true);

		return lines;
	}

	public delegate float InformationScoreModifier(Pawn speaker, Pawn listener, Information info);

	public float ComputeConversationScore(Pawn speaker, Pawn listener, InformationScoreModifier modifier = null)
	{
		// A modifier returning 0 or less gives a score of 0 without computing anything else.
		float scale = modifier != null ? modifier(speaker, listener, this) : 1;
		if (scale > 0)
		{
			
			if (listener != null)
			{
				// Lower the score for things the listener probably already knows
				if (this.IncludesSubject(listener)) scale *= 0.25f;
				else if (listener.title.kingdom != null && this.IncludesSubject(listener.title.kingdom)) scale *= 0.25f;
				// Add score for things the speaker probably knows
				if (this.IncludesSubject(speaker)) scale *= 2f;
			}
			
			// For example, with a base of 1.8 where both listener and speaker are subjects, the
			// result is 1.8 × 0.25 × 2 = 0.9.
			return this.ConversationScore(speaker, listener) * scale;
		}
		else return 0;
	}

	protected virtual float ConversationScore(Pawn speaker, Pawn listener)
	{
		float score = 1;
		// With no listener, something still in short-term memory is not raised again.
		if (listener == null && speaker.HasShortTermMemory(this)) return 0;
		VisitSubjects(delegate(ISubject subject)
		{
			var initialReaction = this.GetInitialReaction(speaker, subject);
			this.ScaleReaction(ref initialReaction);

			var magnitude = Mathf.Abs(initialReaction.deltaOpinion);
			var pawn = subject as Pawn;
			if (pawn != null && pawn.important) magnitude *= 1.5f;

			// The score is 1 plus each subject's faded opinion change, with important pawns
			// weighted 1.5; for example, 0.2 plus an important 0.4 gives 1 + 0.2 + 0.6 = 1.8.
			score += magnitude;
		});
		// The random factor makes repeated calls differ.
		return score * OctoberMath.DistributedRandom(0.5f, 2f, 2f);
	}

	protected Information ChooseResponseBetweenTwoSubjects(Pawn responder, ISubject one, ISubject two)
	{
		var oneOpinion = one != null ? responder.GetOpinion(one) : null;
		var twoOpinion = two != null ? responder.GetOpinion(two) : null;
		// Picks the opinion with the larger absolute value, and a tie goes to two; this returns
		// null only when neither subject has an opinion.
		if (oneOpinion != null && (twoOpinion == null || ( Mathf.Abs(oneOpinion.GetValue(true)) > Mathf.Abs(twoOpinion.GetValue(true)))))
		{
			return oneOpinion.information;
		}
		else if (twoOpinion != null)
		{
			return twoOpinion.information;
		}
		else { return null; }
	}

	protected Information ChooseResponseForSubject(Pawn responder, ISubject subject)
	{
		var opinion = subject != null ? responder.GetOpinion(subject) : null;
		if (opinion != null)
		{
			return opinion.information;
		}
		else
		{
			return null;
		}
	}

	// ACTIONS TAKEN WHEN INFORMATION OCCURS // 
	public virtual void LearnedByPlayerKingdom(Kingdom kingdom) { }

	public virtual Information GetResponse(Pawn speaker, Pawn listener)
	{
		Opinion bestOpinion = null;
		float bestOpinionScore = 0;

		if (listener != null)
		{
			VisitSubjects(delegate(ISubject subject)
			{
				var opinion = listener.GetOpinion(subject);
				if (opinion != null)
				{
					// Opinions about the speaker count for 1/16. Because the comparison is
					// strictly greater, earlier subjects win ties and a score of 0 is never
					// picked.
					var score = Mathf.Abs(opinion.GetValue(true)) * (subject == speaker ? 0.0625f : 1f);
					if (score > bestOpinionScore)
					{
						bestOpinion = opinion;
						bestOpinionScore = score;
					}
				}
			});
		}

		if (listener != null && IncludeReason(speaker, null))
		{
			// When the reason can be included, a second pass using GetValue(false) competes
			// against the best result of the first pass.
			VisitSubjects(delegate(ISubject subject)
			{
				var opinion = listener.GetOpinion(subject);
				if (opinion != null)
				{
					var score = Mathf.Abs(opinion.GetValue(false)) * (subject == speaker ? 0.0625f : 1f);
					if (score > bestOpinionScore)
					{
						bestOpinion = opinion;
						bestOpinionScore = score;
					}
				}
			});
		}

		if (bestOpinion != null)
		{
			return bestOpinion.information;
		}
		else
		{
			return null;
		}
	}

	public virtual string GetName()
	{
		return GetDetails(null, null);
	}

	// DIPLOMACY //
	public virtual Pawn GetDiplomacyPawn() { return null; }
	public virtual Kingdom GetDiplomacyKingdom() { return null; }
	public virtual Information GetDiplomacyInformation() { return null; }
	public virtual bool ShowDiplomacyChange(Kingdom toKingdom) { return true; }

	// RELATIONAL MEMORY FACTORS //
	public virtual float MemoryDurationMultiplier(Pawn to) { return 1; }

	public virtual void ScaleReaction(ref InformationReaction reaction) 
	{
		var dopinion = Mathf.Abs(reaction.deltaOpinion);
		if (dopinion > 0)
		{
			// scale = sqrt(clamp01(1 − age / (12 years × |Δopinion|))), so stronger reactions fade
			// more slowly. For example, with |Δ| = 0.5 the reaction is gone after 6 years, and at
			// 1.5 years the scale is sqrt(0.75) ≈ 0.87. A zero opinion delta leaves obedience
			// unscaled.
			var scale = Mathf.Pow(Mathf.Clamp01(1f - (float)((Manager<TimeManager>.Instance.seconds - this.timestamp) / (12f * TimeManager.SecondsPerYear * dopinion))), 0.5f);
			reaction.deltaOpinion *= scale;
			reaction.deltaObedience *= scale;
		}
	}

	/// <summary>
	/// Equality is by reference only.
	/// </summary>
	public bool Equals(Information p)
	{
		if ((object)p == null) return false;
		if (ReferenceEquals(p, this)) return true;
		return false;
	}

	public static bool operator ==(Information lhs, Information rhs)
	{
		// The object casts avoid recursing into this operator.
		if ((object)lhs == null)
		{
			if ((object)rhs == null) return true;
			else return false;
		}
		else return lhs.Equals(rhs);
	}

	public static bool operator !=(Information lhs, Information rhs) { return !(lhs == rhs); }

	public override bool Equals(object obj) { return Equals(obj as Information); }
}
