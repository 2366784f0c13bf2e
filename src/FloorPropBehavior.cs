/*
 * Gives floor props a selection priority of -6.
 */
using UnityEngine;
public class FloorPropBehavior : PropBehavior
{
    public override int SelectionPriority
    {
        get
        {
            return -6;
        }
    }
}
