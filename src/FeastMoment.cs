/*
 * Runs a feast at the player's home as a four-state machine. An optional petition must first be
 * approved. Preparing then picks a location and starts a timed notification. Gathering gives
 * participants eat commands until each one is seated at, or standing on, its eating spot. Feasting
 * plays a one-time speech. From Preparing onward, Tick also pulls observed humanoids present at
 * home into the participants. The notification's timeout ends the moment, and Ended restores eat
 * priorities, stops any speech and destroys the petition and notification.
 */
using System;
using UnityEngine;

public class FeastMomentType : MomentType
{
	public PetitionType petition;
	
	public FeastMomentType(OctDatGlobalInitializer initializer) : base(initializer) {}
}

public class FeastMoment : Moment
{
	public const float FeastLength = 6; // hours
	
	public FeastMomentType feastType => type as FeastMomentType;

	public TilePos pos { get; private set; }
	public RoomActor room { get; private set; }
	public Pawn host { get; private set; }

	public FeastMoment.State state { get; private set; }
	public Petition petition { get; private set; }

	public int callsForSpeech { get; private set; }
	public Character speaking { get; private set; }

	public Notification notification { get; private set; }

	public enum State
	{
		Petitioning,
		Preparing,
		Gathering,
		Feasting
	}

	/// <summary>
	/// Compared by identity, so callbacks from a notification that is no longer the current one do
	/// nothing.
	/// </summary>
	private void NotificationTimeout(Notification notification)
	{
		if (this.notification == notification)
			End();
	}

	private void ClearNotification(Notification notification)
	{
		if (this.notification == notification)
			this.notification = null;
	}

	public bool hadSpeech { get; private set; }

	/// <summary>
	/// Guests who join after feasting has begun get the same FeastedWith interaction that the rest
	/// received at the switch to Feasting. The ruler is excluded.
	/// </summary>
	public override void AddParticipant(Character participant)
	{
		base.AddParticipant(participant);

		if (state == State.Feasting && participant.pawn != Manager<KingdomManager>.Instance.playerKingdom.ruler)
			new MoralInteractionInformation(Manager<ConversationManager>.Instance.ruler, participant.pawn, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.FeastedWith"));
	}

	/// <summary>
	/// Starts from a spot 3 to 5 near the ruler, then moves to the centroid of the best-scoring
	/// room if one is found. An indoor room whose owner equals its faction's belongings scores
	/// RelaxPreference + 0.5 + a random 0 to 1, plus 0.25 per chair prop. For example, preference
	/// 1, random 0.3 and two chairs give 2.3. Every other room scores 0.
	/// </summary>
	private void CastLocation()
	{
		pos = Manager<ZoneManager>.Instance.SpotNearHome(Manager<KingdomManager>.Instance.playerKingdom.ruler.character, null, false, 3, 5);

		// Search for good rooms inside home.
		RoomActor room = Manager<RoomManager>.Instance.HighestScoringRoom(potRoom =>
		{
			float score = 0;
			if (potRoom.indoors)
				if (potRoom.belonging.owner != null)
					if (potRoom.belonging.owner == potRoom.belonging.owner.Faction().belongings)
					{
						score += potRoom.RelaxPreference() + 0.5f + UnityEngine.Random.value;
						if (potRoom.belonging.children != null)
							foreach (BelongingFacet potSubBelonging in potRoom.belonging.children)
							{
								if (potSubBelonging is PropBelongingFacet potPropBelonging)
									if (potPropBelonging.prop.type.IsChildOf("Oct.Props.Categories.Chairs"))
										score += 0.25f;
							}
					}
			return score;
		});
		
		if (room != null)
			pos = room.Centroid();
	}
	
	public FeastMoment(MomentType type, OctScriptContext context) : base(type, context)
	{
		host = Manager<KingdomManager>.Instance.playerKingdom.ruler;
	}

	public FeastMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}

	/// <summary>
	/// Maps the head count to a size: 10 or more gives 5, 5 to 9 gives 4, 3 to 4 gives 2, and
	/// anything fewer, including none, gives 1.
	/// </summary>
	public float Size()
	{
		if (participants.Count >= 10)
			return 5;

		if (participants.Count >= 5)
			return 4;

		if (participants.Count >= 3)
			return 2;
		
		return 1;
	}
	
	protected override void Ended()
	{
		// Only eat commands at priority -10, the ones that gathering issues, are raised back to 5.
		foreach (Character participant in participants)
			if (participant.commands.command is EatCommand eatCommand && eatCommand.priority == -10)
				eatCommand.SetPriority(5); // return to food eating

		if (Manager<ConversationManager>.Instance.inSpeech)
			Manager<ConversationManager>.Instance.EndSpeech();

		if (petition != null)
			petition.Destroy();

		if (notification != null)
			notification.Destroy();
		
		base.Ended();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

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

		if (Manager<KingdomManager>.Instance.playerKingdom.ruler.character.dead)
		{
			End();
			return;
		}

		if (ManagerBehavior.Instance.inCombat)
		{
			End();
			return;
		}

		// Iterates backwards because RemoveParticipant shrinks the list. Removing a dead guest
		// does not end the feast.
		for (int i = participants.Count - 1; i >= 0; i--)
		{
			if (participants[i].dead)
			{
				RemoveParticipant(participants[i]);
			}
		}

		if (state >= State.Preparing)
		{
			foreach (Pawn pot in Manager<KingdomManager>.Instance.playerKingdom.home.present)
				if (pot.character.type.genus == CharacterType.Genus.Humanoid)
					if (pot.character.observed)
						if (pot.party == null || pot.party.leaving == false)
							if (!participants.Contains(pot.character))
								AddParticipant(pot.character);
		}
			
		if (state == FeastMoment.State.Petitioning)
		{
			if (petition == null)
			{
				// With no petition type, the state falls through to Preparing on this same tick.
				// Otherwise a random player kingdom member petitions, and a null result is retried
				// on the next tick.
				if (feastType.petition != null)
				{
					petition = Manager<PetitionManager>.Instance.TryTriggerPetition(
						feastType.petition,
						Manager<KingdomManager>.Instance.playerKingdom.members[UnityEngine.Random.Range(0, Manager<KingdomManager>.Instance.playerKingdom.members.Count)],
						context
					);
					return;
				}

				state = FeastMoment.State.Preparing;
			}
			else if (petition.destroyed)
			{
				// Approval is read from the context key that the petition's script sets.
				if (!context.GetValue<bool>("petition.approved"))
					End();
				else
					state = FeastMoment.State.Preparing;
			}
		}
		else if (state == FeastMoment.State.Preparing)
		{
			// Preparing lasts a single tick, so CastLocation and the notification are set up
			// exactly once.
			state = FeastMoment.State.Gathering;
			CastLocation();
			notification = new Notification("We Are Having a Feast!", new TimeFrame(Manager<TimeManager>.Instance.seconds, FeastMoment.FeastLength, TimeFrame.Units.Hours), Manager<KingdomManager>.Instance.playerKingdom.ruler.character);
			notification.AddOnTimeout(NotificationTimeout);
			notification.AddOnDestroy(ClearNotification);
		}
		else if (state == FeastMoment.State.Gathering)
		{
			bool food = true;
			// Readiness is checked only while more than 306.00003 seconds remain on the timeframe.
			// After that, food stays true, and the feast moves to Feasting as soon as anyone is
			// participating.
			if ((notification.timeframe.At() - Manager<TimeManager>.Instance.seconds).value > 306.00003f)
				foreach (Character participant in participants)
				{
					// A guest counts as ready only when seated at its target chair spot, or within
					// 0.25 of a standing spot ignoring floor height. A guest with no eat command
					// gets one at priority -10 and counts as not ready.
					if (participant.commands.command is EatCommand eatCommand)
					{
						// food command is favoring either chair or standing spot.
						if (eatCommand.targetSpot == RelaxSpot.None)
							food = false;
						else if (eatCommand.targetSpot.sit == true)
						{
							if (participant.relaxSpot != eatCommand.targetSpot)
								food = false;	
						}
						else
						{
							if (OctoberMath.DiffIgnoreFloorHeight(eatCommand.targetSpot.qtr, participant.pos).magnitude > 0.25f)
								food = false;
						}
					}
					else
					{
						food = false;
						
						eatCommand = new EatCommand(participant, "Food");
						eatCommand.SetPriority(-10);
						participant.commands.AttemptExecute(eatCommand, false);
					}
				}
			
			if (food && participants.Count > 0)
			{
				state = FeastMoment.State.Feasting;
				
				foreach (Character participant in participants)
					if (participant.pawn != Manager<KingdomManager>.Instance.playerKingdom.ruler)
						new MoralInteractionInformation(Manager<ConversationManager>.Instance.ruler, participant.pawn, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.FeastedWith"));
			}
		}
		else if (state == FeastMoment.State.Feasting)
		{
			// Once less than 251.99998 seconds remain, the speech runs a single time, guarded by
			// hadSpeech.
			if ((notification.timeframe.At() - Manager<TimeManager>.Instance.seconds).value < 251.99998f)
			{
				if (!hadSpeech)
				{
					hadSpeech = true;
					Manager<ConversationManager>.Instance.BeginSpeech(Manager<KingdomManager>.Instance.playerKingdom.ruler);

					// Random guests call for a speech, and each non-ruler draw increments
					// callsForSpeech and queues "Speech!". After five calls the ruler is forced. A
					// ruler draw with zero calls draws again, and a ruler draw after any calls
					// thanks the guests and leaves. For example, drawing A, then B, then the ruler
					// queues two calls and then the thanks.
					for (;;)
					{
						if (callsForSpeech < 5)
							speaking = participants[UnityEngine.Random.Range(0, participants.Count)];
						else
							speaking = Manager<KingdomManager>.Instance.playerKingdom.ruler.character;
						if (speaking == Manager<KingdomManager>.Instance.playerKingdom.ruler.character)
						{
							if (callsForSpeech > 0)
							{
								Manager<ConversationManager>.Instance.QueueLine(speaking.pawn, "Thank you! Thank you!");
								return;
							}
						}
						else
						{
							callsForSpeech++;
							Manager<ConversationManager>.Instance.QueueLine(speaking.pawn, "Speech!");
						}		
					}
				}
			}
		}
	}
}
