/*
 * Defines a data-driven diplomatic action. It holds text templates filled from the two parties'
 * contexts, and condition lists whose scores multiply to decide whether the action is drawn and
 * whether it fires. It also holds outcomes that are scored to pick the best one. Each instance
 * registers itself with the kingdom manager on construction unless it is built for defaults, and
 * its creation effects are enacted against a quest.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class DiplomaticAction : OctDatGlobal {
    public ScriptableConversation conversation { get; private set; }
	public string purpose;
	public string notification;
	public string details;

	public List<string> openGates = new List<string>();
	public List<DiplomaticActionCondition> draw = new List<DiplomaticActionCondition>();
	public List<DiplomaticActionCondition> proc = new List<DiplomaticActionCondition>();
	public List<DiplomaticActionOutcome> outcomes = new List<DiplomaticActionOutcome>();
	public List<DiplomaticActionOutcomeEffect> creationEffects = new List<DiplomaticActionOutcomeEffect>();
	public bool clickToActivate;
	public float heartbeats;
	public System.Type questType;
	public DiplomaticActionOutcome defaultOutcome;
	public List<OctScriptOperation> completeOperations = new List<OctScriptOperation>();

	public DiplomaticAction (OctDatGlobalInitializer initializer) : base (initializer) {
        if (!initializer.forDefaults)
            Manager<KingdomManager>.Instance.AddDiplomaticAction(this);
	}

	/// <summary>
	/// Substitutes placeholders with names. from.pawn must be non-null, while a placeholder whose
	/// target pawn or kingdom is null is left in the text unchanged. A null source yields null.
	/// </summary>
	public static string FormatString (string source, PawnContext from, PawnContext to) {
		if (source == null)
			return null;
		string fstr = source.Replace("{from}", from.pawn.GetName());
		if (from.kingdom != null)
			fstr = fstr.Replace("{from.kingdom}", from.kingdom.GetName());
		if (to.pawn != null)
			fstr = fstr.Replace("{to}", to.pawn.GetName());
		if (to.kingdom != null)
			fstr = fstr.Replace("{to.kingdom}", to.kingdom.GetName());
		return fstr;
	}

	public virtual string Purpose (PawnContext from, PawnContext to) {
		return FormatString(this.purpose, from, to);
	}

	public string Notification (PawnContext from, PawnContext to) {
		return FormatString(this.notification, from, to);
	}

	public string Details (PawnContext from, PawnContext to) {
		return FormatString(this.details, from, to);
	}

	public void EnactCreationEffects (Quest quest, PawnContext from, PawnContext to) {
		foreach (DiplomaticActionOutcomeEffect e in this.creationEffects)
			e.Enact(quest, from, to);
	}
	
	/// <summary>
	/// Multiplies the draw condition scores starting from 1, so an empty list gives 1. The first
	/// product at or below zero returns 0 at once; for example, scores 2, 0.5 and 0 give 0 without
	/// evaluating any later conditions.
	/// </summary>
	public float ScoreDraw (PawnContext from, PawnContext to) {
		float sum = 1f;
		foreach (DiplomaticActionCondition c in this.draw) {
			sum *= c.ScoreCondition(from, to);
			if (sum <= 0)
				return 0f;
		}
		return sum;
	}

	public float ScoreProc (PawnContext from, PawnContext to) {
		float sum = 1f;
		foreach (DiplomaticActionCondition c in this.proc) {
			sum *= c.ScoreCondition(from, to);
			if (sum <= 0)
				return 0f;
		}
		return sum;
	}
	
	/// <summary>
	/// Keeps the first outcome with the strictly highest positive score. If no outcome scores above
	/// zero, bestOutcome stays null and bestScore stays 0.
	/// </summary>
	public void ScoreOutcomes (PawnContext from, PawnContext to, out DiplomaticActionOutcome bestOutcome, out float bestScore) {
		bestOutcome = null;
		bestScore = 0f;
		foreach (DiplomaticActionOutcome o in this.outcomes) {
			float score = o.Score(to, from);
			if (score > bestScore) {
				bestOutcome = o;
				bestScore = score;
			}
		}
	}
}
