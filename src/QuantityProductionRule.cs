/*
 * Counts down a remaining number of products, starting from the recipe's yield, or 1 when there is
 * no recipe. Each crafted item lowers the count, but an instanced item with a belonging only does
 * so when its value meets the rounded floor. The rule completes at zero or below. The batch and
 * satisfaction checks compare remaining against crafts in progress.
 */
using System;
using TMPro;
using UnityEngine;

public class QuantityProductionRule : ProductionRule, IOctSavePostLoad {
	public int remaining { get; private set; }
	public void SetRemaining(int remaining) {
		this.remaining = remaining;
	}
	public float minValue { get; private set; }
	public void SetMinValue(float minValue) {
		if (this.command.recipe != null && this.command.recipe.type is InstancedItemType it) {
			InstancedItemStat? stat = it.GetStat("Value");
			if (stat != null) {
				minValue = Mathf.Clamp(minValue, 0f, stat.Value.max);
			}
		}

		this.minValue = minValue;
	}

	public QuantityProductionRule(ProductionCommand command) : base(command) {
		if (command.recipe != null) this.remaining = command.recipe.yield;
		else this.remaining = 1;
	}
	public QuantityProductionRule(OctSaveInitializer initializer) : base(initializer) {}

	public void PostLoad() {
		SetMinValue(this.minValue);
	}

	public override int MaxBatch() {
		// Example: remaining 5 with 2 in progress gives 3. The result can be negative when more is
		// in progress than remains.
		return remaining - command.InProgress();
	}
	public override void Crafted(ItemActor item) {
		if (item.item is InstancedItem ii && ii.belonging != null) {
			// The floor is rounded before comparing, so a minValue of 2.6 needs a value of at
			// least 3.
			if (ii.belonging.GetValue(false) >= Mathf.RoundToInt(this.minValue)) {
				this.remaining--;
			}
		} else if (item.item is StackedItem si) {
			this.remaining -= si.instances.Count;
		} else if (item.item is InstancedItem) {
			this.remaining--;
		}
	}
	public override bool IsComplete() {
		return remaining <= 0;
	}
	public override bool IsSatisfied(bool useCached = true) {
		return command.InProgress() >= remaining;
	}

	public override Type RuleWindowType() {
		return typeof(UIQuantityWorkbenchJobRuleWindowContents);
	}
}
