/*
 * Names a fire by an integer id. Equality and hashing use the id alone, and -1 marks the invalid
 * handle.
 */
using System;
using UnityEngine;

public struct FireHandle : IEquatable<FireHandle>
{
    public int id;

    public FireHandle(int id)
    {
        this.id = id;
    }

    public static bool operator ==(FireHandle lhs, FireHandle rhs)
    {
        return lhs.id == rhs.id;
    }

    public static bool operator !=(FireHandle lhs, FireHandle rhs)
    {
        return lhs.id != rhs.id;
    }

    public override bool Equals(object obj)
    {
        if (obj == null || !(obj is FireHandle))
        {
            return false;
        }

        return Equals((FireHandle)obj);
    }

    public bool Equals(FireHandle other)
    {
        return id == other.id;
    }

    public override int GetHashCode()
    {
        // Hashing by id alone gives equal handles the same hash code.
        return id.GetHashCode();
    }

    public static FireHandle Invalid = new FireHandle(-1);
}
