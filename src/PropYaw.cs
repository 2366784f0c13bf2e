using System;

/// <summary>
/// One bit per exact yaw of 0, 90, 180 and 270 degrees; PropManager.IsPropYaw masks by them.
/// </summary>
[Flags]
public enum PropYaw
{
	Zero = 1,
	Ninety = 2,
	OneEighty = 4,
	TwoSeventy = 8,
	ZeroOrOneEighty = Zero | OneEighty,
	NinetyOrTwoSeventy = Ninety | TwoSeventy,
	Any = Zero | Ninety | OneEighty | TwoSeventy
}
