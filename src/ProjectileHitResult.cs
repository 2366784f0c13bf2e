
/*
 * Describes one projectile contact: its kind, distance along the ray, point, direction, surface
 * normal and actor.
 */
using UnityEngine;

public struct ProjectileHitResult
{
	public ProjectileHitType type;
	public float dist;
	public Vector3 at;
	public Vector3 dir;
	public Vector3 normal;
	public Actor actor;

	public static ProjectileHitResult None = new ProjectileHitResult()
	{
		type = ProjectileHitType.None
	};

	public ProjectileHitResult(float t, Vector3 at, Vector3 dir, Vector3 normal, ProjectileHitType type, Actor actor = null)
	{
		this.dist = t;
		this.at = at;
		this.dir = dir;
		this.normal = normal;
		this.type = type;
		this.actor = actor;
	}

	/// <summary>
	/// Used for scripted landings that know only the actor; distance, point, direction and normal
	/// are left zero.
	/// </summary>
	public ProjectileHitResult(Actor actor)
	{
		this.type = ProjectileHitType.Actor;
		this.actor = actor;
		// make everything else invalid!
		this.dist = 0f;
		this.at = Vector3.zero;
		this.dir = Vector3.zero;
		this.normal = Vector3.zero;
	}
}
