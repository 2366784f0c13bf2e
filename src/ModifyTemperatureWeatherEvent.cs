/*
 * A weather event type holding a fixed amount, and an event whose Apply passes WeatherManager that
 * amount scaled by the event's current strength as a temperature change.
 */
using UnityEngine;

public class ModifyTemperatureWeatherEventType : WeatherEventType
{
    public ModifyTemperatureWeatherEventType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public float amount;
}

public class ModifyTemperatureWeatherEvent : WeatherEvent
{
    public ModifyTemperatureWeatherEvent(WeatherEventType type) : base(type)
    {
    }

    public ModifyTemperatureWeatherEvent(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Apply()
    {
        // The amount is scaled by the current strength, so an amount of 4 at strength 0.25 passes
        // 1, and the change shrinks as the event fades.
        Manager<WeatherManager>.Instance.ModifyTemperature(modifyTempType.amount * strength);
    }

    public ModifyTemperatureWeatherEventType modifyTempType => type as ModifyTemperatureWeatherEventType;
}
