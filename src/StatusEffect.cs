/*
 * Base for conditions placed on a character. The constructor first adds the effect to its facet.
 * It then logs a history event, sets expiry from the type's lifetime, shows a floating icon and
 * spawns any named visual effect. The facet's Tick calls Tick here, which destroys the effect once
 * the clock passes expireAt and otherwise refreshes its portrait icon. Destroy logs the ending,
 * removes the effect from the facet and stops the visual; subclasses release their own stat
 * changes before calling it.
 */
using System;
using UnityEngine;

public class StatusEffect
{
	private EffectActor effect;

	private Action onDestroy;

	public StatusEffectType type { get; private set; }

	public StatusEffectFacet affected { get; private set; }

	protected bool destroyed { get; private set; }

	public TimeStamp expireAt { get; private set; }

	/// <summary>
	/// Sets expiry relative to the current clock and replaces any expiry that came from the type's
	/// lifetime.
	/// </summary>
	public void ExpireAfter(float minutes)
	{
		this.expireAt = Manager<TimeManager>.Instance.seconds + minutes * 1f;
	}

	public void AddOnDestroy(Action onDestroy)
	{
		this.onDestroy = (Action)Delegate.Combine(this.onDestroy, onDestroy);
	}

	public StatusEffect(OctSaveInitializer initializer)
	{
	}

	public StatusEffect(StatusEffectType type, StatusEffectFacet affected)
	{
		this.type = type;
		this.affected = affected;
		affected.AddStatusEffect(this);
		// History is recorded when the character has no pawn, or when its pawn is in a place that
		// is playing; the same test guards the ending event in Destroy.
		if (affected.character.pawn == null || (affected.character.pawn.place != null && affected.character.pawn.place.playing))
		{
			new StatusEffectHistoryEvent(affected.character, type, true);
		}
		// A lifetime of 0 or less leaves expireAt at zero, which Tick treats as never expiring.
		if (type.lifetime > 0f)
		{
			this.expireAt = Manager<TimeManager>.Instance.seconds + type.lifetime;
		}
		if (affected.actor.behavior != null)
		{
			UIFloatingIconBehavior uifloatingIconBehavior = Manager<UIManager>.Instance.AddFloatingIcon(affected.actor.behavior);
			uifloatingIconBehavior.SetTexture(type.icon);
			uifloatingIconBehavior.SetColor(type.GetIconColor());
		}
		if (type.effectName != null)
		{
			this.effect = Manager<EffectsManager>.Instance.InstanceEffect(type.effectName, new EffectPositioning(affected.actor, UnityEngine.Vector3.up * 0.5f));
		}
	}

	~StatusEffect()
	{
	}

	public virtual void Destroy()
	{
		if (this.affected != null)
		{
			if (this.affected.character != null && (this.affected.character.pawn == null || (this.affected.character.pawn.place != null && this.affected.character.pawn.place.playing)))
			{
				new StatusEffectHistoryEvent(this.affected.character, this.type, false);
			}
			this.affected.RemoveStatusEffect(this);
		}
		if (this.effect != null)
		{
			this.effect.Stop();
			this.effect = null;
		}
		// Set last, so subclass Tick overrides can check it after calling base.Tick.
		this.destroyed = true;
	}

	public virtual void Tick(float dt)
	{
		if (!this.expireAt.IsZero() && Manager<TimeManager>.Instance.seconds > this.expireAt)
		{
			this.Destroy();
			return;
		}
		if (this.type.portraitIcon && this.affected.character != null && this.affected.character.portrait != null && this.affected.character.portrait.portraitUI != null)
		{
			this.affected.character.portrait.portraitUI.AddOrUpdateStatusIcon(this.type.name, this.type.icon, this.type.GetIconColor(), this.type, this.type.portraitThrobStrength, this.type.portraitSort);
		}
	}
}
