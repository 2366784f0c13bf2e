/*
 * Rebuilds a prop, first dismantling it if it was fully built, then handing over to the
 * construction Tick. While needsDismantling is set, IsComplete stays false.
 */
using UnityEngine;

public class RebuildPropCommand : ConstructPropCommand {
	public bool needsDismantling;

	public override string RelevantSkill() { return "Building"; }

	public RebuildPropCommand(Actor owner, PropActor target) : base(owner, target) {
		if (target.buildComplete) needsDismantling = true;
	}
	public RebuildPropCommand(OctSaveInitializer initializer) : base(initializer) {}

	public override string ToString() {
		if (this.target != null) return "Rebuilding " + target.GetName();
		return "Rebuilding prop";
	}

	public override bool IsComplete() {
		if (this.needsDismantling) return false;
		return base.IsComplete();
	}

	public override void Tick(float dt) {
		if (this.target == null) {
			Complete();
			return;
		}

		if (this.target.destroyed) {
			Complete();
			return;
		}

		if (this.needsDismantling) {
			// Once the prop's build is no longer started, dismantling is finished and construction
			// proceeds in this same tick.
			if (!this.target.buildStarted) {
				needsDismantling = false;
			} else {
				if (!this.AttemptExecuteChild(new DismantlePropCommand(executor.character, this.target))) this.Blocked();
				return;
			}
		}

		base.Tick(dt);
	}
}
