/*
 * Keeps a stock of the command's products at or above a minimum. IsSatisfied recounts the
 * faction's usable products only when a randomized timer has expired, and it caches that count in
 * quantity. MaxBatch then asks for the shortfall minus crafts already in progress. Setting the
 * minimum or the value floor, refreshing status and each finished craft all reset the timer, so
 * the next IsSatisfied call recounts.
 */
using System;
using TMPro;
using UnityEngine;

public class MaintainProductionRule : ProductionRule {
	public TimeStamp nextQuantityCheck { get; private set; }
	
	public int quantity { get; private set; }

	public int minimum { get; private set; }
	public void SetMinimum(int minimum) {
		this.minimum = minimum;
		this.nextQuantityCheck = Manager<TimeManager>.Instance.seconds;
	}

	public float minValue { get; private set; }
	/// <summary>
	/// When the recipe's item type has a Value stat, the floor is clamped to between 0 and that
	/// stat's max. For any other recipe the value is stored unchanged.
	/// </summary>
	public void SetMinValue(float minValue) {
		if (command.recipe != null && command.recipe.type is InstancedItemType it) {
			InstancedItemStat? stat = it.GetStat("Value");
			if (stat != null) {
				minValue = Mathf.Clamp(minValue, 0f, stat.Value.max);
			}
		}

		this.minValue = minValue;
		this.nextQuantityCheck = Manager<TimeManager>.Instance.seconds;
	}

	public MaintainProductionRule(ProductionCommand command) : base(command) {}
	public MaintainProductionRule(OctSaveInitializer initializer) : base(initializer) {}

	/// <summary>
	/// Re-runs the clamp on the loaded floor, which also schedules an immediate recount.
	/// </summary>
	public void PostLoad() {
		SetMinValue(this.minValue);
	}

	public override void RefreshStatus() {
		nextQuantityCheck = Manager<TimeManager>.Instance.seconds;
	}

	/// <summary>
	/// Example: minimum 10, quantity 6 and 3 in progress gives 1. A surplus gives 0 rather than a
	/// negative batch.
	/// </summary>
	public override int MaxBatch() {
		return Mathf.Max(this.minimum - this.quantity - Manager<PropManager>.Instance.ProductionInProgress(this.command), 0);
	}
	public override void Crafted(ItemActor item) {
		nextQuantityCheck = Manager<TimeManager>.Instance.seconds;
	}
	public override bool IsComplete() {
		return false;
	}
	public override bool IsSatisfied(bool useCached = true) {
		if (!useCached || Manager<TimeManager>.Instance.seconds >= this.nextQuantityCheck) {
			// Schedules the next recount at 60 seconds times the value from
			// DistributedRandom(0.25, 0.5, 2). Until then, calls with useCached reuse quantity.
			nextQuantityCheck = Manager<TimeManager>.Instance.seconds + OctoberMath.DistributedRandom(0.25f, 0.5f, 2) * 60f;
			this.quantity = 0;
			Faction faction = this.command.faction;
			// Falls back to the assignee character's faction when the command has none. With
			// neither, quantity stays 0 and only in-progress crafts count.
			if (faction == null) {
				CommandCharacterFacet executor = command.assignee;
				if (executor != null) {
					Character character = executor.character;
					if (character != null) {
						faction = character.faction;
					}
				}
			}

			if (faction != null) {
				foreach (BelongingFacet facet in faction.belongings.belongings) {
					if (!(facet is ItemBelongingFacet item)) continue;
					if (item.item.partial) continue;
					if (item.item.junk) continue;
					if (item.item.inActor == null) continue;
					if (!this.command.IsProduct(item.item.type)) continue;
					
					// An instanced item counts only if its belonging value meets minValue. A
					// stacked item adds one per instance, with no value check.
					if (item.item is InstancedItem ii) {
						if (facet.GetValue(false) >= minValue) this.quantity++;
					} else if (item.item is StackedItem si) {
						this.quantity += si.instances.Count;
					}
				}
			}
		}
		return this.quantity + Manager<PropManager>.Instance.ProductionInProgress(this.command) >= minimum;
	}

	public override Type RuleWindowType() {
		return typeof(UIMaintainWorkbenchJobRuleWindowContents);
	}
}
