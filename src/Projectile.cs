using UnityEngine;

// Script that handles any event occurring when bullet/fired projectile is spawn. 
public class Projectile : MonoBehaviour
{
	// Private Variables
	Rigidbody rb;

	/// <summary>
	/// Seconds before the spawned explosion object is destroyed; counted from the moment of impact.
	/// </summary>
	public float DestroyExplosion = 4f;
	/// <summary>
	/// Seconds the detached trail is left alive so it can fade out after the projectile itself is
	/// gone.
	/// </summary>
	public float DestroyChildren = 2f;

	// Public Variables	
	public GameObject ExplosionPrefab;
	public Vector2 Velocity;

	// Called before the first frame update.
	void Start()
	{
		rb = gameObject.GetComponent<Rigidbody>();
		// Assigning a Vector2 to a Vector3 velocity leaves z at zero, so the projectile only moves
		// in the x/y plane.
		rb.velocity = Velocity;
	}

	// Called when a collision is detected. (That projectile that was spawn, collides with anything)
	void OnCollisionEnter(Collision col)
	{
		// Uses the prefab's own rotation, not the projectile's, so the explosion keeps its
		// authored orientation whatever direction the shot came from.
		Destroy(Instantiate(ExplosionPrefab, transform.position, ExplosionPrefab.transform.rotation), DestroyExplosion);

		// Grab the child "trail" in our projectile
		Transform trail = transform.GetChild(0);

		// detatch inner children (the trail) from the projectile
		// so that trail can persist and fade on its own once it has been destroyed.
		transform.DetachChildren();

		// destroy the trail later and the original projectile now
		Destroy(trail.gameObject, DestroyChildren );
		// Child 0 is assumed to exist; a projectile with no children throws on the GetChild call
		// above before reaching this line.
		Destroy(gameObject);
	}
	
}
