/*
 * A Moment is one running game event. Building it holds its script context, stamps start and end
 * with the current time, taps its type's heartbeats and registers it with MomentManager, which
 * then calls Tick each frame. Tick keeps end current and records the moment as the last of its
 * type. Discover and End each run their virtual hook at most once, and subclasses extend those
 * hooks. Ending unregisters the moment, untaps the same heartbeat count, detaches every
 * participant, runs the type's completion operations and frees the context, in that order.
 */
using System.Collections.Generic;
using UnityEngine;

public class Moment
{
	public MomentType type { get; private set; }
	public OctScriptContext context { get; private set; }
	public TimeStamp start { get; private set; }
	public TimeStamp end { get; private set; }
	public List<Character> participants { get; private set; } = new List<Character>();
	public bool discovering { get; private set; }
	public bool discovered { get; private set; }
	public bool ending { get; private set; }
	public bool ended { get; private set; }

	public Moment(MomentType type, OctScriptContext context)
	{
		this.type = type;

		if(context != null)
		{
			this.context = context;
			// Paired with the Free in Ended, so the context stays held for the moment's whole life
			// and the completion operations can still use it.
			context.Reference();
		}

		// Skipped when context is null, so the moment is still registered without a context.
		context?.SetValue("moment", this);

		start = Manager<TimeManager>.Instance.seconds;
		end = Manager<TimeManager>.Instance.seconds;

		if(type.heartbeats > 0)
		{
			Manager<MomentManager>.Instance.TapHeartbeats(type.heartbeats, type.GetName());
		}
			
		Manager<MomentManager>.Instance.AddMoment(this);
	}

	public Moment(OctSaveInitializer initializer)
	{

	}

	public virtual void AddParticipant(Character participant)
	{
		// Links both ways: the moment lists the character and the character is told of the moment.
		// RemoveParticipant undoes both halves.
		participants.Add(participant);
		participant.AddMoment(this);
	}

	public virtual void RemoveParticipant(Character participant)
	{
		participants.Remove(participant);
		participant.RemoveMoment(this);
	}

	protected virtual void Ended()
	{
		Manager<MomentManager>.Instance.RemoveMoment(this);

		if(type.heartbeats > 0)
		{
			Manager<MomentManager>.Instance.UntapHeartbeats(type.heartbeats, type.GetName());
		}

		// Walks backwards because RemoveParticipant shrinks the list during the loop.
		for(int i = participants.Count - 1; i >= 0; i--)
		{
			RemoveParticipant(participants[i]);
		}

		// Runs before the context is freed below, so operations still see values set on it, such
		// as "moment".
		foreach (OctScriptOperation operation in type.completeOperations)
		{
			if(operation != null)
			{
				operation.Execute(context);
			}
		}

		if(context != null)
		{
			context.Free();
			context = null;
		}

		ended = true;
	}

	public virtual void TookDamage(Character victim, Character causer)
	{

	}

	public virtual bool PreventMicro(Character character)
	{
		return false;
	}

	public virtual bool AllowedToFight(Character attacker, Character target)
	{
		return false;
	}

	public virtual void ParticipantLeftMap(Character character)
	{
		RemoveParticipant(character);
	}

	public virtual void QuestFailedToEnter(MomentQuest quest, Place place)
	{

	}

	public virtual void QuestDiscovered(MomentQuest quest)
	{

	}

	protected virtual void Discovered()
	{
		discovered = true;
	}

	public void Discover()
	{
		// Only the first call goes on to Discovered; later calls return here.
		if(discovering)
		{
			return;
		}

		discovering = true;
		Discovered();
	}

	public void End()
	{
		if(ending)
		{	
			return;
		}

		if(ended)
		{
			return;
		}

		// ending is set before Ended runs, so an End reached again from inside Ended or a subclass
		// hook returns early.
		ending = true;
		Ended();
	}

	public virtual void Tick(float dt)
	{
		end = Manager<TimeManager>.Instance.seconds;
		Manager<MomentManager>.Instance.SetLastOfType(type, this);
	}
}
