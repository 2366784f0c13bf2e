/// <summary>
/// Parameterless factory delegate that returns a new or existing Verb to the caller.
/// </summary>
public delegate Verb CreateVerbDelegate();
