/*
 * Links a character to an injury, optionally with a lodged projectile, and Destroy removes both
 * links.
 */
using System;
using UnityEngine;

[Serializable]
public class CharacterInjury {
	public Character character;
	public ProjectileActor projectile {
		get;
		private set;
	}
	public CharacterInjuryType type;
	public StatMultiplier multiplier;
	public StatusEffect statusEffect;
	public float healTimeRemaining;
	public StatModifier pain;

	public void SetProjectile(ProjectileActor projectile) {
		this.projectile = projectile;
	}

	public CharacterInjury(OctSaveInitializer initializer) {
	}

	public CharacterInjury() {
	}

	/// <summary>
	/// The projectile is detached before the character is cleared, since detaching goes through the
	/// character. Nulling each field makes a repeat call do nothing.
	/// </summary>
	public void Destroy() {
		if (this.projectile != null) {
			this.character.Detach(this.projectile);
			this.projectile = null;
		}

		if (this.character != null) {
			this.character.RemoveInjury(this);
			this.character = null;
		}
	}
}
