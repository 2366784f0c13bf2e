/*
 * Value type naming a place to relax: a quarter-tile, whether to sit, and an optional seat and
 * point of interest. None, the default value, is the invalid spot.
 */
using System;
using UnityEngine;

public struct RelaxSpot : IEquatable<RelaxSpot> {
	public bool valid;
	public QtrTilePos qtr;
	public PropActor seat; // SeatQtrTilePropActor
	public bool sit;
	public Actor poi;
	public static RelaxSpot None = new RelaxSpot();
	
	public RelaxSpot(QtrTilePos qtr, bool sit = false, Actor poi = null) {
		this.valid = true;
		this.qtr = qtr;
		this.sit = sit;
		this.poi = poi;
		this.seat = null;
	}
	
	/// <summary>
	/// A seat spot takes its quarter-tile from the seat and always sits.
	/// </summary>
	public RelaxSpot(SeatQtrTilePropActor seat, Actor poi = null) {
		this.valid = true;
		this.qtr = seat.qtrTile;
		this.sit = true;
		this.poi = poi;
		this.seat = seat;
	}
	
	public static bool operator ==(RelaxSpot lhs, RelaxSpot rhs) {
		return lhs.Equals(rhs);
	}
	
	public static bool operator !=(RelaxSpot lhs, RelaxSpot rhs) {
		return !(lhs.Equals(rhs));
	}
	
	public override bool Equals(System.Object obj) {
		if (obj == null) {
			return false;
		}
		if (!(obj is RelaxSpot)) {
			return false;
		}
		return Equals((RelaxSpot)obj);
	}
	
	/// <summary>
	/// All invalid spots equal each other; valid ones match on qtr, poi and seat, ignoring sit.
	/// </summary>
	public bool Equals(RelaxSpot other) {
		if (this.valid) {
			if (!other.valid) {
				return false;
			}
			if (!this.qtr.Equals(other.qtr)) {
				return false;
			}
			if (this.poi != other.poi) {
				return false;
			}
			if (this.seat != other.seat) {
				return false;
			}
			return true;
		} else {
			if (other.valid) {
				return false;
			}
			return true;
		}
	}
	
	public override int GetHashCode()
	{
		var hash = 17;
		hash = hash * 16777619 ^ qtr.GetHashCode();
		hash = hash * 16777619 ^ (poi != null ? poi.GetHashCode() : 0);
		hash = hash * 16777619 ^ (seat != null ? seat.GetHashCode() : 0);
		return hash;
	}
}
