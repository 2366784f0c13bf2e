/*
 * Replaces the single tint with three colours written to _Red, _Green and _Blue, and sets the
 * _TriColor flag.
 */
using System;
using UnityEngine;

[Serializable]
public class TriColorCharacterMaterial : CharacterMaterial {
	public Color redColor;
	public Color greenColor;
	public Color blueColor;

	public TriColorCharacterMaterial(CharacterTypeMaterialSlot slot, CharacterTypeMaterialDefinition definition, Vector2 uvScale, Vector2 uvOffset, Color redColor, Color greenColor, Color blueColor)
		: base(slot, definition, uvScale, uvOffset) {
		this.redColor = redColor;
		this.greenColor = greenColor;
		this.blueColor = blueColor;
	}

	public TriColorCharacterMaterial(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void Apply(Material material) {
		base.Apply(material);
		// Only this class writes _TriColor. The other Apply methods leave whatever value the
		// material already holds, so a material reused across types keeps this flag at 1.
		material.SetFloat("_TriColor", 1f);
		material.SetColor("_Red", this.redColor);
		material.SetColor("_Green", this.greenColor);
		material.SetColor("_Blue", this.blueColor);
	}
}
