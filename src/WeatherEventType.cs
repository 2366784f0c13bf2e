/*
 * A data-defined weather type that registers with WeatherManager unless built for defaults, and
 * holds the event class, ambient sound and fade time.
 */
using System.Collections.Generic;

public class WeatherEventType : OctDatGlobal
{
	public WeatherEventType(OctDatGlobalInitializer initializer) : base(initializer)
    {
		if(initializer.forDefaults == false)
        {
			Manager<WeatherManager>.Instance.AddType(this);
		}
	}

	public List<WeatherTimeOfDay> tods { get; private set; }

	public System.Type eventClass;
	public AudioClipHandle ambient;
	/// <summary>
	/// Used by WeatherEvent.Tick as the fade duration, multiplied by 60.
	/// </summary>
	public float changeOverHours = 0.5f;
}
