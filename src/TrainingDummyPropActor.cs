/*
 * A training dummy with melee and ranged toggles that takes only 5% of character damage and logs
 * the rest. It wobbles away from whoever hit it for one second before settling back to its base
 * rotation.
 */
using UnityEngine;

public class TrainingDummyPropActor : FurniturePropActor
{
	public bool melee { get; private set; }
	private void SetMelee(bool melee) { this.melee = melee; }
	public bool ranged { get; private set; }
	private void SetRanged(bool ranged) { this.ranged = ranged; }

	/// <summary>
	/// The rest rotation the wobble is built around, kept in step by Rotated.
	/// </summary>
	private Rotator baseRot;
	private Vector3 jiggleDir;
	private float jiggleRemaining;

	protected override void Placed()
	{
		base.Placed();

		audio = new AudioFacet(this);
	}

	public TrainingDummyPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction)
		: base(type, prefab, pos, rot, faction)
	{
		baseRot = this.rot;
		melee = true;
		ranged = true;
	}
	public TrainingDummyPropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	protected override void Rotated(Rotator from, Rotator to)
	{
		base.Rotated(from, to);

		baseRot = to;
	}

	public void Jiggle(Vector3 dir)
	{
		jiggleDir = dir;
		jiggleDir.y = 0f;
		jiggleDir.Normalize();

		jiggleRemaining = 1f;
	}

	public override void Damage(Actor causer, float damage)
	{
		Manager<AudioManager>.Instance.PlayOneShot(
			pos, Manager<AudioManager>.Instance.global.GetHandle("DummyHit"), 1f, 1f
		);

		ProjectileActor projectile = causer as ProjectileActor;
		// Projectile hits are credited to the shooter.
		if (projectile != null)
		{
			causer = projectile.owner;
		}

		Character causerCharacter = causer as Character;
		if (causerCharacter != null)
		{
			// Of a 20-damage hit, 19 is recorded as subtracted and 1 reaches the base.
			float subtract = damage * 0.95f; // all but 5%
			damage -= subtract;

			new DamageHistoryEntry(causerCharacter, this, damage, false, false, subtract, 0f);
		}

		base.Damage(causer, damage);

		if (causer != null && behavior as TrainingDummyPropBehavior != null)
		{
			Jiggle(pos - causer.pos);
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (jiggleRemaining > 0f)
		{
			jiggleRemaining -= Time.deltaTime;
			if (jiggleRemaining > 0f)
			{
				// The up vector leans along the hit direction by sin(30t)·t·0.2, shrinking as the
				// remaining time t runs down. Forward is rebuilt from the base right axis so the
				// dummy keeps its heading.
				Vector3 up = (Vector3.up + jiggleDir * Mathf.Sin(jiggleRemaining * 30f) * jiggleRemaining * 0.2f).normalized;

				Vector3 forward = Vector3.Cross(baseRot * Vector3.right, up);
				SetRot(Quaternion.LookRotation(forward, up), false);
			}
			else
			{
				// Once time runs out the exact base rotation is restored.
				SetRot(baseRot, false);
			}
		}
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);

		visitor.VisitSharedToggleProperty("Melee", melee, SetMelee);
		visitor.VisitSharedToggleProperty("Ranged", ranged, SetRanged);
	}
}
