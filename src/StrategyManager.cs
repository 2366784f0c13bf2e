/*
 * Tracks a strategic value and burn rate per address, summed from player-faction strategic props
 * in the 3x3x3 block of tiles around that address, and uses these totals to pick targets. Callers
 * mark addresses dirty. Tick recomputes at most one dirty address per call, while PostLoad drains
 * them all. Addresses whose value is above zero are kept in valuableAddresses, which is the
 * candidate pool for PickTarget. The target array is allocated in NewGame and ResetGame, and none
 * of these fields is saved.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class StrategyManager : Manager<StrategyManager>
{
	/// <summary>
	/// Being a set, it holds each address once, so marking an address repeatedly still costs only
	/// one recompute.
	/// </summary>
	[OctSaveIgnoreField]
	private HashSet<StrategicAddress> dirtyAddresses = new HashSet<StrategicAddress>();

	[OctSaveIgnoreField]
	private HashSet<StrategicAddress> valuableAddresses = new HashSet<StrategicAddress>();

	[OctSaveIgnoreField]
	private StrategicTarget[] strategicTargets;

	public void DirtyAddress(StrategicAddress address)
	{
		dirtyAddresses.Add(address);
	}

	public override bool Initialize()
	{
		base.Initialize();
		_ = (StrategicAddress)(UnityEngine.Vector3)(StrategicAddress)UnityEngine.Vector3.zero;
		return true;
	}

	public override void NewGame()
	{
		base.NewGame();
		// Indexed by casting a StrategicAddress to int.
		strategicTargets = new StrategicTarget[88752];
	}

	public override void ResetGame()
	{
		base.ResetGame();
		strategicTargets = new StrategicTarget[88752];
	}

	public override void PostLoad()
	{
		base.PostLoad();
		// Each pass takes the first element and then breaks. UpdateStrategicTarget removes that
		// address from the set, and leaving the foreach before the next MoveNext avoids the
		// exception a HashSet raises when it is changed during enumeration.
		while (dirtyAddresses.Count > 0)
		{
			foreach (StrategicAddress address2 in dirtyAddresses)
			{
				UpdateStrategicTarget(address2);
				break;
			}
		}
	}

	private void UpdateStrategicTarget(StrategicAddress address)
	{
		// Removing the address here is what ends the PostLoad loop and Tick's step. The totals are
		// zeroed so the sums below start fresh.
		dirtyAddresses.Remove(address);
		strategicTargets[(int)address].value = 0f;
		strategicTargets[(int)address].burnRate = 0f;
		TilePos b = (TilePos)(UnityEngine.Vector3)address;
		// Offsets run from -1 to 1 on each axis, giving 27 tiles. Tiles out of bounds are skipped.
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				for (int k = 0; k < 3; k++)
				{
					TilePos iter = b + new TilePos(i - 1, j - 1, k - 1);
					if (iter.IsInBounds())
					{
						Manager<PropManager>.Instance.VisitPropsAt(delegate(PropActor prop)
						{
							// Only strategic props owned by the player faction, and only those
							// started or completed, add to the totals.
							if (prop.type.strategic && Manager<FactionManager>.Instance.IsPlayerFaction(prop.faction))
							{
								strategicTargets[(int)address].value += prop.GetValue();
								strategicTargets[(int)address].burnRate += prop.type.burnRate;
							}
						}, iter, PropState.StartedOrCompleted);
					}
				}
			}
		}
		// A recomputed value of zero removes the address from the candidate pool.
		if (strategicTargets[(int)address].value > 0f)
		{
			valuableAddresses.Add(address);
		}
		else
		{
			valuableAddresses.Remove(address);
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (dirtyAddresses.Count <= 0)
		{
			return;
		}
		foreach (StrategicAddress address in dirtyAddresses)
		{
			UpdateStrategicTarget(address);
			break;
		}
	}

	/// <summary>
	/// Tiles out of bounds report 0.
	/// </summary>
	public float GetValue(TilePos tile)
	{
		if (tile.IsInBounds())
		{
			StrategicAddress address = (StrategicAddress)(UnityEngine.Vector3)tile;
			return strategicTargets[(int)address].value;
		}
		return 0f;
	}

	public StrategicAddress PickTarget(StrategicAddressPred pred)
	{
		return PickTarget(null, pred);
	}

	/// <summary>
	/// Each candidate's score is the scorer result, or its value when there is no scorer, times a
	/// random factor from DistributedRandom(0.5f, 2f, 2f). Since the best score starts at 0 and a
	/// candidate must beat it strictly and pass pred, scores of zero or less never win. If nothing
	/// qualifies, Invalid is returned.
	/// </summary>
	public StrategicAddress PickTarget(StrategicAddressScorer scorer = null, StrategicAddressPred pred = null)
	{
		StrategicAddress result = StrategicAddress.Invalid;
		float num = 0f;
		if (scorer != null)
		{
			foreach (StrategicAddress valuableAddress in valuableAddresses)
			{
				float num2 = scorer(valuableAddress, strategicTargets[(int)valuableAddress]) * OctoberMath.DistributedRandom(0.5f, 2f, 2f);
				if (num2 > num && (pred == null || pred(valuableAddress)))
				{
					result = valuableAddress;
					num = num2;
				}
			}
		}
		else
		{
			foreach (StrategicAddress valuableAddress2 in valuableAddresses)
			{
				float num3 = strategicTargets[(int)valuableAddress2].value * OctoberMath.DistributedRandom(0.5f, 2f, 2f);
				if (num3 > num && (pred == null || pred(valuableAddress2)))
				{
					result = valuableAddress2;
					num = num3;
				}
			}
		}
		// The fallback applies only when the pool is empty. It takes the address at the origin,
		// sets y to 33 and drops it to the floor below. That address is returned if the scorer
		// gives a positive score for a dummy target with value 1 and burn rate 1 and pred accepts
		// it. Otherwise the result is still Invalid.
		if (valuableAddresses.Count == 0)
		{
			UnityEngine.Vector3 fallback = (UnityEngine.Vector3)(StrategicAddress)UnityEngine.Vector3.zero;
			fallback.y = 33f;
			BlockingResult blockingResult;
			fallback.y = Manager<PathingManager>.Instance.GetFloorBelow(null, fallback, BlockingQuery.Movement, out blockingResult);
			StrategicAddress fallbackAddress = (StrategicAddress)fallback;
			if ((scorer == null || scorer(fallbackAddress, new StrategicTarget
			{
				value = 1f,
				burnRate = 1f
			}) > 0f) && (pred == null || pred(fallbackAddress)))
			{
				return fallbackAddress;
			}
		}
		return result;
	}
}
