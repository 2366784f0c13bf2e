/*
 * Names what a perception query is about: either an actor or a tile, marked by type. Actors, tiles
 * and world positions convert to it implicitly, and a position first becomes a tile. Equality
 * compares type, actor and tile. The hash uses the actor when there is one and the tile otherwise.
 * Position returns the point to test against.
 */
using System;
using UnityEngine;

public struct PerceptionQueryTarget
{
	public PerceptionQueryTarget(Actor actor)
	{
		this.actor = actor;
		this.type = PerceptionQueryTargetType.Actor;
		// Only the field for the chosen kind carries meaning. The other field is set to a fixed
		// empty value, so equality stays consistent.
		this.tile = TilePos.Zero;
	}

	public PerceptionQueryTarget(TilePos tile)
	{
		this.tile = tile;
		this.type = PerceptionQueryTargetType.Tile;
		this.actor = null;
	}

	public static implicit operator PerceptionQueryTarget(Actor actor)
	{
		return new PerceptionQueryTarget(actor);
	}

	public static implicit operator PerceptionQueryTarget(Vector3 pos)
	{
		return new PerceptionQueryTarget((TilePos)pos);
	}

	public static implicit operator PerceptionQueryTarget(TilePos tile)
	{
		return new PerceptionQueryTarget(tile);
	}

	public static bool operator ==(PerceptionQueryTarget lhs, PerceptionQueryTarget rhs)
	{
		return lhs.Equals(rhs);
	}

	public static bool operator !=(PerceptionQueryTarget lhs, PerceptionQueryTarget rhs)
	{
		return !lhs.Equals(rhs);
	}

	public override bool Equals(object obj)
	{
		if (obj is PerceptionQueryTarget)
		{
			PerceptionQueryTarget other = (PerceptionQueryTarget)obj;
			return this.Equals(other);
		}
		return false;
	}

	public bool Equals(PerceptionQueryTarget other)
	{
		return this.type == other.type && this.actor == other.actor && this.tile == other.tile;
	}

	public override int GetHashCode()
	{
		int num = 17;
		num = num * 16777619 ^ this.type.GetHashCode();
		if (this.actor != null)
		{
			num = num * 16777619 ^ this.actor.GetHashCode();
		}
		else
		{
			num = num * 16777619 ^ this.tile.GetHashCode();
		}
		return num;
	}

	public Vector3 Position()
	{
		switch (this.type)
		{
		case PerceptionQueryTargetType.Actor:
			return this.actor.GetTargetPos();
		case PerceptionQueryTargetType.Tile:
			return (Vector3)this.tile;
		default:
			// Any type other than Actor or Tile has no position, so negative infinity is returned.
			return Vector3.negativeInfinity;
		}
	}

	public PerceptionQueryTargetType type;

	public Actor actor;

	public TilePos tile;

	/// <summary>
	/// This is never assigned, so it holds the struct's default value: a null actor with default
	/// type and tile.
	/// </summary>
	public static PerceptionQueryTarget None;
}
