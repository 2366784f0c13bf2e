/*
 * Runs an escape event. A pawn deserts a pursuing kingdom, travels to the player's home and asks
 * for refuge through a petition. Once that petition closes, the pursuing kingdom gathers a raiding
 * party that comes after the escapee and raises its own petition on arrival. The constructor
 * resolves or generates the escapee, makes it desert so it forms a party, and binds that party to
 * this moment with a MomentQuest. Tick then moves through escapee petition, pursuit gathering and
 * pursuit petition in that order, and Ended tears down every petition, quest and popup still tied
 * to this moment.
 */
using System;

public class EscapeeMoment : Moment
{
	/// <summary>
	/// Raised only once the escapee's party is at the player's home and observed. Until it is
	/// destroyed, the pursuit stage in Tick does not start.
	/// </summary>
	private Petition escapeePetition;
	/// <summary>
	/// Raised only after the pursuing party reaches the player's home while observed. Its
	/// destruction starts the final check on the pursuers' RaidQuest.
	/// </summary>
	private Petition pursuingPetition;

	/// <summary>
	/// Created lazily by Tick and then updated in place. It is destroyed as soon as Tick computes
	/// no text for it.
	/// </summary>
	private DismissPopupNotification notification;

	public EscapeeMomentType escapeeType => type as EscapeeMomentType;
	
	public EscapeeMoment.State state { get; private set; }
	
	public Pawn escapee { get; private set; }
	public Kingdom pursuingKingdom { get; private set; }
	public Party pursuingParty { get; private set; }
	
	public enum State
	{
		EscapeeTraveling,
		PursuitTraveling
	}
	
	public EscapeeMoment(MomentType type, OctScriptContext context) : base(type, context)
	{
		// A living player ruler is required, because a generated escapee's prestige is scaled from
		// this pawn.
		Pawn player = Manager<KingdomManager>.Instance.playerKingdom.ruler;
		if (player == null)
		{
			End();
			return;
		}

		escapee = context.GetValue<Pawn>("escapee");
		pursuingKingdom = context.GetValue<Kingdom>("pursuingKingdom");

		if (escapee == null)
		{
			if (pursuingKingdom == null)
			{
				End();
				return;
			}
			
			// Prestige is the player's prestige times a random factor from 0.75 to 1.25, rounded,
			// with a floor from Range(1, 4), so 1 to 3. For example, prestige 10 with a random
			// value of 0.5 gives round(10 × 1.0) = 10. Prestige 0 gives whatever the floor roll
			// is, at most 3.
			escapee = Manager<KingdomManager>.Instance.GeneratePawn(pursuingKingdom.ruler, -0.5f, UnityEngine.Mathf.Max(UnityEngine.Mathf.RoundToInt(player.GetPrestige() * (0.75f + 0.5f * UnityEngine.Random.value)), UnityEngine.Random.Range(1, 4)), float.MaxValue);
			escapee.SetPosition(pursuingKingdom.home.pos);
			Manager<KingdomManager>.Instance.Chat(pursuingKingdom.ruler, escapee, true, 10, Pawn.LightTopics.Anything);
			pursuingKingdom.home.AddToPlace(escapee, true);

			// The using scope keeps opinion-based transfers blocked only during this Noble
			// transfer into the pursuing kingdom.
			using (KingdomManager.OpinionBasedTransfersBlock block = Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers())
				escapee.Transfer(PawnTransferReason.Joined, pursuingKingdom, PawnTitleType.Noble);
			// Writing the generated pawn back means later context reads of "escapee" see the same
			// pawn as this moment.
			context.SetValue("escapee", escapee);
		}

		context.SetValue("pursuingRuler", pursuingKingdom.ruler);

		// Deserting is what gives the escapee its own party. Without one, there is nothing to send
		// to the player's home, so the moment ends.
		var commitReason = escapee.Transfer(PawnTransferReason.Deserted);
		if (escapee.party == null)
		{
			End();
			return;
		}
		context.SetValue("escapeReason", commitReason.reason);
		
		// RemoveParticipant is overridden to end the moment, so losing the escapee as a
		// participant ends the whole event.
		AddParticipant(escapee.character);
		
		// The MomentQuest links the party back to this moment, which is how QuestFailedToEnter and
		// QuestDiscovered reach the overrides below.
		new MomentQuest(escapee.party, this);
		escapee.party.SkipTo(Manager<KingdomManager>.Instance.playerKingdom.home);
		// An escapee already seen at the player's home (one of a visiting party) stays in sight there with the party it
		// formed: no arrival shows that party, and unseen it would never ask for refuge.
		if (escapee.character.observed)
			escapee.party.Observed();
	}

	public EscapeeMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}
	
	/// <summary>
	/// If the escapee's party cannot enter a place, the event cannot continue, so it ends.
	/// </summary>
	public override void QuestFailedToEnter(MomentQuest quest, Place place)
	{
		base.QuestFailedToEnter(quest, place);
		
		End();
	}

	public override void QuestDiscovered(MomentQuest quest)
	{
		base.QuestDiscovered(quest);
		
		Discover();
	}

	/// <summary>
	/// While an escapee petition exists and is still open, the base handling for leaving the map is
	/// skipped. Before any petition is raised, or after it closes, the base handling runs.
	/// </summary>
	public override void ParticipantLeftMap(Character character)
	{
		if (escapeePetition == null)
		{
			base.ParticipantLeftMap(character);
			return;
		}

		if (escapeePetition.destroyed)
			return;
		
		base.ParticipantLeftMap(character);
	}

	public override void RemoveParticipant(Character participant)
	{
		base.RemoveParticipant(participant);
		
		End();
	}

	protected override void Ended()
	{
		if (escapeePetition != null)
		{
			if (!escapeePetition.destroyed)
				escapeePetition.Destroy();
			escapeePetition = null;
		}

		// Quests are ended only while they still belong to this moment. A party that has since
		// switched to another quest, such as a raid, keeps it.
		if (escapee?.party?.quest is MomentQuest momentQuest && momentQuest.moment == this)
			momentQuest.End();

		if (pursuingPetition != null)
		{
			if (!pursuingPetition.destroyed)
				pursuingPetition.Destroy();
			pursuingPetition = null;
		}

		if (pursuingParty?.quest is MomentQuest momentQuest2 && momentQuest2.moment == this)
			momentQuest2.End();

		if (notification != null)
		{
			notification.Destroy();
			notification = null;
		}
		
		base.Ended();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (escapee == null)
		{
			End();
			return;
		}

		if (!participants.Contains(escapee.character))
		{
			End();
			return;
		}

		if (Manager<KingdomManager>.Instance.playerKingdom == null)
		{
			End();
			return;
		}

		if (Manager<KingdomManager>.Instance.playerKingdom.ruler == null)
		{
			End();
			return;
		}

		string notificationText = null;
		string notificationDetails = null;
		Actor notificationActor = null;

		// The warning shows only after the escapee has joined the player kingdom. It stays while
		// no pursuing party exists yet, or while that party is still on its MomentQuest. It is
		// removed once the party's quest changes.
		if (Manager<KingdomManager>.Instance.IsPlayerKingdom(escapee.title.kingdom))
		{
			bool showNeedPursuitForce = false;
			if (pursuingParty == null)
				showNeedPursuitForce = true;
			else if (pursuingParty.quest is MomentQuest)
				showNeedPursuitForce = true;

			if (showNeedPursuitForce)
			{
				notificationText = pursuingKingdom.GetName() + " Are Coming";
				notificationDetails = pursuingKingdom.GetName() + " will arrive soon, in search of " + escapee.GetName() + ".";
				notificationActor = escapee.character;
			}
		}

		if (notificationText != null)
		{
			if (notification == null)
				notification = new DismissPopupNotification(notificationText, notificationDetails, notificationActor, 0);
			else
			{
				notification.SetNotification(notificationText);
				notification.SetDetails(notificationDetails);
				notification.SetActor(notificationActor);
			}
		}
		else
		{
			if (notification != null)
			{
				notification.Destroy();
				notification = null;
			}
		}

		// During a cinematic the notification still updates, but no petition stage advances.
		if (Manager<CameraManager>.Instance.cinematic)
			return;

		// Stage one: wait until the escapee's party is seen at the player's home, then try to
		// raise the petition. A null result is retried on the next tick.
		if (escapeePetition == null)
		{
			if (escapee.party.place == Manager<KingdomManager>.Instance.playerKingdom.home && escapee.party.observed)
				escapeePetition = Manager<PetitionManager>.Instance.TryTriggerPetition(escapeeType.escapeePetition, escapee, context);
			return;
		}

		if (!escapeePetition.destroyed)
			return;
		
		(escapee.party?.quest as MomentQuest)?.End();

		// Stage two runs once the escapee petition has closed. The pursuing kingdom is read fresh
		// from the context here, and the moment ends if either that kingdom or its raiding party
		// is missing.
		if (pursuingParty == null)
		{
			Kingdom pursuingKingdom = context.GetValue<Kingdom>("pursuingKingdom");
			if (pursuingKingdom == null)
			{
				End();
				return;
			}
			
			pursuingParty = Manager<KingdomManager>.Instance.GatherRaidingParty(pursuingKingdom, Manager<KingdomManager>.Instance.playerKingdom, 0.75f, int.MaxValue, false);
			if (pursuingParty == null)
			{
				End();
				return;
			}
			
			// Stored so the pursuit petition's script can refer to the party.
			context.SetValue("pursuingParty", pursuingParty);

			new MomentQuest(pursuingParty, this);
			pursuingParty.SkipTo(Manager<KingdomManager>.Instance.playerKingdom.home, 0.5f);
		}
		
		// Stage three mirrors stage one, but for the pursuing party's leader.
		if (pursuingPetition == null)
		{
			if (pursuingParty != null && pursuingParty.place == Manager<KingdomManager>.Instance.playerKingdom.home && pursuingParty.observed)
				pursuingPetition = Manager<PetitionManager>.Instance.TryTriggerPetition(escapeeType.pursuitPetition, pursuingParty.leader, context);
			return;
		}

		if (!pursuingPetition.destroyed)
			return;
		
		// After the pursuit petition closes, the moment waits only while the pursuers run a
		// RaidQuest that has not reached Returning. Any other quest, or no party at all, ends the
		// moment.
		if (pursuingParty != null)
		{
			if (pursuingParty.quest is RaidQuest raidQuest)
			{
				if (raidQuest.state == RaidQuest.State.Returning)
					End();
			}
			else
				End();
		}
		else
			End();
	}
}
