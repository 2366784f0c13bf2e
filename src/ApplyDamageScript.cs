/*
 * On each Space key press, applies damageValue to the assigned rigid at a point, with damageRadius
 * as the radius.
 */
using UnityEngine;

public class ApplyDamageScript : MonoBehaviour
{
    public RayFire.RayfireRigid rigid;
    public float damageValue = 50f;
    public Transform damagePoint;
    public float damageRadius = 2f;
    void Update()
    {
        if (Input.GetKeyDown("space") && rigid != null)
        {
            // The world origin is used when no damagePoint is assigned.
            Vector3 applyPos = Vector3.zero;

            if (damagePoint != null)
            {
                applyPos = damagePoint.position;
            }

            rigid.ApplyDamage(damageValue, applyPos, damageRadius);
        }
    }
}
