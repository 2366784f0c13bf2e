/*
 * Save-data keyframe with version 1 that pairs a float time with a Color value.
 */
using System;
using UnityEngine;

[OctSaveData("Effect_Emitter_Key_Color", Version = "1")]
public struct EffectEmitterKeyColor
{
	public float time;

	public Color value;
}
