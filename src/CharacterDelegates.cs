/// <summary>
/// Four delegates taking Character, CharacterPreference or CharacterType: two bool predicates and
/// two void visitors.
/// </summary>
public delegate bool CharacterPred(Character character);

public delegate bool CharacterPreferencePred(CharacterPreference pref);

public delegate void CharacterTypeVisitor(CharacterType type);

public delegate void CharacterVisitor(Character character);
