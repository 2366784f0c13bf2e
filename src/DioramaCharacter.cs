/// <summary>
/// Data entry holding a transform name and key for one diorama character.
/// </summary>
public class DioramaCharacter : OctDatGlobal
{
    public string transform;

    public string key;

    public DioramaCharacter(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
