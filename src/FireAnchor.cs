/*
 * Identifies what a fire is attached to: either a bare type such as Terrain or Water, or an actor
 * tagged with type Actor. Two anchors are equal only when both type and actor match, and the hash
 * mixes the same two fields, so equal anchors hash alike.
 */
using System;
using UnityEngine;

public struct FireAnchor : IEquatable<FireAnchor>
{
    public FireAnchorType type;
    public Actor actor;

    public FireAnchor(FireAnchorType type)
    {
        this.type = type;
        this.actor = null;
    }

    public FireAnchor(Actor actor)
    {
        this.type = FireAnchorType.Actor;
        this.actor = actor;
    }

    public static bool operator ==(FireAnchor lhs, FireAnchor rhs)
    {
        return lhs.type == rhs.type && lhs.actor == rhs.actor;
    }

    public static bool operator !=(FireAnchor lhs, FireAnchor rhs)
    {
        return lhs.type != rhs.type || lhs.actor != rhs.actor;
    }

    public override bool Equals(object obj)
    {
        if (obj == null || !(obj is FireAnchor))
        {
            return false;
        }

        return Equals((FireAnchor)obj);
    }

    public bool Equals(FireAnchor other)
    {
        return type == other.type && actor == other.actor;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            hash = (hash * 16777619) ^ type.GetHashCode();
            // A null actor contributes 0, so typed anchors without an actor hash by type alone.
            hash = (hash * 16777619) ^ (actor != null ? actor.GetHashCode() : 0);

            return hash;
        }
    }

    public static FireAnchor None = new FireAnchor(FireAnchorType.None);
    public static FireAnchor Fade = new FireAnchor(FireAnchorType.Fade);
    public static FireAnchor Terrain = new FireAnchor(FireAnchorType.Terrain);
    public static FireAnchor Water = new FireAnchor(FireAnchorType.Water);
}
