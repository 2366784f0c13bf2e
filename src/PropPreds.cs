using UnityEngine;

// Bunch of prop specific predicates.
public struct PropStructure
{
    public bool floors;
    public bool walls;
    public bool roof;
    public bool door;
    public bool enclosed;

    // Get the score of this structure.
    public float score
    {
        get
        {
            float score = 0.0f;
            if ( floors )
            {
                score += 1.0f;
            }
            if ( walls )
            {
                score += 10.0f;
            }
            if ( roof )
            {
                score += 100.0f;
            }
            if ( door )
            {
                score += 1000.0f;
            }
            if ( enclosed )
            {
                score += 10000.0f;
            }
            return score;
        }
    }

    // Has all parts?
    public bool complete
    {
        get
        {
            return floors && walls && roof && door && enclosed;
        }
    }
}

public static class PropPreds
{
    // Set this when calling FreeBedPropScorePred.
    public static Character character;

    // Laaaargest bonus for characters own bed when searching for same occupant.
    public static float FreeBedPropScorePred(PropActor prop)
    {
        if ( !(prop is BedPropActor) )
        {
            return 0.0f;
        }

        if ( character == null )
        {
            return 0.0f;
        }

        var bed = (BedPropActor)prop;

        // Can't use it while its being used.
        if ( bed.reservedBy != null )
        {
            return 0.0f;
        }

        // Must be reachable.
        if ( !Manager<PathingManager>.Instance.IsWalkableAndReachable( character, bed.tilePos ) )
        {
            return 0.0f;
        }

        // No belonging? Why you leavn the bed here.
        if ( bed.belonging == null )
        {
            return 0.0f;
        }

        // Same faction is a large facto.
        if ( bed.belonging.RenterOrParentRenter() == character.belongings )
        {
            return 3.0f;
        }
        else if ( bed.belonging.owner == character.belongings )
        {
            return 2.0f;
        }
        else if ( character.faction != null && bed.belonging.owner == character.faction.belongings && !bed.belonging.ForRentOrParentForRent() )
        {
            return 1.0f;
        }
        else
        {
            return 0.0f;
        }
    }
}
