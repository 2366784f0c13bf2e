/*
 * Data definition of a status effect, covering icon and colour, lifetime, the effect class to
 * build and portrait settings; non-default instances register with StatusEffectManager.
 */
using System;
using UnityEngine;

public class StatusEffectType : OctDatGlobal
{
	public StatusEffectType(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if (!initializer.forDefaults)
		{
			Manager<StatusEffectManager>.Instance.AddType(this);
		}
	}

	/// <summary>
	/// Maps the colour category to the shared UI colours and falls back to white for any other
	/// value.
	/// </summary>
	public virtual Color GetIconColor()
	{
		switch (this.iconColor)
		{
		case StatusEffectIconColor.Neutral:
			return ManagerBehavior.Instance.headerTextColor;
		case StatusEffectIconColor.Good:
			return ManagerBehavior.Instance.goodUIColor;
		case StatusEffectIconColor.Bad:
			return ManagerBehavior.Instance.badUIColor;
		default:
			return Color.white;
		}
	}

	public string name;

	public Texture icon;

	public StatusEffectIconColor iconColor;

	public float lifetime;

	/// <summary>
	/// The class that StatusEffectManager.InstanceEffect constructs for this type.
	/// </summary>
	public Type effectType;

	public string effectName;

	public bool portraitIcon;

	public float portraitThrobStrength;

	public int portraitSort = -1;
}
