/// <summary>
/// Declares the verb manager singleton type, which has no members of its own.
/// </summary>
public class VerbManager : Manager<VerbManager> {
}
