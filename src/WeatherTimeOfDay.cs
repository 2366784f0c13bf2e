/// <summary>
/// The lighting a weather event blends toward at the named time of day.
/// </summary>
public class WeatherTimeOfDay
{
	public string name;

	public LightEnvironment lighting;
}
