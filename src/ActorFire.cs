using System.Collections.Generic;

/// <summary>
/// The fires burning on one actor and the command fighting them. A value type: FireManager reads
/// it from its dictionary, changes it and stores it back.
/// </summary>
public struct ActorFire
{
	public List<FireHandle> handles;

	public FightActorFireCommand fightCommand;
}
