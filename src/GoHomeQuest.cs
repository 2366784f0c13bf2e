/// <summary>
/// Sends a party to its leader's kingdom home and ends, disbanding the party, on arrival or once
/// its leader becomes a prisoner.
/// </summary>
public class GoHomeQuest : Quest
{
	public GoHomeQuest(Party executor)
		: base(null, null, executor, null)
	{
		executor.GoTo(executor.leader.title.kingdom.home);
	}

	public GoHomeQuest(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	protected override void Ended()
	{
		Party party = executor;
		executor = null;
		party.SetQuest(null);
		party.Disband();
		base.Ended();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (executor.leader.title.type == PawnTitleType.Prisoner)
		{
			End();
		}
		else if (executor.place == executor.leader.title.kingdom.home)
		{
			End();
		}
	}
}
