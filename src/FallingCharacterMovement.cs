/// <summary>
/// Falling movement mode that uses the in-air sweep unchanged, with its own shared instance.
/// </summary>
public class FallingCharacterMovement : InAirCharacterMovement <FallingCharacterMovement>
{
}
