/// <summary>
/// How careful a ranged attack is not to hit friends. None fires without the friendly-fire check;
/// every other kind runs it. Verbs default to Combat.
/// </summary>
public enum RangedAttackSafety
{
	None,
	Raw,
	ThrowSafe,
	Training,
	Combat
}
