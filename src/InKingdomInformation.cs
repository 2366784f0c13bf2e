/*
 * Stores that a pawn holds a title in a kingdom, or in none, together with the information for
 * when that began and ended. The constructor links the pawn's ruler's own kingdom entry and then
 * tells the pawn subjects while opinion-based transfers are blocked. Reactions depend on the
 * title: nobles and above are weighed by opinion, and lower titles go to a "Held" moral
 * interaction. While current is true the text uses present tense, conversation scoring and
 * reaction fading are suppressed, and a newly learned enemy ruler queues a petition.
 */
using UnityEngine;

public class InKingdomInformation : Information
{
	public PawnContext pawn { get; private set; }
	public PawnTitleType title { get; private set; }
	/// <summary>
	/// Set only when the pawn has a ruler and is not the ruler; VisitImplied passes it on, so
	/// discussing a subject's place also reaches the ruler's own entry.
	/// </summary>
	public InKingdomInformation rulerInKingdom { get; private set; }

	[field: OctSaveIgnoreInStartup]
	public Information entered { get; private set; }
	[field: OctSaveIgnoreInStartup]
	public Information left { get; private set; }
	public void SetLeft(Information left) { this.left = left; }

	/// <summary>
	/// True from construction until OutOfDate; it switches tense, year ranges, conversation scoring
	/// and ScaleReaction.
	/// </summary>
	public bool current { get; private set; }
	public void OutOfDate() { this.current = false; }

	public MoralInteractionType interactionType
	{
		get
		{
			// Relies on the enum order: titles below Noble get the shared "Held" interaction type,
			// and Noble and above get null, which GetInitialReaction never reaches for them.
			if (title < PawnTitleType.Noble) return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Held");
			else return null;
		}
	}

	public InKingdomInformation(PawnContext pawn, PawnTitleType title, Information entered)
	{
		this.pawn = pawn;
		this.title = title;
		this.entered = entered;

		// A ruler gets no link, because it would point at the ruler's own kind of entry.
		if (pawn.ruler != null && title != PawnTitleType.Ruler)
		{
			this.rulerInKingdom = pawn.ruler.kingdomInfo;
		}

		this.current = true;

		// InformSubjects runs while the handle from BlockOpinionBasedTransfers is held, and the
		// using releases it once every pawn subject has been told.
		using (Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers())
		{
			InformSubjects();
		}
	}

	public InKingdomInformation(OctSaveInitializer initializer) : base(initializer) { }

	protected override void VisitSubjects()
	{
		VisitContextSubject(pawn);
	}

	public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
	{
		// The pawn does not react to its own title, and a pawn with no kingdom gives no reaction.
		if (from != pawn.pawn && pawn.kingdom != null)
		{
			if (title >= PawnTitleType.Noble)
			{
				var opinion = from.GetOpinionValue(pawn.pawn);
				// Liking is halved and dislike is kept in full; for example, an opinion of 0.8
				// becomes 0.4, while -0.8 stays -0.8.
				if (opinion > 0) { opinion *= 0.5f; }
				if (target == pawn.pawn)
				{
					// The reaction toward the titled pawn comes from the listener's opinion of the
					// ruler, not of the pawn, at a weight of 0.25.
					return new InformationReaction(OctoberMath.PosNegNormPow(from.GetOpinionValue(pawn.ruler), 2f) * 0.25f);
				}
				if (target == pawn.ruler)
				{
					return new InformationReaction(OctoberMath.PosNegNormPow(opinion, 2f) * 0.125f);
				}
				// The ruler and the kingdom use the same halved opinion at weights of 0.125 and
				// 0.215; any other target falls through to None.
				if (target == pawn.kingdom)
				{
					return new InformationReaction(OctoberMath.PosNegNormPow(opinion, 2f) * 0.215f);
				}
			}
			else
			{
				// For serfs and prisoners, the moral interaction weighs the listener's reaction
				// with the ruler as the actor and the pawn as the one acted on.
				return interactionType.GetReaction(from, target, pawn.ruler, pawn);
			}
		}

		return InformationReaction.None;
	}

	public override void VisitImplied(InformationVisitor visitor)
	{
		base.VisitImplied(visitor);
		if (this.rulerInKingdom != null) { visitor.Invoke(this.rulerInKingdom); }
	}

	public string GetTitle()
	{
		if (pawn.kingdom != null)
		{
			// A pawn that is its own ruler uses its character's lexicon title, and anyone else
			// uses the enum name, for example "Noble of X".
			if (pawn.ruler == pawn.pawn) return pawn.pawn.character.lexicon.Replacement("title") + " of " + pawn.kingdom.GetName();
			else return title.ToString() + " of " + pawn.kingdom.GetName();
		}
		else
		{
			return "Wanderer";
		}
	}

	public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
	{
		string info = null;

		// The tense follows current; the speaker gets "I", the listener gets "You", and anyone
		// else gets their name.
		info = NameVariant(speaker, listener, pawn.pawn, this.current ? "I am " : "I was ", this.current ? "You are " : "You were ", this.current ? "{subject} is " : "{subject} was ");

		if (pawn.kingdom != null)
		{
			switch (title)
			{
				case PawnTitleType.Ruler:
					// The lexicon title is used only when the ruler is in the conversation;
					// otherwise the ruler is "The Ruler of".
					if (pawn.pawn == speaker || pawn.pawn == listener) info += pawn.pawn.character.lexicon.Replacement("title") + " of ";
					else info += "The Ruler of ";
					break;
				case PawnTitleType.Noble:
					info += "a Noble of ";
					break;
				case PawnTitleType.Serf:
					info += "a Serf of ";
					break;
				case PawnTitleType.Prisoner:
					info += "a Prisoner of ";
					break;
			}
			// The kingdom becomes "our kingdom" or "your kingdom" when it matches the speaker's or
			// the listener's title kingdom.
			info += NameVariant(speaker, listener, pawn.kingdom, null, null, speakerKingdomPronoun: "our kingdom", listenerKingdomPronoun: "your kingdom");
			// For a past non-ruler entry, this names the ruler as held in the pawn context.
			if (!this.current && title != PawnTitleType.Ruler) info += " under " + pawn.ruler.GetName();
		}
		else
		{
			info += "of no kingdom";
		}

		if (!this.current)
		{
			// Only past entries get a year range, such as " from 810 through 812".
			info += this.YearRangeString(this.entered, this.left, context);
		}

		return info;
	}

	public override void LearnedByPlayerKingdom(Kingdom kingdom)
	{
		Kingdom enemy = null;
		Pawn newEnemyRuler = null;
		Pawn prevEnemyRuler = null;
		Information prevEnemyRulerDeath = null;

		// A petition is queued only for a current ruler of a kingdom the player is at war with,
		// and only when that ruler did not declare the war. The previous ruler and their death are
		// filled in only when the player kingdom knows the reason and the reason is a death or a
		// killing.
		if (this.current && pawn.ruler == pawn.pawn && kingdom.AtWar(pawn.kingdom))
		{
			var war = kingdom.GetWar(pawn.kingdom);
			if (pawn.pawn != war.declaration.fromRuler.ruler)
			{
				enemy = pawn.kingdom;
				newEnemyRuler = pawn.pawn;
				if (kingdom.IsKnown(reason))
				{
					var died = reason as DiedInformation;
					var killed = reason as KilledInformation;
					if (died != null)
					{
						prevEnemyRuler = died.pawn;
						prevEnemyRulerDeath = died;
					}
					else if (killed != null)
					{
						prevEnemyRuler = killed.victim.pawn;
						prevEnemyRulerDeath = killed;
					}
				}
			}
		}

		if (newEnemyRuler != null)
		{
			var arguments = OctScriptContext.AllocateContext();
			arguments.SetValue("enemy", enemy);
			arguments.SetValue("enemyNewRuler", newEnemyRuler);
			arguments.SetValue("enemyPrevRuler", prevEnemyRuler);
			arguments.SetValue("enemyPrevRulerDeath", prevEnemyRulerDeath);

			// The arguments context is handed to the petition queue here and is not freed.
			Manager<PetitionManager>.Instance.QueuePetition(Manager<PetitionManager>.Instance.GetType("Oct.Petitions.EnemyNewRuler"), null, arguments);
		}
	}

	public override Pawn GetDiplomacyPawn() { return pawn.pawn; }
	public override Kingdom GetDiplomacyKingdom() { return pawn.kingdom; }
	public override Information GetDiplomacyInformation() { return this; }
	/// <summary>
	/// This compares against what toKingdom already holds about the pawn and returns true when the
	/// change is worth showing.
	/// </summary>
	public override bool ShowDiplomacyChange(Kingdom toKingdom)
	{
		if (this.current)
		{
			// The pawn is now kingdomless, so show the change if toKingdom still places the pawn
			// in some other kingdom.
			if (pawn.kingdom == null)
			{
				var toInfo = toKingdom.GetDiplomacyInfo(pawn.pawn) as InKingdomInformation;
				if (toInfo != null && toInfo.pawn.kingdom != null && toInfo.pawn.kingdom != toKingdom) return true;
			}
			else
			{
				var toInfo = toKingdom.GetDiplomacyInfo(pawn.pawn) as InKingdomInformation;
				if (toInfo != null)
				{
					// For the same foreign kingdom, show only a change of title; a differing
					// kingdom falls through to false.
					if (toInfo.pawn.kingdom == pawn.kingdom && toInfo.pawn.kingdom != null && toInfo.pawn.kingdom != toKingdom) return toInfo.title != title;
				}
				else if (pawn.kingdom != null && pawn.kingdom != toKingdom) return true;
			}
		}
		else
		{
			var toInfo = toKingdom.GetDiplomacyInfo(pawn.pawn) as InKingdomInformation;
			// A past entry is judged like the kingdomless case.
			if (toInfo != null && toInfo.pawn.kingdom != null && toInfo.pawn.kingdom != toKingdom) return true;
		}
		
		return false;
	}

    protected override float ConversationScore(Pawn speaker, Pawn listener)
    {
		if (this.current)
		{
			// A current title of a pawn who is present at the speaker's place is not worth talking
			// about.
			if (pawn.pawn.place == speaker.place) return 0;
			else return base.ConversationScore(speaker, listener);
		}
		else
		{
			return base.ConversationScore(speaker, listener);
		}
    }

    public override void ScaleReaction(ref InformationReaction reaction)
    {
        // Only past entries fade with age; current ones keep their full reaction.
        if (!this.current) base.ScaleReaction(ref reaction);
    }
}
