/*
 * Each snow landing saturates the tile at the landing point, with the amount growing with strength
 * and time dilation.
 */
using System;
using UnityEngine;

public class SnowWeatherEvent : PrecipitationWeatherEvent
{
	public SnowWeatherEvent(PrecipitationWeatherEventType type) : base(type)
	{
	}

	public SnowWeatherEvent(OctSaveInitializer initializer) : base(initializer)
    {
    }

	public override void DropLanded(Vector3 pos, Actor actor)
    {
		if(actor != null)
        {
			// Snow will hit the object
			pos.y = Mathf.Lerp(actor.tilePos.y, Mathf.Min(pos.y, actor.tilePos.y + 1), UnityEngine.Random.value);
        }
		
		// At strength 1 and dilation 1 the amount is 0.25; at strength 0 it is 0.125.
		Manager<WeatherManager>.Instance.Saturate((TileIndex)(TilePos)pos, 0.125f + 0.125f * strength * Manager<TimeManager>.Instance.dilation);
	}

	private const int PrecipRate = 4096;
}
