/*
 * A small value type that holds a fight target as None, an actor or a position, along with the
 * origin point for a position target. Equality compares only the fields that matter for each type,
 * and IsValid rejects None and missing or destroyed actors.
 */
using UnityEngine;

public struct FightTarget {
	FightTargetType type_;
	Actor actor_;
	Vector3 position;
	Vector3 from_;

	public FightTargetType type {
		get { return type_; }
		private set { type_ = value; }
	}
	public Actor actor {
		get { return actor_; }
		private set { actor_ = value; }
	}
	public Vector3 from {
		get { return from_; }
		private set { from_ = value; }
	}
	
	/// <summary>
	/// A null actor yields a None target, and FightTarget.None is built this way.
	/// </summary>
	public FightTarget (Actor actor) : this() {
		this.actor = actor;
		type = actor != null ? FightTargetType.Actor : FightTargetType.None;
		position = Vector3.zero;
		from = Vector3.zero;
	}
	public FightTarget (Vector3 position, Vector3 from) : this() {
		this.position = position;
		this.from = from;
		type = FightTargetType.Position;
		actor = null;
	}

	/// <summary>
	/// Actor targets report the actor's live position, and None reports zero.
	/// </summary>
	public Vector3 pos {
		get {
			switch (type) {
				case FightTargetType.Actor: return actor.pos;
				case FightTargetType.Position: return position;
				default: return Vector3.zero;
			}
		}
	}

	public static implicit operator FightTarget (Actor actor) {
		return new FightTarget(actor);
	}

	public static bool operator == (FightTarget lhs, FightTarget rhs) { return lhs.Equals(rhs); }
	public static bool operator != (FightTarget lhs, FightTarget rhs) { return !lhs.Equals(rhs); }

	public override bool Equals (object obj) {
		if (!(obj is FightTarget)) {
			return false;
		}
		
		var rhs = (FightTarget)obj;
		return Equals(rhs);
	}

	/// <summary>
	/// Two targets are equal only when their types match. Actors compare by reference, positions
	/// compare both position and from, and all None targets are equal.
	/// </summary>
	public bool Equals (FightTarget other) {
		if (other.type != type) {
			return false;
		}

		switch (type) {
			case FightTargetType.Actor:
				return actor == other.actor;
			case FightTargetType.Position:
				return position == other.position
					&& from == other.from;
			default:
				return true;
		}
	}

	/// <summary>
	/// Mixes with 17 and the multiplier 16777619. Targets without an actor, None included, hash
	/// position and from; a None target's are both zero.
	/// </summary>
	public override int GetHashCode () {
		int hash = 17;
		hash = hash * 16777619 ^ type.GetHashCode();
		if (actor != null) {
			hash = hash * 16777619 ^ actor.GetHashCode();
		} else {
			hash = hash * 16777619 ^ position.GetHashCode();
			hash = hash * 16777619 ^ from.GetHashCode();
		}
		return hash;
	}

	/// <summary>
	/// Position targets are always valid, and actor targets fail when the actor is null or
	/// destroyed.
	/// </summary>
	public bool IsValid () {
		if (type == FightTargetType.None) {
			return false;
		}

		if (type == FightTargetType.Actor) {
			if (actor == null) {
				return false;
			}
			if (actor.destroyed) {
				return false;
			}
		}
		return true;
	}

	public static FightTarget None = new FightTarget((Actor)null);
}
