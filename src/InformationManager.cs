/*
 * Assigns sequential information ids, looks up moral interaction types by OctDat id, finds
 * high-level subjects by name and pools reaction lists; ResetGame restarts ids at 0.
 */
using System.Collections.Generic;
using UnityEngine;

public class InformationManager : Manager<InformationManager>
{
	int nextId;
	public int AssignId() { return nextId++; }

	public static List<List<InformationSubjectReaction>> reactionPool = new List<List<InformationSubjectReaction>>();

	List<HighLevelInformationSubject> highLevelSubjects = new List<HighLevelInformationSubject>();

	public MoralInteractionType GetMoralInteractionType(string id)
	{
		var def = Manager<OctDatManager>.Instance.GetOctDatObject(id);
		if (def != null)
		{
			var ins = def.Instance();
			// A definition whose instance is of another type gives null.
			if (ins is MoralInteractionType) return (MoralInteractionType)ins;
		}
		return null;
	}

	public HighLevelInformationSubject GetHighLevelSubject(string name)
	{
		// A linear search that returns the first match, or null.
		foreach (var subject in highLevelSubjects)
		{
			if (subject.name == name) return subject;
		}
		return null;
	}

	public List<InformationSubjectReaction> AllocReactionList()
	{
		if (reactionPool.Count > 0)
		{
			// Lists are taken from the pool front; FreeReactionList clears them on return, so a
			// caller must not keep using a list it has freed.
			List<InformationSubjectReaction> list = reactionPool[0];
			reactionPool.RemoveAt(0);
			return list;
		}
		return new List<InformationSubjectReaction>();
	}

	public void FreeReactionList(List<InformationSubjectReaction> list) 
	{
		list.Clear();
		reactionPool.Add(list);
	}

	public override void ResetGame()
	{
		base.ResetGame();

		this.nextId = 0;
	}
}
