/*
 * Registry of stat types, which add themselves as they are constructed; GetStatType searches by id
 * and returns the first match or null.
 */
using System.Collections.Generic;

public class StatManager : Manager<StatManager>
{
	public void AddStatType(StatType type)
	{
		this.types.Add(type);
	}

	public StatType GetStatType(string id)
	{
		foreach (StatType statType in this.types)
		{
			if (statType.id == id)
			{
				return statType;
			}
		}
		return null;
	}

	[OctSaveIgnoreField]
	private List<StatType> types = new List<StatType>();
}
