/*
 * Provides small numeric helpers: integer rounding that tolerates float error, a height-aware
 * vector difference, clamping to fixed world bounds with a push-back normal, and random numbers
 * shaped toward the middle of a range.
 */
using System;
using UnityEngine;

public static class OctoberMath
{
    public static float FloatSlop = 0.00001f;

    /// <summary>
    /// A tile is one world unit across.
    /// </summary>
    public const float TILE_SIZE = 1f;

    public static int FloorToInt(float value)
    {
        // Values within FloatSlop of a whole number snap to it: 2.999999 gives 3 instead of 2,
        // while 2.5 still floors to 2; CeilToInt below turns 3.000001 into 3 instead of 4.
        int roundedValue = Mathf.RoundToInt(value);
        if (Mathf.Abs(value - roundedValue) <= FloatSlop)
        {
            return roundedValue;
        }
        return Mathf.FloorToInt(value);
    }

    public static int CeilToInt(float value)
    {
        int roundedValue = Mathf.RoundToInt(value);
        if (Mathf.Abs(value - roundedValue) <= FloatSlop)
        {
            return roundedValue;
        }
        return Mathf.CeilToInt(value);
    }

    public static Vector3 DiffIgnoreFloorHeight(Vector3 to, Vector3 from)
    {
        // Resolve both to rendering height.
        to = Manager<PathingManager>.Instance.ResolveNavPos(to, null, BlockingQuery.Pathing);
        from = Manager<PathingManager>.Instance.ResolveNavPos(from, null, BlockingQuery.Pathing);

        Vector3 toReturn = to - from;
        // Heights on the same integer level count as flat: 2.3 and 2.9 both floor to 2, so y
        // becomes 0, whereas 3.0 against 2.9 keeps the 0.1.
        if (FloorToInt(to.y) == FloorToInt(from.y))
        {
            toReturn.y = 0;
        }
        return toReturn;
    }

    public static bool Clamp(ref Vector3 value, out Vector3 normal)
    {
        bool toReturn = false;

        normal = Vector3.zero;

        if (value.x < -127f)
        {
            value.x = -127f;
            normal += Vector3.right;
            toReturn = true;
        }
        else if (value.x > 127f)
        {
            value.x = 127f;
            normal += Vector3.left;
            toReturn = true;
        }

        if (value.y < -15f)
        {
            value.y = -15f;
            normal += Vector3.up;
            toReturn = true;
        }
        else if (value.y > 15f)
        {
            value.y = 15f;
            normal += Vector3.down;
            toReturn = true;
        }

        if (value.z < -127f)
        {
            value.z = -127f;
            normal += Vector3.forward;
            toReturn = true;
        }
        else if (value.z > 127f)
        {
            value.z = 127f;
            normal += Vector3.back;
            toReturn = true;
        }

        // Each clamped axis adds an inward unit vector; with two or more the sum is normalized, so
        // (200, 0, -300) becomes (127, 0, -127) with normal (-0.71, 0, 0.71).
        if (normal.magnitude > 1)
        {
            normal.Normalize();
        }

        return toReturn;
    }

    public static float NormalizedRandom()
    {
        // Box-Muller transform: two uniform draws give one sample with mean 0 and standard
        // deviation 1.
        return Mathf.Sqrt(-2 * Mathf.Log(UnityEngine.Random.value)) * Mathf.Cos(UnityEngine.Random.value * 2 * Mathf.PI);
    }

    public static float DistributedRandom(float from, float to, float exp = 2)
    {
        float mid = (from + to) * .5f;
        float rad = Mathf.Abs(to - mid);

        // From 0 to 10 with exp 2: mid 5, radius 5; a draw of 0.5 gives 5 + 0.25 * 5 = 6.25 and
        // -0.5 gives 3.75, so exponents above 1 cluster results toward the middle.
        return mid + PosNegNormPow(UnityEngine.Random.value * 2 - 1, exp) * rad;
    }

    public static float PosNegNormPow(float val, float exp = 2)
    {
        float sign = Mathf.Sign(val);
        // Raises the magnitude and restores the sign, so -0.5 with exp 2 gives -0.25.
        return Mathf.Pow(Mathf.Abs(val), exp) * sign;
    }
}
