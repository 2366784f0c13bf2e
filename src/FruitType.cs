/*
 * Fruit definition with ripening and decay rates and an ordered stage list; StageIndex finds a
 * stage's position by name.
 */
using System.Collections.Generic;

public class FruitType : OctDatGlobal
{
	public float minMaturity { get; private set; } = 0.5f;
	public bool dieAfterYield;
	public string transform { get; private set; }
	public string material { get; private set; }
	public List<FruitStage> stages { get; private set; }
	public float yield { get; private set; }
	public float ripenessPerDay { get; private set; }
	public float decayPerDay { get; private set; }
	public float ripenessDecayFrom = 1.25f;
	public float ripenessDecayTo = 1.5f;

	public FruitType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	/// <summary>
	/// Returns the index of the first stage with the given name, or -1 when none matches.
	/// </summary>
	public int StageIndex(string name)
	{
		for (int i = 0; i < stages.Count; i++)
		{
			if (stages[i].name == name)
			{
				return i;
			}
		}
		return -1;
	}
}
