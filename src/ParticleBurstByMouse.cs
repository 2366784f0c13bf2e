/*
 * Emits particle bursts from TargetSystem when the left mouse button is used.
 */
using UnityEngine;

public class ParticleBurstByMouse : MonoBehaviour
{
    public ParticleSystem TargetSystem;

    void Update()
    {
        var shiftHeld = Input.GetKey(KeyCode.LeftShift);

        // With left Shift held, a burst fires every frame the button stays down instead of once
        // per click.
        if ((Input.GetMouseButtonDown(0) && !shiftHeld) ||
            (Input.GetMouseButton(0) && shiftHeld))
        {
            EmitBurst();
        }
    }

    void EmitBurst()
    {
        TargetSystem.Emit(30);
    }
}
