using UnityEngine;

/// <summary>
/// How a static cosmetic sits on one bone: its translation and rotation there.
/// </summary>
public class StaticCharacterCosmeticTransform
{
	public string bone;

	public Vector3 translation;

	public Quaternion rotation;
}
