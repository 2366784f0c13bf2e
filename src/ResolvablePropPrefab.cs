/*
 * Describes one candidate prefab for ResolvePrefab: its priority, weight, uniform and randomYaw
 * flags, and per-side descriptors and allowed or preferred lists in the prefab's local frame. The
 * World methods map a world side to the matching local field for yaw 0, 90, 180 or 270, and return
 * null for any other yaw. Every side except PosX, and every diagonal except PosXPosZ, is found by
 * adding a fixed offset to yaw modulo 360 and reusing that one mapping.
 */
using System.Collections.Generic;
using UnityEngine;

public class ResolvablePropPrefab
{
    public string name;

    public PropBehavior prefab;

    /// <summary>
    /// When a newly chosen prefab shares a non-null prefabType with the actor's previous prefab,
    /// ResolvePrefab keeps the previous one.
    /// </summary>
    public string prefabType;

    /// <summary>
    /// Only matches with the highest priority survive resolution; equal priorities compete by
    /// weight.
    /// </summary>
    public float priority;

    /// <summary>
    /// Uniform prefabs are tried at yaw 0 only, and their yaw is -1 or random rather than the
    /// tested step.
    /// </summary>
    public bool uniform;

    public bool randomYaw;

    public string localPosXDescriptor;
    public string localPosZDescriptor;
    public string localNegXDescriptor;
    public string localNegZDescriptor;

    /// <summary>
    /// A null list accepts any non-null resolution descriptor; a non-null list requires membership.
    /// </summary>
    public List<string> allowed;
    public List<string> localAllowedPosX;
    public List<string> localAllowedPosZ;
    public List<string> localAllowedNegX;
    public List<string> localAllowedNegZ;
    public List<string> localAllowedPosXPosZ;
    public List<string> localAllowedPosXNegZ;
    public List<string> localAllowedNegXNegZ;
    public List<string> localAllowedNegXPosZ;

    public List<string> localPreferredPosX;
    public List<string> localPreferredPosZ;
    public List<string> localPreferredNegX;
    public List<string> localPreferredNegZ;

    /// <summary>
    /// At yaw 90, world +X reads the local +Z field; at 180, local −X; at 270, local −Z. Yaws that
    /// are not exactly one of the four give null.
    /// </summary>
    public string WorldPosXDescriptor(float yaw)
    {
        if (yaw == 0)
        {
            return localPosXDescriptor;
        }
        else if (yaw == 90)
        {
            return localPosZDescriptor;
        }
        else if (yaw == 180)
        {
            return localNegXDescriptor;
        }
        else if (yaw == 270)
        {
            return localNegZDescriptor;
        }

        return null;
    }

    public string WorldPosZDescriptor(float yaw)
    {
        // Offsets reuse the PosX mapping. For example, yaw 90 becomes WorldPosXDescriptor(180),
        // which is localNegXDescriptor.
        return WorldPosXDescriptor((yaw + 90) % 360);
    }

    public string WorldNegXDescriptor(float yaw)
    {
        return WorldPosXDescriptor((yaw + 180) % 360);
    }

    public string WorldNegZDescriptor(float yaw)
    {
        return WorldPosXDescriptor((yaw + 270) % 360);
    }

    /// <summary>
    /// A null result, from an off-grid yaw or an unset list, counts in ResolvePrefab as accepting
    /// any non-null descriptor.
    /// </summary>
    public List<string> WorldAllowedPosX(float yaw)
    {
        if (yaw == 0)
        {
            return localAllowedPosX;
        }
        else if (yaw == 90)
        {
            return localAllowedPosZ;
        }
        else if (yaw == 180)
        {
            return localAllowedNegX;
        }
        else if (yaw == 270)
        {
            return localAllowedNegZ;
        }

        return null;
    }

    public List<string> WorldAllowedPosZ(float yaw)
    {
        return WorldAllowedPosX((yaw + 90) % 360);
    }

    public List<string> WorldAllowedNegX(float yaw)
    {
        return WorldAllowedPosX((yaw + 180) % 360);
    }

    public List<string> WorldAllowedNegZ(float yaw)
    {
        return WorldAllowedPosX((yaw + 270) % 360);
    }

    /// <summary>
    /// As yaw steps through 0, 90, 180, 270, world +X+Z reads local PosXPosZ, NegXPosZ, NegXNegZ,
    /// then PosXNegZ.
    /// </summary>
    public List<string> WorldAllowedPosXPosZ(float yaw)
    {
        if (yaw == 0)
        {
            return localAllowedPosXPosZ;
        }
        else if (yaw == 90)
        {
            return localAllowedNegXPosZ;
        }
        else if (yaw == 180)
        {
            return localAllowedNegXNegZ;
        }
        else if (yaw == 270)
        {
            return localAllowedPosXNegZ;
        }
        return null;
    }

    public List<string> WorldAllowedNegXPosZ(float yaw)
    {
        // For example, yaw 0 becomes WorldAllowedPosXPosZ(90), which is localAllowedNegXPosZ.
        return WorldAllowedPosXPosZ((yaw + 90) % 360);
    }

    public List<string> WorldAllowedNegXNegZ(float yaw)
    {
        return WorldAllowedPosXPosZ((yaw + 180) % 360);
    }

    public List<string> WorldAllowedPosXNegZ(float yaw)
    {
        return WorldAllowedPosXPosZ((yaw + 270) % 360);
    }

    /// <summary>
    /// Uses the same yaw-to-side mapping as the allowed lists.
    /// </summary>
    public List<string> WorldPreferredPosX(float yaw)
    {
        if (yaw == 0)
        {
            return localPreferredPosX;
        }
        else if (yaw == 90)
        {
            return localPreferredPosZ;
        }
        else if (yaw == 180)
        {
            return localPreferredNegX;
        }
        else if (yaw == 270)
        {
            return localPreferredNegZ;
        }

        return null;
    }

    public List<string> WorldPreferredPosZ(float yaw)
    {
        return WorldPreferredPosX((yaw + 90) % 360);
    }

    public List<string> WorldPreferredNegX(float yaw)
    {
        return WorldPreferredPosX((yaw + 180) % 360);
    }

    public List<string> WorldPreferredNegZ(float yaw)
    {
        return WorldPreferredPosX((yaw + 270) % 360);
    }

    // Weight
    public float weight = 1.0F;
}
