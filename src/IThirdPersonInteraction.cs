/// <summary>
/// Third-person interaction contract extending IOctSaveIgnore, with read-only type, name, target,
/// priority, availability.
/// </summary>
public interface IThirdPersonInteraction : IOctSaveIgnore
{
	ThirdPersonInteractionType type { get; }

	string name { get; }

	Actor target { get; }

	float priority { get; }

	bool available { get; }
}
