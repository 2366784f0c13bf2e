/*
 * Contract exposing a read-only KingdomEmblem property for actors that display a flag.
 */
using UnityEngine;

public interface IFlagActor
{
	KingdomEmblem emblem { get; }
}
