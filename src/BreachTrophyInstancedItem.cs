/*
 * A trophy item that can carry an EndlessMonsterMomentStats record, set through SetStats and read
 * back through GetStats. Property visitors see the base item's properties first, then the
 * record's.
 */
using UnityEngine;


public class BreachTrophyInstancedItem : InstancedItem, IEndlessMonsterMomentStatsProvider {
	public EndlessMonsterMomentStats stats { get; private set; }
	public void SetStats(EndlessMonsterMomentStats stats) {
		this.stats = stats;
	}

	public BreachTrophyInstancedItem(IItemType type, InstancedItemInitializer initializer) : base(type, initializer) {
	}

	public BreachTrophyInstancedItem(OctSaveInitializer initializer) : base(initializer) {
	}

	public EndlessMonsterMomentStats GetStats() {
		return stats;
	}

	public override void VisitProperties(IActorPropertyVisitor visitor) {
		base.VisitProperties(visitor);

		// Stats are optional, so with none set only the base properties are visited.
		if(stats != null) {
			stats.VisitProperties(visitor);
		}
	}
}
