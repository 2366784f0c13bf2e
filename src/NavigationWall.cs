/*
 * Blocker tally for a wall position; IsBlocked blocks outright when blocked exceeds the listed
 * blockers, otherwise ORs each blocker's result and stops at the first blocked one.
 */
using System.Collections.Generic;

public struct NavigationWall
{
	public TilePos pos;

	public int blocked;

	public List<Actor> blockers;

	public BlockingResult IsBlocked(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
	{
		BlockingResult blockingResult = BlockingResult.Clear;
		if (blocked > 0)
		{
			if (blocked > blockers.Count)
			{
				return BlockingResult.Blocked;
			}
			foreach (Actor blocker in blockers)
			{
				blockingResult |= blocker.IsBlocking(actor, query, from, delta);
				if (blockingResult.blocked)
				{
					return blockingResult;
				}
			}
		}
		return blockingResult;
	}
}
