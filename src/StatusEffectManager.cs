/*
 * Registry of status effect types, filled by the types' own constructors, that also builds effect
 * instances by type name. Its constructor gives the save system a lookup that resolves
 * StatusEffectType references by name, using the first match or null.
 */
using System;
using System.Collections.Generic;

public class StatusEffectManager : Manager<StatusEffectManager>
{
	public StatusEffectManager()
	{
		Manager<OctSaveManager>.Instance.AddDataRefLookup(typeof(StatusEffectType), delegate(string name)
		{
			foreach (StatusEffectType statusEffectType in this.types)
			{
				if (statusEffectType.name == name)
				{
					return statusEffectType;
				}
			}
			return null;
		});
	}

	public void AddType(StatusEffectType type)
	{
		this.types.Add(type);
	}

	public StatusEffect InstanceEffect(StatusEffectFacet facet, string name)
	{
		foreach (StatusEffectType statusEffectType in this.types)
		{
			if (statusEffectType.name == name)
			{
				// Constructs the type's effectType with (type, facet) arguments, so that class
				// needs a matching constructor; the new effect registers itself in the facet.
				// Returns null when no type has that name.
				return (StatusEffect)Activator.CreateInstance(statusEffectType.effectType, new object[]
				{
					statusEffectType,
					facet
				});
			}
		}
		return null;
	}

	public StatusEffectType GetStatusEffectType(string name)
	{
		foreach (StatusEffectType statusEffectType in this.types)
		{
			if (statusEffectType.name == name)
			{
				return statusEffectType;
			}
		}
		return null;
	}

	[OctSaveIgnoreField]
	private List<StatusEffectType> types = new List<StatusEffectType>();
}
