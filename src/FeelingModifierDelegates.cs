/// <summary>
/// Two void delegates with identical signatures that each take one FeelingModifier argument.
/// </summary>
public delegate void FeelingModiferDelegate(FeelingModifier modifier);

public delegate void FeelingModifierVisitor(FeelingModifier modifier);
