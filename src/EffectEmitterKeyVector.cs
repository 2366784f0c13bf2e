/*
 * Save-data keyframe with version 1 that pairs a float time with a Vector3 value.
 */
using System;
using UnityEngine;

[OctSaveData("Effect_Emitter_Key_Vector", Version = "1")]
public struct EffectEmitterKeyVector
{
	public float time;

	public Vector3 value;
}
