/*
 * Launches a rigidbody projectile and destroys it on its first collision.
 */
using UnityEngine;

public class SimpleProjectile : MonoBehaviour
{
    public float Speed = 3f;

	private void OnEnable()
	{
        // Velocity is set once each time the object is enabled, along its local up axis.
        GetComponent<Rigidbody>().velocity = transform.up * Speed;
	}

    //When you hit something, dissapear
	private void OnCollisionEnter(Collision collision)
	{
        Destroy(gameObject);
	}
}
