/// <summary>
/// Status effect aimed at another character. SetTarget makes the affected character perceive the
/// target and, when a perception exists, adds an untimed aggro modifier of 1000 named after the
/// type. Destroy ends that modifier unless it is already destroyed. Tick stops after a base expiry
/// and otherwise destroys the effect once the target is off the map.
/// </summary>
public class TargetedStatusEffect : StatusEffect
{
	public CharacterAggroModifier modifier { get; private set; }

	public Character target { get; private set; }

	public void SetTarget(Character target)
	{
		this.target = target;
		base.affected.character.perception.PerceiveCharacter(target);
		CharacterPerception perception = base.affected.character.perception.GetPerception(target);
		if (perception != null)
		{
			this.modifier = new CharacterAggroModifier(perception, this.type.name, 1000f, -1f);
		}
	}

	public TargetedStatusEffect(StatusEffectType type, StatusEffectFacet affected) : base(type, affected)
	{
	}

	public TargetedStatusEffect(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void Destroy()
	{
		if (this.modifier != null)
		{
			if (!this.modifier.destroyed)
			{
				this.modifier.Destroy();
			}
			this.modifier = null;
		}
		base.Destroy();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (base.destroyed)
		{
			return;
		}
		if (this.target.offMap)
		{
			this.Destroy();
		}
	}
}
