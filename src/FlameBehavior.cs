/*
 * Animates a flame object toward random targets for size, tilt and light brightness, blending from
 * one target to the next. When `t` reaches 1 it picks a new target and a new blend speed. Each
 * frame the object's scale, its rotation and an optional light follow the blended values. `Update`
 * reads `baseBeh`, so `SetBaseBehavior` must be called before the first frame.
 */
using UnityEngine;

public class FlameBehavior : MonoBehaviour
{
    public bool realtime { get; private set; }

    public void SetRealtime(bool realtime)
    {
        this.realtime = realtime;
    }

    public Light flameLight { get; private set; }

    public void SetFlameLight(Light flameLight)
    {
        this.flameLight = flameLight;
    }

    OctBehavior baseBeh;
    float fromScale;
    Vector3 fromUp;
    float toScale;
    Vector3 toUp;
    float t;
    float speed;

    public void SetBaseBehavior(OctBehavior baseBeh)
    {
        this.baseBeh = baseBeh;
    }

    public void Awake()
    {
        toUp = fromUp = Vector3.up;
        // With `t` at 1 and `toScale` at 1, the first `Update` starts a new target with a starting
        // scale of 1.
        t = 1;
        toScale = 1;
    }

    public void Update()
    {
        // In realtime mode the flicker runs on unscaled time at triple speed, so it keeps moving
        // while game time is slowed or paused.
        float dt = realtime ? Time.unscaledDeltaTime * 3 : Time.deltaTime;
        t += dt * speed;

        if (t >= 1)
        {
            fromScale = toScale;
            fromUp = toUp;
            t = 0;

            // A speed of 2 to 5 makes each segment last 0.2 to 0.5 seconds. The scale target is
            // between 0.75 and 1.25. The up vector tilts by at most 0.125 on x and z before it is
            // normalized.
            speed = 2 + Random.value * 3;
            toScale = 0.75f + Random.value * 0.5f;
            toUp = (Vector3.up + Vector3.right * (-0.125f + Random.value * 0.25f) + Vector3.forward * (-0.125f + Random.value * 0.25f)).normalized;
        }

        if (flameLight != null)
        {
            // Brightness grows with the square of the scale. A scale of 1 gives 3, and a scale of
            // 1.25 gives about 4.69.
            flameLight.intensity = 3 * Mathf.Pow(Mathf.Lerp(fromScale, toScale, t), 2);
        }

        Vector3 euler = baseBeh.transform.rotation.eulerAngles;
        // Only the base's yaw is kept, so the flame turns with its base but stays upright when the
        // base pitches or rolls.
        Quaternion yawToRotation = Quaternion.Euler(0, euler.y, 0);

        gameObject.transform.localScale = Vector3.one * Mathf.Lerp(fromScale, toScale, t);
        gameObject.transform.rotation = Quaternion.LookRotation(yawToRotation * Vector3.Lerp(fromUp, toUp, t), yawToRotation * -Vector3.forward) * Quaternion.Euler(90, 0, 0);
    }
}
