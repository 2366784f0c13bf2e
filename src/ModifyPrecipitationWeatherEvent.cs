/*
 * A weather event type holding a fixed amount, and an event whose Apply passes WeatherManager that
 * amount scaled by the event's current strength as a precipitation change.
 */
using UnityEngine;

public class ModifyPrecipitationWeatherEventType : WeatherEventType
{
	public ModifyPrecipitationWeatherEventType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

	public float amount;
}

public class ModifyPrecipitationWeatherEvent : WeatherEvent
{
    public ModifyPrecipitationWeatherEvent(WeatherEventType type) : base(type)
	{
	}

    public ModifyPrecipitationWeatherEvent(OctSaveInitializer initializer) : base(initializer)
    {
    }

	public override void Apply()
	{
		// The amount is scaled by the current strength, so an amount of 2 at strength 0.5 passes
		// 1, and the change shrinks as the event fades.
		Manager<WeatherManager>.Instance.ModifyPrecipitation(modifyPrecipType.amount * strength);
	}

	public ModifyPrecipitationWeatherEventType modifyPrecipType => type as ModifyPrecipitationWeatherEventType;
}
