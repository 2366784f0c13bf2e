/// <summary>
/// Tries to start wine in an empty winery, one cooking roll per interval, and completes on success
/// or once the winery leaves Empty.
/// </summary>
public class StartWineVerb : Verb {
	public WineryPropActor winery { get; private set; }
	public MakeWineCommand makeCommand { get; private set; }

	/// <summary>
	/// Game time of the next cooking attempt.
	/// </summary>
	TimeStamp timeToStart;

	public StartWineVerb(WineryPropActor winery, MakeWineCommand makeCommand) {
		this.winery = winery;
		this.makeCommand = makeCommand;
	}

	public StartWineVerb(OctSaveInitializer initializer) : base(initializer) { }

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		this.executor.character.SetForward((this.winery.pos - this.executor.actor.pos).normalized, false);
		this.executor.character.inventory.StowAll();

		this.executor.character.animations.PlayAnimation("Armature|Pick");
		// Cooking intervals are ten times the base: if rand comes out at 1.0, the first attempt
		// comes 10 seconds after assignment.
		this.timeToStart = RollRate("Cooking", 10.0f);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		// Any state other than Empty ends the verb as completed, whether this verb or something
		// else started the wine.
		if (this.winery.state != WineryPropActor.State.Empty) {
			Complete();
			return;
		}

		if (Manager<TimeManager>.Instance.seconds >= this.timeToStart) {
			this.timeToStart = RollRate("Cooking", 10.0f);
			if (this.executor.character.SuccessRoll("Cooking", 0.5f, 1.0f)) {
				// The second argument is the Cooking stat times effort; for example, stat 4 and
				// effort 0.5 give 2.
				this.winery.StartWine(this.makeCommand.recipe, this.executor.character.stats.GetStatValue("Cooking") * this.executor.character.GetEffort());
				this.executor.character.AwardExperience("Cooking", 20.0f);
				Complete();
			} else {
				// A failed attempt pays 100/3 ≈ 33.3 experience and retries at the next interval.
				this.executor.character.AwardExperience("Cooking", 100.0f/3.0f);
			}
		}
	}
}
