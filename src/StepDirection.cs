/// <summary>
/// One step between tiles as flags, combined with |: x and z take the same bits as the ramp mask
/// (+x 1, -x 2, +z 4, -z 8), and the diagonals are the OR of their two axes.
/// </summary>
[System.Flags]
public enum StepDirection
{
	None = 0,
	PosX = 1,
	NegX = 2,
	PosZ = 4,
	NegZ = 8,
	PosY = 16,
	NegY = 32,
	PosXPosZ = PosX | PosZ,
	PosXNegZ = PosX | NegZ,
	NegXPosZ = NegX | PosZ,
	NegXNegZ = NegX | NegZ
}
