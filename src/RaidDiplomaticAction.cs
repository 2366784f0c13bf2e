/*
 * A diplomatic action variant for raids that adds defeat, retreat and victory outcomes, a
 * conquering flag, a difficulty modifier defaulting to 1 and a raider cap defaulting to
 * Int32.MaxValue.
 */
using System;
using UnityEngine;

public class RaidDiplomaticAction : DiplomaticAction {
	public DiplomaticActionOutcome defeatOutcome;
	public DiplomaticActionOutcome retreatOutcome;
	public DiplomaticActionOutcome victoryOutcome;

    public bool conquering { get; private set; }
	public float difficultyModifier { get; private set; } = 1;
	public int maxRaiders { get; private set; } = Int32.MaxValue;

    public RaidDiplomaticAction (OctDatGlobalInitializer initializer) : base (initializer) {
	}
}
