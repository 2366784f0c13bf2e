/*
 * A production rule that never finishes: it allows an unbounded batch, ignores each finished
 * craft, and never reports the command as complete or satisfied, so production keeps going.
 */
using System;
using TMPro;
using UnityEngine;

public class InfiniteProductionRule : ProductionRule {
	public InfiniteProductionRule(ProductionCommand command) : base(command) {}
	public InfiniteProductionRule(OctSaveInitializer initializer) : base(initializer) {}

	public override int MaxBatch() {
		return int.MaxValue;
	}
	public override void Crafted(ItemActor item) {}
	public override bool IsComplete() {
		return false;
	}
	public override bool IsSatisfied(bool useCached = true) {
		return false;
	}

	public override Type RuleWindowType() {
		return typeof(UIInfiniteWorkbenchJobRuleWindowContents);
	}
}
