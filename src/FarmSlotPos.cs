/*
 * Integer grid cell for farm slots, compared and hashed by x and z, with Invalid as a sentinel at
 * int.MaxValue in both coordinates.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct FarmSlotPos : IEquatable<FarmSlotPos>
{
	public static FarmSlotPos Invalid;

	public int x;

	public int z;

	static FarmSlotPos()
	{
		Invalid = new FarmSlotPos(int.MaxValue, int.MaxValue);
	}

	public FarmSlotPos(int x, int z)
	{
		this.x = x;
		this.z = z;
	}

	/// <summary>
	/// Divides by the foliage spacing and shifts odd columns by half a cell. With spacing 2,
	/// position x 6 and z 7 gives x 3 and z round(3.5 - 0.5) = 3.
	/// </summary>
	public FarmSlotPos(FoliageType foliageType, Vector3 pos)
	{
		x = Mathf.RoundToInt(pos.x / foliageType.farmingSpacing);
		z = Mathf.RoundToInt(pos.z / foliageType.farmingSpacing - (float)(x % 2) * 0.5f);
	}

	public static bool operator ==(FarmSlotPos lhs, FarmSlotPos rhs)
	{
		return lhs.x == rhs.x && lhs.z == rhs.z;
	}

	public static bool operator !=(FarmSlotPos lhs, FarmSlotPos rhs)
	{
		return lhs.x != rhs.x || lhs.z != rhs.z;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (!(obj is FarmSlotPos))
		{
			return false;
		}
		return Equals((FarmSlotPos)obj);
	}

	public bool Equals(FarmSlotPos other)
	{
		return x == other.x && z == other.z;
	}

	public override int GetHashCode()
	{
		return (unchecked(17 * 16777619) ^ x.GetHashCode()) * 16777619 ^ z.GetHashCode();
	}

	public override string ToString()
	{
		return "(" + x + ", " + z + ")";
	}
}
