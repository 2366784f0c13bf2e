/// <summary>
/// Base verb: a facet assigns, ticks and notifies it, and it ends through Complete, Failed or an
/// interrupting transition. Complete and Failed ask NextVerb for a follow-up that the facet tries
/// to switch to, and otherwise unassign. Linked parent and child verbs share the outcome:
/// completing one completes the other, and failing or interrupting one fails the other.
/// </summary>
public class Verb {

	public const float BaseVerbTimeToProgress = 1.0f;
	public float staminaCost { get; protected set; }

	public VerbCharacterFacet executor { get; private set; }
	public TimeStamp startTime { get; private set; }
	public bool interrupted { get; private set; }
	public bool complete { get; private set; }
	public bool failed { get; private set; }
	public Command command { get; private set; }

	public void SetCommand(Command command) {
		this.command = command;
	}

	public Verb parent { get; private set; }
	public Verb child { get; private set; }

	public void SetChild(Verb child) {
		this.child = child;
		child.parent = this;
	}

	public virtual bool IsCompatible(VerbCharacterFacet executor) {
		return executor.slot == "body";
	}

	public virtual bool CanTransitionTo(VerbCharacterFacet executor) {
		// By default a verb starts only from an empty slot or from idle, goto, combat positioning
		// or controlled verbs.
		if (executor.verb == null) {
			return true;
		}

		if (executor.verb is IdleVerb ||
		executor.verb is GotoVerb ||
		executor.verb is CombatPositioningVerb ||
		executor.verb is ControlledVerb) {
			return true;
		}
		return false;
	}

	public virtual bool CanInterrupt(Verb nextVerb) {
		return true;
	}

	public void Assign(VerbCharacterFacet executor, Verb previousVerb) {
		this.startTime = Manager<TimeManager>.Instance.seconds;
		this.executor = executor;
		executor.SetVerb(this);
		Assigned(previousVerb);
	}

	public void UnAssign(Verb nextVerb) {
		VerbCharacterFacet from = executor;
		// The facet and executor are cleared before the Unassigned hook runs, so hooks must use
		// from rather than executor.
		executor.SetVerb(null);
		this.executor = null;

		Unassigned(from, nextVerb);
	}

	protected TimeStamp RollRate(string attribute = null, float modifier = 1.0f, bool updateAnimationRate = true) {	// Sec/Verb.
		// rand is 0.5 plus the roll, and the interval is modifier / rand; for example, modifier 5
		// and rand 1.25 give 4 seconds. Animation speed is set to rand when requested. This needs
		// an assigned executor.
		float rand = 0.5f + executor.character.DistributedRoll(attribute, 1.0f, 1.0f);
		if (updateAnimationRate) {
			executor.character.animations.AdjustRate(rand);
		}
		return Manager<TimeManager>.Instance.seconds + 1.0f * modifier / rand;
	}

	public Verb(OctSaveInitializer initializer) {

	}

    public Verb() { }

    ~Verb() { }

	protected virtual void Assigned(Verb previousVerb) {
	}

	protected virtual void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
	}

	public virtual void Tick(float dt) {	// Super

	}

	public virtual void Notify(string message) {	// Super
		if (message == "Complete") {
			Complete();
		}
	}

	public virtual void Interrupted() {
		if (executor == null) {
			return;
		}
		this.interrupted = true;

		if (this.child != null) {
			// Links are cut before failing the other verb, so its own Failed does not call back
			// into this one.
			this.child.parent = null;
			this.child.Failed();
			this.child = null;
		}

		if (this.parent != null) {
			this.parent.child = null;
			this.parent.Failed();
			this.parent = null;
		}
	}

	public virtual Verb NextVerb() {
		return new IdleVerb();
	}

	public virtual void Complete() {
		// A verb with no executor has already ended or was never assigned, so repeat calls do
		// nothing.
		if (executor == null) {
			return;
		}

		if (executor.destroyed) {
			return;
		}

		this.complete = true;

		Verb nextVerb = NextVerb();
		if (nextVerb != null) {
			// If no follow-up exists or the switch is refused, the slot is simply emptied.
			if (!executor.AttemptTransition(nextVerb)) {
				UnAssign(null);
			}
		} else {
			UnAssign(null);
		}

		// Completion spreads to the child and parent after this verb has left its slot.
		if (this.child != null) {
			this.child.parent = null;
			this.child.Complete();
			this.child = null;
		}

		if (this.parent != null) {
			this.parent.child = null;
			this.parent.Complete();
			this.child = null;
		}
	}

	public virtual void Failed() {
		if (executor == null) {
			return;
		}

		this.failed = true;


		Verb nextVerb = NextVerb();
		if (nextVerb != null) {
			if (!executor.AttemptTransition(nextVerb)) {
				UnAssign(null);
			}
		} else {
			UnAssign(null);
		}

		if (this.child != null) {
			this.child.parent = null;
			this.child.Failed();
			this.child = null;
		}

		if (this.parent != null) {
			this.parent.child = null;
			this.parent.Failed();
			this.parent = null;
		}
	}
}
