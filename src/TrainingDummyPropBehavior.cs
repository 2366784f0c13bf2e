/// <summary>
/// Marker behavior, since dummy hits jiggle only when the behavior has this type.
/// </summary>
public class TrainingDummyPropBehavior : PropBehavior
{
}
