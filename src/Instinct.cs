/// <summary>
/// Base class for a character behaviour chosen by InstinctCharacterFacet: each tick every instinct
/// gets Tick and Score, the winner gets Activate then Execute, and a replaced one gets Deactivate.
/// SetInstincts must run first; it registers the instinct and looks up the need named by NeedName.
/// AttemptCommand stores a command only when the character accepts it and subscribes to onUnassign,
/// so command returns to null on unassignment. Tick also clears it once it has no executor, and
/// Deactivate unassigns any running command. Humanoids accumulate timeSpent while active; NewDay
/// resets it and ToString shows it in minutes.
/// </summary>
public class Instinct
{
	protected virtual void CommandUnassigned(Command command)
	{
		command.onUnassign -= CommandUnassigned;
		if(this.command == command)
			this.command = null;
	}

	public Command command { get; private set; }

	protected bool AttemptCommand(Command command)
	{
		if(instincts.character.commands.AttemptExecute(command))
		{
			this.command = command;
			this.command.onUnassign += CommandUnassigned;
			return true;
		}
		return false;
	}

	protected virtual string NeedName { get { return null; } }
	public CharacterNeed need { get; protected set; }

	public InstinctCharacterFacet instincts { get; private set; }
	public virtual void SetInstincts(InstinctCharacterFacet instincts)
	{
		this.instincts = instincts;
		instincts.AddInstinct(this);

		if(NeedName != null && instincts.character.needs != null)
			need = instincts.character.needs.GetNeed(NeedName);
	}

	public bool active { get; private set; }

	public float timeSpent { get; private set; }

	public Instinct() {}
	public Instinct(OctSaveInitializer initializer) {}

	~Instinct()
	{
	}

	public bool destroyed { get; private set; }

	public virtual void Destroy()
	{
		instincts.RemoveInstinct(this);
		destroyed = true;
	}

	public virtual void Activate()
	{
		active = true;
	}

	public virtual void Deactivate()
	{
		if(command != null)
		{
			if(command.executor != null)
				command.Unassign();
			else
				command = null;
		}
		active = false;
	}

	public virtual void Died() {}

	public virtual NeedDeltaReason ComfortState()
	{
		return NeedDeltaReason.None;
	}

	public virtual void NewDay()
	{
		timeSpent = 0f;
	}

	public virtual void Tick(float dt)
	{
		if(instincts.character.type.genus == CharacterType.Genus.Humanoid && instincts.instinct == this)
			timeSpent += dt;

		if(command != null && command.executor == null)
			command = null;
	}

	public virtual void Execute()
	{}

	public virtual float Score()
	{
		return 0;
	}

	public virtual void TookDamage(Actor causer, float damage)
	{
	}

	public virtual void VisitProperties(IActorPropertyVisitor visitor)
	{
	}

	public override string ToString()
	{
		return GetType().Name + ": " + (timeSpent / 60f).ToString("0.00");
	}
}
