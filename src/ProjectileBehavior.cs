/*
 * Scene side of a projectile: registers with the projectile manager while enabled, finds its trail
 * on demand, and hides its mesh.
 */
using Ara;

public class ProjectileBehavior : ActorBehavior
{

	public ProjectileActor projActor
	{
		get
		{
			return actor as ProjectileActor;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		Manager<ProjectileManager>.Instance.AddBehavior(this);
	}

	protected override void OnDisable()
	{
		Manager<ProjectileManager>.Instance.RemoveBehavior(this);
		base.OnDisable();
	}

	private AraTrail cachedTrail;
	public AraTrail trail
	{
		get
		{
			if (cachedTrail == null)
			{
				// Cached after the first successful lookup; while none is found, each call
				// searches again.
				cachedTrail = GetComponentInChildren<AraTrail>();
			}
			return cachedTrail;
		}
	}

	public void HideProjectile()
	{
		StopAllVoices();
		var r = GetComponentInChildren<UnityEngine.Renderer>();
		if (r != null)
		{
			r.enabled = false;
		}
	}
}
