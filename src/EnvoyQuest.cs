/*
 * Runs an envoy party's visit to another kingdom's home place. The party travels there and enacts
 * the diplomatic action, picking the best-scored outcome at once when the place is not being
 * played. It stays for a random time, then rolls once for its own members to defect to the host
 * ruler and once for pawns present to join it. When the place is being played, either roll can
 * open conversations instead. The party then heads home and ends 360 seconds after arriving. Tick
 * steps through these phases using went, returned, rolledJoin, rolledLeave and leaving, and it
 * waits while remainingConversations is not empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnvoyQuest : Quest
{
	public Place targetPlace;

	/// <summary>
	/// Set on arrival at the target or on a failed entry; marks the outbound leg as done.
	/// </summary>
	public bool went;

	public bool returned;

	/// <summary>
	/// Shared countdown: first the stay at the target, then the delay after returning home.
	/// </summary>
	public float time;

	private bool rolledJoin;

	private bool rolledLeave;

	private bool notifiedDeparture;

	/// <summary>
	/// Guards the homeward GoTo so it is issued once.
	/// </summary>
	private bool leaving;

	private Character[] potLeaveChars;

	private Character[] potJoinChars;

	/// <summary>
	/// Conversations still open from the rolls; Tick does not move to a later stage while any
	/// remain.
	/// </summary>
	private List<ScriptableConversationInstance> remainingConversations = new List<ScriptableConversationInstance>();

	public override string FlowGate => "Oct.Flow.Visitors";

	public EnvoyQuest(Pawn from, Pawn to, Party executor, DiplomaticAction action)
		: base(from, to, executor, action)
	{
		targetPlace = to.title.kingdom.home;
		executor.GoTo(targetPlace);
		time = TimeManager.SecondsPerDay * UnityEngine.Random.Range(0.5f, 2f);
	}

	public EnvoyQuest(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	/// <summary>
	/// Registered through AddOnDestroy on each conversation, so a finished conversation drops out
	/// of remainingConversations and lets Tick continue.
	/// </summary>
	private void ConversationDestroyed(ScriptableConversationInstance conversation)
	{
		remainingConversations.Remove(conversation);
	}

	protected override void Ended()
	{
		// Walking backwards keeps the loop valid if destroying a conversation removes it from this
		// list through ConversationDestroyed.
		for (int num = remainingConversations.Count - 1; num >= 0; num--)
		{
			remainingConversations[num].Destroy();
		}
		Party party = executor;
		// Because executor is cleared first, base.Ended skips its party-dependent steps (heartbeat
		// untap and SetQuest), and this method handles the party itself.
		executor = null;
		party.SetQuest(null);
		party.Disband();
		base.Ended();
	}

	public void RejectEnvoy()
	{
		// A zero timer makes the next Tick at the target run the rolls and send the party home.
		time = 0f;
	}

	public override void SkipToDestination()
	{
		executor.SkipTo(targetPlace, 1f);
	}

	public override void FailedToEnter(Place place)
	{
		base.FailedToEnter(place);
		// Counts as visited and already leaving, so Tick skips arrival and rolls and only waits
		// for the party to reach home.
		went = true;
		leaving = true;
		executor.GoTo(executor.leader.title.kingdom.home);
	}

	public void Leave()
	{
		time = 0f;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (!went)
		{
			// Arrival counts only when the party stands at the target and is not itself marked as
			// leaving.
			if (executor.place == targetPlace && !executor.leaving)
			{
				went = true;
				time = TimeManager.SecondsPerDay * OctoberMath.DistributedRandom(1f, 2f, 2f);
				// A place not being played has no player to choose, so the highest-scored outcome
				// is enacted at once.
				if (!targetPlace.playing)
				{
					action.ScoreOutcomes(from, to, out var bestChoice, out var totalScore);
					bestChoice.Enact(this, from, to);
				}
			}
			// Returning here keeps the arrival tick from also starting the countdown.
			return;
		}
		if (!returned)
		{
			if (executor.place != targetPlace)
			{
				// After leaving the target, reaching the leader's home starts a 360-second wait
				// before End.
				if (executor != null && executor.place == executor.leader.title.kingdom.home)
				{
					returned = true;
					time = 360f;
					return;
				}
			}
			else
			{
				time -= dt;
				// The stay is cut short when the target has no kingdom or the leader's opinion of
				// its ruler is Dislikes or lower.
				if (targetPlace.kingdom == null)
				{
					time = 0f;
				}
				else if (executor.leader.GetOpinionStrength(targetPlace.kingdom.ruler) <= Opinion.Strength.Dislikes)
				{
					time = 0f;
				}
				// Intimidated visitors skip both rolls and drop any pending conversations.
				if (targetPlace.playing && Manager<MomentManager>.Instance.VisitorsIntimidated())
				{
					time = 0f;
					rolledJoin = true;
					rolledLeave = true;
					for (int num = remainingConversations.Count - 1; num >= 0; num--)
					{
						remainingConversations[num].Destroy();
					}
				}
				if (!(time <= 0f))
				{
					return;
				}
				if (!rolledJoin)
				{
					if (targetPlace.kingdom != null && targetPlace.kingdom.ruler != null && !targetPlace.kingdom.ruler.character.dead)
					{
						for (int num2 = executor.members.Count - 1; num2 >= 0; num2--)
						{
							Pawn pawn = executor.members[num2];
							// Rulers, pawns in important conversations, prisoners, serfs, mages,
							// escapees and pawns not wanting the host ruler are skipped.
							if ((pawn.title.kingdom != null && pawn.title.kingdom.ruler == pawn) || pawn.importantConversations.Count > 0 || pawn.title.type == PawnTitleType.Prisoner || pawn.title.type == PawnTitleType.Serf || pawn.mage || pawn.character.GetMoment<EscapeeMoment>() != null || !pawn.WantsToJoinRuler(targetPlace.kingdom.ruler))
							{
								continue;
							}
							// In a played place the player decides through a conversation;
							// otherwise the pawn defects as a Noble only if the host ruler likes
							// it at least at Likes.
							if (targetPlace.playing)
							{
								JoinImportantConversation joinImportantConversation = new JoinImportantConversation(pawn, targetPlace.kingdom.ruler, executor, Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Conversations.WantsToDefectFrom"), pawn.GetName() + " wants to join");
								joinImportantConversation.AddOnDestroy(ConversationDestroyed);
								remainingConversations.Add(joinImportantConversation);
							}
							else if (targetPlace.kingdom.ruler.GetOpinionStrength(pawn) >= Opinion.Strength.Likes)
							{
								pawn.Transfer(PawnTransferReason.Defected, targetPlace.kingdom, PawnTitleType.Noble);
							}
						}
					}
					rolledJoin = true;
				}
				// Stops while join conversations are open or once the quest has lost its party.
				if (remainingConversations.Count > 0 || executor == null)
				{
					return;
				}
				if (!rolledLeave)
				{
					if (executor.members.Count > 0)
					{
						for (int num3 = executor.place.present.Count - 1; num3 >= 0; num3--)
						{
							Pawn pawn2 = executor.place.present[num3];
							// Besides the join filters, this also skips non-humanoids, pawns whose
							// ruler is dead, and raiders who are not yet returning.
							if ((pawn2.title.kingdom != null && (pawn2.title.kingdom.ruler == pawn2 || pawn2.title.kingdom.ruler.character.dead)) || pawn2.importantConversations.Count > 0 || pawn2.character.type.genus != CharacterType.Genus.Humanoid || pawn2.title.type == PawnTitleType.Prisoner || pawn2.title.type == PawnTitleType.Serf || pawn2.mage || pawn2.character.GetMoment<EscapeeMoment>() != null || (pawn2.party != null && pawn2.party.quest is RaidQuest raidQuest && raidQuest.state != RaidQuest.State.Returning))
							{
								continue;
							}
							if (pawn2.party != executor && executor.leader.GetOpinionStrength(pawn2) >= Opinion.Strength.Likes && pawn2.WantsToJoinParty(executor))
							{
								// Host-kingdom pawns in a played place go through a conversation;
								// others transfer into the leader's kingdom and party, as Defected
								// if they had a kingdom and Joined if not.
								if (pawn2.title.kingdom == targetPlace.kingdom && targetPlace.playing)
								{
									LeaveImportantConversation leaveImportantConversation = new LeaveImportantConversation(pawn2, targetPlace.kingdom.ruler, executor, Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Conversations.WantsToDefectTo"), pawn2.GetName() + " wants to leave");
									leaveImportantConversation.AddOnDestroy(ConversationDestroyed);
									remainingConversations.Add(leaveImportantConversation);
								}
								else
								{
									pawn2.Transfer((pawn2.title.kingdom != null) ? PawnTransferReason.Defected : PawnTransferReason.Joined, executor.leader.title.kingdom, PawnTitleType.Noble, executor);
								}
							}
							// A transfer can leave the quest without a party; stop scanning then.
							if (executor == null)
							{
								break;
							}
							// Keeps the index in range if the present list shrank. For example,
							// index 5 with 3 pawns left becomes 3, and the loop's decrement then
							// reads index 2.
							if (num3 > executor.place.present.Count)
							{
								num3 = executor.place.present.Count;
							}
						}
					}
					rolledLeave = true;
				}
				if (remainingConversations.Count > 0 || executor == null)
				{
					return;
				}
				if (!leaving)
				{
					// The toast appears only if the quest was discovered, but notifiedDeparture is
					// set either way, so no toast follows later.
					if (targetPlace.playing && !notifiedDeparture)
					{
						if (discovered)
						{
							Manager<ToastManager>.Instance.QueueToast(executor.GetName() + " are leaving", ToastStinger.Neutral);
						}
						notifiedDeparture = true;
					}
					leaving = true;
					executor.GoTo(executor.leader.title.kingdom.home);
				}
			}
		}
		else
		{
			// A timer already at zero or below leaves the quest waiting without ending.
			if (!(time > 0f))
			{
				return;
			}
			time -= dt;
			if (time <= 0f)
			{
				End();
			}
		}
	}

	protected override void Discovered()
	{
		base.Discovered();
		if (executor.place == targetPlace)
		{
			Manager<ToastManager>.Instance.QueueToast(executor.GetName() + " visiting", ToastStinger.Neutral);
		}
	}
}
