/// <summary>
/// Holds a durability value; the save-load constructor sets nothing.
/// </summary>
public class StackedItemInstance
{
    public float durability;

    public StackedItemInstance() { }

    public StackedItemInstance(OctSaveInitializer initializer) { }
}
