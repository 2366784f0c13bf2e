/*
 * Tracks a battle between two sides. The side-pair constructor adds it to FactionManager's active
 * battles, and Tick retires it once 60 seconds pass without a Continue call moving its end time.
 * Side lookups return 1, 2, or -1 when the argument is not involved.
 */
using UnityEngine;

public class Battle
{
	private BattleSide side1;
	private BattleSide side2;

	private const float RetireAfter = 60f;

	public RaidInformation raid;

	public TimeStamp start { get; private set; }

	public TimeStamp end { get; private set; }

	public bool active { get; private set; }

	public Battle(BattleSide side1, BattleSide side2)
	{
		this.side1 = side1;
		this.side2 = side2;
		Manager<FactionManager>.Instance.AddActiveBattle(this);
		start = Manager<TimeManager>.Instance.seconds;
		end = Manager<TimeManager>.Instance.seconds;
		active = true;
	}

	public Battle(OctSaveInitializer initializer)
	{
	}

	public void Continue()
	{
		active = true;
		end = Manager<TimeManager>.Instance.seconds;
	}

	public void SetRaid(RaidInformation raid)
	{
		this.raid = raid;
	}

	public void Retire()
	{
		active = false;
		Manager<FactionManager>.Instance.RemoveActiveBattle(this);
	}

	public int Side(BattleSide side)
	{
		if (side1 == side) return 1;
		if (side2 == side) return 2;
		return -1;
	}

	public int Side(Faction faction)
	{
		if (side1.faction == faction) return 1;
		if (side2.faction == faction) return 2;
		return -1;
	}

	/// <summary>
	/// The characters named on each side match first. After that, faction membership counts, but
	/// prisoners only count when includePrisoners is set. If side1's faction matches, side2 is
	/// never checked.
	/// </summary>
	public int Side(Character character, bool includePrisoners = false)
	{
		if (side1.character == character) return 1;
		if (side2.character == character) return 2;
		if (side1.faction != null && side1.faction == character.faction)
		{
			if (includePrisoners) return 1;
			if (!character.IsPrisoner()) return 1;
		}
		else if (side2.faction != null && side2.faction == character.faction)
		{
			if (includePrisoners) return 2;
			if (!character.IsPrisoner()) return 2;
		}
		return -1;
	}

	/// <summary>
	/// With end at 100 seconds, the battle retires on the first tick after 160 seconds.
	/// </summary>
	public void Tick(float dt)
	{
		if (Manager<TimeManager>.Instance.seconds > end + RetireAfter)
		{
			Retire();
		}
	}
}
