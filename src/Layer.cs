/// <summary>
/// Unity layer indices the code names. The index lives in the project's layer settings, which
/// are not in the tree; 9 is the one layer besides Default that the physics masks (513) include.
/// </summary>
public enum Layer
{
	DefaultProps = 9
}
