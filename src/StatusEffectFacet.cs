/*
 * Keeps a character's active status effects, which add and remove themselves through
 * AddStatusEffect and RemoveStatusEffect.
 */
using System.Collections.Generic;

public class StatusEffectFacet : CharacterFacet
{
	public List<StatusEffect> effects { get; private set; } = new List<StatusEffect>();

	public StatusEffectFacet(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public StatusEffectFacet(Character character) : base(character, null)
	{
	}

	/// <summary>
	/// Returns the first effect whose type name matches, or null.
	/// </summary>
	public StatusEffect GetEffect(string type)
	{
		foreach (StatusEffect statusEffect in this.effects)
		{
			if (statusEffect.type.name == type)
			{
				return statusEffect;
			}
		}
		return null;
	}

	public void AddStatusEffect(StatusEffect effect)
	{
		this.effects.Add(effect);
	}

	public void RemoveStatusEffect(StatusEffect effect)
	{
		this.effects.Remove(effect);
	}

	public void DestroyEffects()
	{
		// Each Destroy removes its effect from this list, so the loop runs from the end to keep
		// indices valid.
		for (int i = this.effects.Count - 1; i >= 0; i--)
		{
			this.effects[i].Destroy();
		}
	}

	public override void Destroyed()
	{
		for (int i = this.effects.Count - 1; i >= 0; i--)
		{
			this.effects[i].Destroy();
		}
		base.Destroyed();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		// Runs backward for the same reason, because an effect's Tick may destroy it.
		for (int i = this.effects.Count - 1; i >= 0; i--)
		{
			this.effects[i].Tick(dt);
		}
	}
}
