/*
 * Names one wall as a tile plus the side of that tile it sits on, and converts it to corners,
 * world positions, rotations, a neighbouring tile and a text label. The four WallSlot values index
 * slotOffsets, wallOffsets and slotRots in declaration order, so reordering the enum changes every
 * one of those lookups. Equality compares both tile and slot, while the hash uses the tile alone,
 * so the four walls of one tile share a hash but stay distinct.
 */
using UnityEngine;
using System;

public struct WallPos : IEquatable<WallPos>
{
	public enum WallSlot { PosX, NegX, PosZ, NegZ }

	public TilePos tilePos;
	public WallSlot slot;

	// Conventional way to refer to which corner is which
	// assume you are receded into the wall and looking out
	// corner1 = lower left corner
	// corner2 = lower right corner
	public CornerPos corner1
	{
		// PosX and PosZ walls sit on the tile's far face, so corner1 steps one along that axis;
		// for example, tile (2,0,3) with PosX gives (3,0,3).
		get {
			CornerPos c = new CornerPos(tilePos);
			switch (slot)
			{
			case WallSlot.PosX:
				c.x++;
				break;
			case WallSlot.PosZ:
				c.z++;
				break;
			}
			return c;
		}
	}
	public CornerPos corner2
	{
		get
		{
			// corner2 is corner1 moved one step along the wall; tile (2,0,3) with PosX gives
			// (3,0,4), and with NegZ gives (3,0,3).
			CornerPos c = new CornerPos(tilePos);
			switch (slot)
			{
			case WallSlot.NegX:
				c.z += 1;
				break;
			case WallSlot.PosX:
				c.x++;
				c.z += 1;
				break;
			case WallSlot.NegZ:
				c.x += 1;
				break;
			case WallSlot.PosZ:
				c.x++;
				c.z++;
				break;
			}
			return c;
		}
	}

	// Mathematically correct center point
	static Vector3[] slotOffsets =
	{
		new Vector3(0.99f, 0.5f, 0.5f),
		new Vector3(0.01f, 0.5f, 0.5f),
		new Vector3(0.5f, 0.5f, 0.99f),
		new Vector3(0.5f, 0.5f, 0.01f),
	};
	/// <summary>
	/// The offsets place the point 0.01 inside the tile from its face, so tile (2,0,3) with PosX
	/// gives (2.99,0.5,3.5).
	/// </summary>
	public Vector3 pos { get { return new Vector3(tilePos.x, tilePos.y, tilePos.z) + slotOffsets[(int)slot]; } }

	// More visually correct tilePos that is most touching the drawn center of the wall
	public TilePos wallTilePos
	{
		get
		{
			// PosX and PosZ walls move to the next tile along their axis, while NegX and NegZ
			// walls keep their own tile.
			TilePos p = tilePos;
			switch (slot)
			{
			case WallSlot.PosX:
				p.x++;
				break;
			case WallSlot.PosZ:
				p.z++;
				break;
			}
			return p;
		}
	}
	static Vector3[] wallOffsets =
	{
		new Vector3(1.0f, 0.5f, 0.5f),
		new Vector3(0.0f, 0.5f, 0.5f),
		new Vector3(0.5f, 0.5f, 1.0f),
		new Vector3(0.5f, 0.5f, 0.0f),
	};
	// Returns a more visually correct wall pos that represents a wall that is still within a tile
	public Vector3 wallPos
	{
		get
		{
			// Unlike pos, this lands exactly on the face, and y is floored back to the tile's
			// base, so tile (2,0,3) with PosX gives (3,0,3.5).
			Vector3 v = new Vector3(tilePos.x, tilePos.y, tilePos.z) + wallOffsets[(int)slot];
			v.y = Mathf.Floor(v.y);
			return v;
		}
	}

	static int[] slotRots = { 270, 90, 180, 0 };
	public PropYaw wallYaw
	{
		get
		{
			switch (slot)
			{
			case WallSlot.PosX:
			case WallSlot.NegX:
				return PropYaw.NinetyOrTwoSeventy;
			}
			return PropYaw.ZeroOrOneEighty;
		}
	}
	// Use wallYaw for visual correctness
	public int wallRot
	{
		get
		{
			switch (slot)
			{
			case WallSlot.PosX:
			case WallSlot.NegX:
				return 90;
			}
			return 0;
		}
	}
	/// <summary>
	/// slotRots is indexed by slot, giving PosX 270, NegX 90, PosZ 180 and NegZ 0.
	/// </summary>
	public int rot { get { return (int)slotRots[(int)slot]; } }
	public WallPos(TilePos tilePos, WallSlot slot)
	{
		this.tilePos = tilePos;
		this.slot = slot;
	}
	public WallPos(CornerPos cornerPos, WallSlot direction)
	{
		// Walls built from a corner are stored only as NegX or NegZ sides. A wall leaving the
		// corner toward +X is the NegZ side of the corner's tile, and toward -X it is the NegZ
		// side of the tile one step back in x. Walls along z work the same way, using NegX sides.
		tilePos = (TilePos)cornerPos;
		if (direction == WallSlot.PosX)
		{
			slot = WallSlot.NegZ;
		}
		else if (direction == WallSlot.NegX)
		{
			tilePos.x--;
			slot = WallSlot.NegZ;
		}
		else if (direction == WallSlot.PosZ)
		{
			slot = WallSlot.NegX;
		}
		else
		{
			tilePos.z--;
			slot = WallSlot.NegX;
		}
	}

	public WallPos ClampedAdd(TilePos rhs)
	{
		return new WallPos(tilePos.ClampedAdd(rhs), slot);
	}

	//=========================================================================================
	// Equality
	//=========================================================================================
	public static bool operator ==(WallPos lhs, WallPos rhs) { return lhs.tilePos == rhs.tilePos && lhs.slot == rhs.slot; }
	public static bool operator !=(WallPos lhs, WallPos rhs) { return lhs.tilePos != rhs.tilePos || lhs.slot != rhs.slot; }
	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;
		if (!(obj is WallPos))
			return false;
		return Equals((WallPos)obj);
	}
	public bool Equals(WallPos other) { return tilePos == other.tilePos && slot == other.slot; }
	public override int GetHashCode() { return tilePos.GetHashCode(); }

	//=========================================================================================
	// String
	//=========================================================================================
	public override string ToString()
	{
		string s = null;
		switch (slot)
		{
		case WallSlot.NegX:
			s = "-X";
			break;
		case WallSlot.PosX:
			s = "+X";
			break;
		case WallSlot.NegZ:
			s = "-Z";
			break;
		case WallSlot.PosZ:
			s = "+Z";
			break;
		}
		// Produces text such as "(2, 0, 3: +X)".
		return "(" + tilePos.x + ", " + tilePos.y + ", " + tilePos.z + ": " + s + ")";
	}

	public static WallSlot TilePosDeltaToSlot(TilePos delta)
	{
		// x is tested first, so a diagonal delta such as (1,0,1) gives PosX, and a zero delta
		// falls through to NegZ.
		if (delta.x > 0)
		{
			return WallSlot.PosX;
		}
		if (delta.x < 0)
		{
			return WallSlot.NegX;
		}
		if (delta.z > 0)
		{
			return WallSlot.PosZ;
		}
		return WallSlot.NegZ;
	}

	//=========================================================================================
	// Static
	//=========================================================================================
	public static WallPos Invalid = new WallPos(TilePos.Invalid, WallSlot.NegX);
}
