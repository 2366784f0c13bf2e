/// <summary>
/// A path request lane as seen from a pather; only PathingManager knows the lane itself.
/// </summary>
public interface IPathLane
{
}
