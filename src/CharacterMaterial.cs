/*
 * Pairs a material slot and definition with a UV scale and offset, and writes the UV values onto a
 * Unity material. Subclasses extend Apply with extra shader properties.
 */
using System;
using UnityEngine;

[Serializable]
public class CharacterMaterial {
	public CharacterTypeMaterialSlot slot;
	public CharacterTypeMaterialDefinition definition;
	public Vector2 uvScale = Vector2.one;
	public Vector2 uvOffset = Vector2.zero;

	public CharacterMaterial(CharacterTypeMaterialSlot slot, CharacterTypeMaterialDefinition definition, Vector2 uvScale, Vector2 uvOffset) {
		this.slot = slot;
		this.definition = definition;
		this.uvScale = uvScale;
		this.uvOffset = uvOffset;
	}

	/// <summary>
	/// Sets nothing, so uvScale and uvOffset keep their field defaults of one and zero.
	/// </summary>
	public CharacterMaterial(OctSaveInitializer initializer) {
	}

	/// <summary>
	/// Both subclasses call this before writing their own properties.
	/// </summary>
	public virtual void Apply(Material material) {
		material.SetVector("_UVScale", this.uvScale);
		material.SetVector("_UVOffset", this.uvOffset);
	}
}
