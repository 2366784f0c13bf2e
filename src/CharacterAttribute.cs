/*
 * Save-data struct marked OctSaveData with key Character_Attribute and version 45; holds a name,
 * experience and a potential grade.
 */
using System;

[OctSaveData("Character_Attribute", Version = "45")]
public struct CharacterAttribute
{
	public string name;

	public float xp;

	public CharacterAttributePotential potential;
}
