/*
 * Short-lived perception results, each with its own expiry time. They cover line of sight to a
 * target, whether a character can step up to a target, a fixed-length unreachable mark, and the
 * risk of hitting bystanders near an actor. PerceptionLineOfSightTarget is the key that describes
 * one line-of-sight query, so equal queries compare and hash alike.
 */
using System;
using UnityEngine;

public struct PerceptionLineOfSightTarget
{
	public PerceptionLineOfSightTarget(PerceptionQueryTarget target, TilePos from, TilePos to)
	{
		this.target = target;
		this.from = from;
		this.to = to;
		this.rangedAttack = null;
		this.projectile = null;
	}

	public PerceptionLineOfSightTarget(PerceptionQueryTarget target, CharacterRangedAttackType rangedAttack, ProjectileType projectile, TilePos from, TilePos to)
	{
		this.target = target;
		this.rangedAttack = rangedAttack;
		this.projectile = projectile;
		this.from = from;
		this.to = to;
	}

	public static bool operator ==(PerceptionLineOfSightTarget lhs, PerceptionLineOfSightTarget rhs)
	{
		return lhs.Equals(rhs);
	}

	public static bool operator !=(PerceptionLineOfSightTarget lhs, PerceptionLineOfSightTarget rhs)
	{
		return !lhs.Equals(rhs);
	}

	public override bool Equals(object obj)
	{
		if (obj is PerceptionLineOfSightTarget)
		{
			PerceptionLineOfSightTarget other = (PerceptionLineOfSightTarget)obj;
			return this.Equals(other);
		}
		return false;
	}

	public bool Equals(PerceptionLineOfSightTarget other)
	{
		// Equality ignores projectile, so two queries that differ only in projectile count as the
		// same.
		return this.target == other.target && this.rangedAttack == other.rangedAttack && this.from == other.from && this.to == other.to;
	}

	public override int GetHashCode()
	{
		int num = 17;
		// Multiply-and-xor mixing using the 32-bit FNV prime. A null rangedAttack is skipped, so
		// it adds nothing to the hash.
		num = num * 16777619 ^ this.target.GetHashCode();
		if (this.rangedAttack != null)
		{
			num = num * 16777619 ^ this.rangedAttack.GetHashCode();
		}
		num = num * 16777619 ^ this.from.GetHashCode();
		return num * 16777619 ^ this.to.GetHashCode();
	}

	public PerceptionQueryTarget target;

	public CharacterRangedAttackType rangedAttack;

	public ProjectileType projectile;

	public TilePos from;

	public TilePos to;
}

public struct PerceptionLineOfSight
{
	public PerceptionLineOfSight(PerceptionCharacterFacet perception, PerceptionLineOfSightTarget target)
	{
		// The expiry gets a random part, so results made at the same moment need not expire
		// together.
		this.expires = Manager<TimeManager>.Instance.seconds + 0.25f * OctoberMath.DistributedRandom(0f, 1f, 2f);
		if (target.rangedAttack != null)
		{
			// For a ranged attack, three trajectories are tested: half, three quarters and full
			// projectile speed. Sight counts if any one of them is clear.
			this.lineOfSight = Manager<ProjectileManager>.Instance.LineOfSight(perception.character, target.target.Position(), target.rangedAttack.speed * 0.5f, target.target.actor, target.projectile);
			this.lineOfSight |= Manager<ProjectileManager>.Instance.LineOfSight(perception.character, target.target.Position(), target.rangedAttack.speed * 0.75f, target.target.actor, target.projectile);
			this.lineOfSight |= Manager<ProjectileManager>.Instance.LineOfSight(perception.character, target.target.Position(), target.rangedAttack.speed, target.target.actor, target.projectile);
		}
		else
		{
			// Without a ranged attack, a pathing line is tested from the character's own target
			// position to the target.
			this.lineOfSight = Manager<PathingManager>.Instance.LineOfSight((Actor)perception.character, perception.actor.GetTargetPos(), target.target.Position(), target.target.actor);
		}
	}

	public bool lineOfSight { get; private set; }

	public TimeStamp expires { get; private set; }
}

public struct PerceptionApproachable
{
	public PerceptionApproachable(PerceptionCharacterFacet perception, PerceptionQueryTarget target)
	{
		this.target = target;
		// Approachable starts as true. It stays true unless the movement test below is blocked
		// short of the target.
		this.approachable = true;
		this.expires = Manager<TimeManager>.Instance.seconds + OctoberMath.DistributedRandom(0f, 1f, 2f);
		Vector3 vector = target.Position();
		// An actor target with no pathing position for this character cannot be approached.
		if (target.actor != null && !target.actor.GetPathingTargetPos(perception.character, perception.character.pos, out vector, null, true))
		{
			this.approachable = false;
			return;
		}
		Vector3 vector2 = vector - perception.character.pos;
		float num = vector2.magnitude;
		if (num > 0f)
		{
			// The height difference is set aside, so the trimming below uses only horizontal
			// distance.
			float y = vector2.y;
			vector2.y = 0f;
			num = vector2.magnitude;
			if (num > 0f)
			{
				Vector3 vector3 = vector2 / num;
				float num2 = 0.2f * perception.character.type.scale;
				// The trim is 0.2 per unit of each character's scale. A gap of 3 with scales 1 and
				// 2 becomes 3 − 0.2 − 0.4 = 2.4. If the result is zero or less, the move is zero.
				num -= num2;
				Character targetCharacter = target.actor as Character;
				if (targetCharacter != null)
				{
					num -= targetCharacter.type.scale * 0.2f;
				}
				if (num > 0f)
				{
					vector2 = vector3 * num;
				}
				else
				{
					vector2 = Vector3.zero;
				}
			}
			vector2.y = y;
			Actor actor;
			// Characters with a scale above 2 use the Character blocking query in place of the
			// default one.
			if (!Manager<PathingManager>.Instance.MoveAlong(perception.character, perception.character.pos, 0.2f, 0.2f, ref vector2, out actor, (perception.character.type.scale <= 2f) ? BlockingQuery.Default : BlockingQuery.Character))
			{
				if (target.actor != null)
				{
					if (actor != null)
					{
						// When the move is blocked, an actor target counts as approachable only if
						// the target itself is the blocker.
						this.approachable = (actor == target.actor);
					}
					else
					{
						this.approachable = false;
					}
				}
				else
				{
					// For a tile target, the tile where the blocked move stopped must be the
					// target tile.
					TilePos b = (TilePos)(perception.character.pos + vector2);
					this.approachable = (b == target.tile);
				}
			}
		}
	}

	public PerceptionQueryTarget target { get; private set; }

	public bool approachable { get; private set; }

	public TimeStamp expires { get; private set; }
}

public struct PerceptionUnreachable
{
	public PerceptionUnreachable(IPathingTarget target)
	{
		this.target = target;
		// An unreachable mark lasts a fixed 30 seconds, with no random part.
		this.expires = Manager<TimeManager>.Instance.seconds + 30f;
	}

	public IPathingTarget target { get; private set; }

	public TimeStamp expires { get; private set; }
}

public struct PerceptionBystanderRisk
{
	public PerceptionBystanderRisk(PerceptionCharacterFacet perception, Actor actor)
	{
		this.actor = actor;
		this.expires = Manager<TimeManager>.Instance.seconds + OctoberMath.DistributedRandom(0f, 1f, 2f);
		float risk = 0f;
		Manager<CharacterManager>.Instance.VisitCharacters(delegate(Character potFriendly)
		{
			// The target actor, the perceiver and any enemy of the perceiver do not count as
			// bystanders.
			if (potFriendly == actor)
			{
				return;
			}
			if (potFriendly == perception.character)
			{
				return;
			}
			if (perception.character.AreEnemies(potFriendly, true))
			{
				return;
			}
			Vector3 vector = potFriendly.pos - actor.pos;
			if (vector.magnitude < 1.5f)
			{
				// Each bystander within 1.5 of the actor adds weight. It adds 1 within a distance
				// of 1, and the weight falls linearly to 0 at 1.5, so a bystander at 1.25 adds
				// 0.5.
				risk += 1f - Mathf.Max(vector.magnitude - 1f, 0f) / 0.5f;
			}
		}, false, false);
		this.risk = risk;
	}

	public Actor actor { get; private set; }

	public float risk { get; private set; }

	public TimeStamp expires { get; private set; }
}
