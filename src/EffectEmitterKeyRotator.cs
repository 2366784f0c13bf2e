/*
 * Save-data keyframe with version 1 that pairs a float time with a Rotator value.
 */
using System;
using UnityEngine;

[OctSaveData("Effect_Emitter_Key_Rotator", Version = "1")]
public struct EffectEmitterKeyRotator
{
	public float time;

	public Rotator value;
}
