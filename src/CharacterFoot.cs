/*
 * Save-data struct holding one foot's position, definition, debris type and volume, with version
 * string AppVersion.
 */
using System;
using UnityEngine;

[OctSaveData("Character_Foot", Version = "AppVersion")]
public struct CharacterFoot
{
	public Vector3 pos;

	public CharacterTypeFootDef foot;

	public DebrisType debris;

	public float volume;
}
