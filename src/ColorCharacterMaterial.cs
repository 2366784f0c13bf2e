/*
 * Adds one tint colour on top of the base UV settings and writes it to _Color.
 */
using System;
using UnityEngine;

[Serializable]
public class ColorCharacterMaterial : CharacterMaterial {
	public Color color;

	public ColorCharacterMaterial(CharacterTypeMaterialSlot slot, CharacterTypeMaterialDefinition definition, Vector2 uvScale, Vector2 uvOffset, Color color)
		: base(slot, definition, uvScale, uvOffset) {
		this.color = color;
	}

	/// <summary>
	/// Leaves color at the default of all zeros, including alpha.
	/// </summary>
	public ColorCharacterMaterial(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void Apply(Material material) {
		base.Apply(material);
		material.SetColor("_Color", this.color);
	}
}
