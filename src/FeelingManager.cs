/// <summary>
/// Hands out sequential ids for feelings and modifiers; a game reset restarts feeling ids at zero.
/// </summary>
public class FeelingManager : Manager<FeelingManager>
{
    int nextId = 0;
    int nextModifierId = 0;

    public int AssignId()
    {
        return nextId++;
    }

    public int AssignModifierId()
    {
        return nextModifierId++;
    }

    public override void ResetGame()
    {
        base.ResetGame();
        nextId = 0;
    }
}
