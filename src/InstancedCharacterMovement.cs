/// <summary>
/// Gives each concrete movement subtype one shared instance, created on first access to Instance.
/// </summary>
public abstract class InstancedCharacterMovement <T> : CharacterMovement where T : InstancedCharacterMovement <T>, new()
{
    private static T _instance;
    public static T Instance
    {
        get
        {
            if (_instance == null)
                _instance = new();
            return _instance;
        }
    }
}
