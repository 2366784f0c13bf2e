/*
 * Save-data keyframe with version 1 that pairs a float time with a float value.
 */
using System;
using UnityEngine;

[OctSaveData("Effect_Emitter_Key_Float", Version = "1")]
public struct EffectEmitterKeyFloat
{
	public float time;

	public float value;
}
