using UnityEngine;

public class RainWeatherEvent : PrecipitationWeatherEvent
{
	public RainWeatherEvent(PrecipitationWeatherEventType type) : base(type)
	{
	}

	public RainWeatherEvent(OctSaveInitializer initializer) : base(initializer)
    {
    }

	/// <summary>
	/// Each drop hits items on the tile, then either the actor, a solid tile or the ground below,
	/// puts out fire there, and dries the column.
	/// </summary>
	public override void DropLanded(Vector3 pos, Actor actor)
    {
		Manager<DebrisManager>.Instance.RainHit(pos);
		Manager<ItemManager>.Instance.VisitAt((TilePos)pos, (ItemActor itemActor) =>
		{
			itemActor.RainHit();
		});
		if(actor != null)
        {
			// We hit an actor.
			actor.RainHit();
        }
		else if(Manager<TerrainManager>.Instance.TileType((TilePos)pos) != TerrainTileType.Empty)
        {
			// We ran into the side of a wall, so rain on that tile.
			Manager<TerrainManager>.Instance.RainHit(pos, 1.0f);
        }
		else
        {
			// We landed in empty space, so we should rain on the top of the terrain at that X, Z.
			Manager<TerrainManager>.Instance.RainHit(pos + Vector3.down, 1.0f);
		}

		Manager<FireManager>.Instance.RainHit((TilePos)pos);
		Manager<WeatherManager>.Instance.Dry((TopDownTileIndex)(TilePos)pos, 0.25f * Manager<TimeManager>.Instance.dilation);
    }
}
