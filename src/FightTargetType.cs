/*
 * Three fight target kinds: None (0), an Actor (1) or a Position (2).
 */
using UnityEngine;

public enum FightTargetType
{
	None,
	Actor,
	Position
}
