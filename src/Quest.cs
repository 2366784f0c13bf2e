/*
 * Base for party missions, holding the sending and target pawns, the party and an optional
 * diplomatic action. The constructor copies the action's heartbeats, lets the subclass set a
 * reason, runs the creation effects, logs and attaches itself to the party. Tick discovers the
 * quest once the party is observed. Discovery opens flow gates, adds a notification, picks an
 * outcome at once when there is only one, and can queue a conversation. Heartbeats are tapped when
 * the party enters a player kingdom and untapped when it leaves or the quest ends. End runs Ended
 * only while a party is attached.
 */
using System.Collections.Generic;
using UnityEngine;

public class Quest
{
	public PawnContext from;

	public PawnContext to;

	public Party executor;

	/// <summary>
	/// Amount tapped from and returned to MomentManager while the party is inside a player kingdom.
	/// </summary>
	public float heartbeats { get; private set; }

	public DiplomaticActionScriptableConversationInstance conversation { get; private set; }

	public DiplomaticAction action { get; private set; }

	public Information reason { get; protected set; }

	public DiplomaticActionOutcome outcome { get; private set; }

	public bool discovering { get; private set; }

	public bool discovered { get; private set; }

	public bool important { get; private set; }

	protected DiplomaticActionPopupNotification diplomaticNotification { get; private set; }

	public void SetHeartbeats(float heartbeats)
	{
		// Only changed while the party is at no place, so the amount untapped on leaving matches
		// the amount tapped on entering.
		if (executor.place == null)
		{
			this.heartbeats = heartbeats;
		}
	}

	public void SetImportant(bool important)
	{
		this.important = important;
	}

	public Quest(Pawn from, Pawn to, Party executor, DiplomaticAction action)
	{
		this.from = new PawnContext(from);
		this.to = new PawnContext(to);
		this.executor = executor;
		this.action = action;
		if (action != null)
		{
			heartbeats = action.heartbeats;
		}
		// Runs inside the base constructor, so an override sees only from, to, executor and
		// action, and not fields set by its own constructor body.
		CastReason();
		if (action != null)
		{
			action.EnactCreationEffects(this, this.from, this.to);
			if (reason != null)
			{
				Manager<KingdomManager>.Instance.Log("Quests", "Dispatching " + executor.GetLogName() + " to " + action.Purpose(this.from, this.to) + " because " + reason.GetDetails(from));
			}
			else
			{
				Manager<KingdomManager>.Instance.Log("Quests", "Dispatching " + executor.GetLogName() + " to " + action.Purpose(this.from, this.to));
			}
		}
		executor.SetQuest(this);
	}

	/// <summary>
	/// Does no setup here: no party attachment, creation effects or logging.
	/// </summary>
	public Quest(OctSaveInitializer initializer)
	{
	}

	public virtual void CastReason()
	{
	}

	public virtual string FlowGate => null;

	public void TriggerConversation()
	{
		conversation = new DiplomaticActionScriptableConversationInstance(this);
		Manager<ConversationManager>.Instance.QueueScriptableConversation(conversation);
	}

	public void ChoiceTimeout()
	{
		// A default outcome wins; otherwise the highest-scored outcome is used.
		if (action.defaultOutcome != null)
		{
			OutcomeChosen(action.defaultOutcome);
			return;
		}
		action.ScoreOutcomes(from, to, out var bestChoice, out var totalScore);
		OutcomeChosen(bestChoice);
	}

	public void OutcomeChosen(DiplomaticActionOutcome outcome)
	{
		this.outcome = outcome;
		List<Pawn.OpinionBasedTransfersBlock> list = new List<Pawn.OpinionBasedTransfersBlock>();
		// Each member's opinion-based transfers are blocked while the outcome is enacted and
		// released afterwards.
		foreach (Pawn member in executor.members)
		{
			list.Add(member.BlockOpinionBasedTransfers());
		}
		outcome.Enact(this, from, to);
		foreach (Pawn.OpinionBasedTransfersBlock item in list)
		{
			item.Dispose();
		}
		if (diplomaticNotification != null)
		{
			// Once an outcome is chosen, the notification's time frame is set to zero.
			diplomaticNotification.SetTimeFrame(TimeFrame.Zero);
		}
	}

	protected virtual void Ended()
	{
		// Heartbeats are returned only if the party ends inside a played place with a positive
		// amount.
		if (executor != null && executor.place != null && executor.place.playing && heartbeats > 0f)
		{
			Manager<MomentManager>.Instance.UntapHeartbeats(heartbeats, executor.GetLogName());
		}
		if (action != null && action.completeOperations.Count > 0)
		{
			// The script context is allocated for the completion operations and freed afterwards;
			// null operations are skipped.
			OctScriptContext octScriptContext = OctScriptContext.AllocateContext();
			foreach (OctScriptOperation completeOperation in action.completeOperations)
			{
				if (completeOperation != null)
				{
					completeOperation.Execute(octScriptContext);
				}
			}
			octScriptContext.Free();
		}
		if (diplomaticNotification != null)
		{
			diplomaticNotification.Destroy();
			diplomaticNotification = null;
		}
		if (executor != null)
		{
			executor.SetQuest(null);
			executor = null;
		}
	}

	public void End()
	{
		// A null executor means the quest has already ended, so Ended runs at most once.
		if (executor != null)
		{
			Ended();
		}
	}

	public virtual void SkipToDestination()
	{
	}

	public virtual void FailedToEnter(Place place)
	{
	}

	public virtual TilePos ChooseCamp()
	{
		return Manager<ZoneManager>.Instance.SpotNearHome(executor.leader.character);
	}

	public virtual TilePos ChooseSpawn()
	{
		// Picks a random tile with each axis from -127 to 127, then pushes the larger axis to the
		// edge. For example, (40, -90) becomes (40, -127). The result snaps to the nearest
		// navigable spot, or TilePos.Invalid if there is none.
		TilePos pos = new TilePos(UnityEngine.Random.Range(-127, 128), 0, UnityEngine.Random.Range(-127, 128));
		if (Mathf.Abs(pos.x) >= Mathf.Abs(pos.z))
		{
			pos.x = Mathf.RoundToInt(Mathf.Sign(pos.x) * 127f);
		}
		else
		{
			pos.z = Mathf.RoundToInt(Mathf.Sign(pos.z) * 127f);
		}
		if (Manager<PathingManager>.Instance.ClosestNavSpot(null, pos, ref pos, BlockingQuery.Pathing))
		{
			return pos;
		}
		return TilePos.Invalid;
	}

	public virtual void Entered(Place place)
	{
		// Tapping happens only for quests with an action, entering a player kingdom, with positive
		// heartbeats; Left mirrors this check.
		if (action != null && Manager<KingdomManager>.Instance.IsPlayerKingdom(place.kingdom) && heartbeats > 0f)
		{
			Manager<MomentManager>.Instance.TapHeartbeats(heartbeats, executor.GetLogName());
		}
	}

	public virtual void Left(Place place)
	{
		if (action != null && Manager<KingdomManager>.Instance.IsPlayerKingdom(place.kingdom) && heartbeats > 0f)
		{
			Manager<MomentManager>.Instance.UntapHeartbeats(heartbeats, executor.GetLogName());
		}
		if (diplomaticNotification != null)
		{
			diplomaticNotification.Destroy();
			diplomaticNotification = null;
		}
	}

	public virtual bool PreventOpinionBasedTransfers()
	{
		return false;
	}

	public void ConversationComplete()
	{
	}

	public virtual void Tick(float dt)
	{
		// Discovery happens on the first tick in which the party is observed.
		if (executor != null && !discovered && executor.observed)
		{
			Discover();
		}
	}

	public virtual void AllPlaced()
	{
	}

	public void ForceDiscover()
	{
		// Acts only while the party is in a played place, marking each member's character as
		// observed.
		if (executor != null && executor.place != null && executor.place.playing)
		{
			for (int num = executor.members.Count - 1; num >= 0; num--)
			{
				executor.members[num].character.Observed();
			}
		}
	}

	protected virtual void Discovered()
	{
		discovered = true;
		if (action != null)
		{
			foreach (string openGate in action.openGates)
			{
				Manager<FlowManager>.Instance.OpenGate(openGate);
			}
		}
		if (action != null)
		{
			diplomaticNotification = new DiplomaticActionPopupNotification(this);
			// With a single possible outcome there is nothing to choose, so it is enacted right
			// away.
			if (action.outcomes.Count == 1)
			{
				ChoiceTimeout();
			}
			// A conversation is queued automatically unless the action must be clicked to start.
			if (!action.clickToActivate && action.conversation != null)
			{
				TriggerConversation();
			}
		}
	}

	public void Discover()
	{
		// The discovering flag keeps Discovered from running more than once.
		if (!discovering)
		{
			discovering = true;
			Discovered();
		}
	}
}
