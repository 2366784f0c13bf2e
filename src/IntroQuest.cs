/// <summary>
/// Attaches a party to a quest with no pawns or diplomatic action.
/// </summary>
public class IntroQuest : Quest
{
	public IntroQuest(Party executor)
		: base((Pawn)null, (Pawn)null, executor, null)
	{
	}

	public IntroQuest(OctSaveInitializer initializer)
		: base(initializer)
	{
	}
}
