/// <summary>
/// Delegate returning a float influence for a given InstancedItemBuffDefinition.
/// </summary>
public delegate float InstancedItemBuffInfluencer(InstancedItemBuffDefinition definition);
