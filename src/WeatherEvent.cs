/*
 * Base weather event: strength eases toward a target at a rate set by the type's changeOverHours.
 * When a fade reaches zero the event destroys itself, which removes it from WeatherManager. EndAt,
 * End and Extend steer the target and deadline, and lighting is blended by strength.
 */
using UnityEngine;

public class WeatherEvent : IOctSaveLoaded
{
	public bool destroying { get; private set; }
	public bool destroyed { get; private set; }
	public WeatherEventType type { get; private set; }
	public float strength { get; protected set; }
	public void SetStrength(float strength)
    {
		this.strength = strength;
    }

	public WeatherEvent(WeatherEventType type)
	{
		this.type = type;
		// Only this constructor registers with WeatherManager; the save constructor does not.
		Manager<WeatherManager>.Instance.AddEvent(this);
	}

	public WeatherEvent(OctSaveInitializer initializer)
    {

    }

	~WeatherEvent()
	{

	}

	public virtual void Loaded()
	{
	}

	/// <summary>
	/// The destroying flag turns repeated calls into no-ops, so Destroyed runs at most once.
	/// </summary>
	public void Destroy()
    {
		if(destroying == true)
        {
			return;
        }

		destroying = true;

		Destroyed();
    }

	/// <summary>
	/// A future time keeps the target at 1 until Tick sees the deadline pass and drops the target
	/// to 0.
	/// </summary>
	public void EndAt(TimeStamp time)
    {
		until = time;

		if(time > Manager<TimeManager>.Instance.seconds)
        {
			targetStrength = 1.0f;
		}
    }
	public void End()
    {
		targetStrength = 0.0f;
		// A zero deadline means no deadline, so Tick will not reset the target.
		until = TimeStamp.Zero;
    }
	public void Extend()
    {
		targetStrength = 1.0f;
		until = TimeStamp.Zero;
    }

	public virtual void Apply()
	{
	}

	public virtual void Tick(float dt)
	{
		if(until.IsZero() == false && Manager<TimeManager>.Instance.seconds > until)
        {
			targetStrength = 0;
		}

		if(strength > targetStrength)
        {
			// The step per tick is dt / (changeOverHours * 60); at the default 0.5 a full fade
			// takes 30 units of dt.
			strength = Mathf.Max(strength - (dt / (type.changeOverHours * 60)), targetStrength);

			if(strength <= 0.0f)
            {
				Destroy();
				return;
            }
		}
		else if(strength < targetStrength)
        {
			strength = Mathf.Min(strength + (dt / (type.changeOverHours * 60)), targetStrength);
		}
	}
	
	protected virtual void Destroyed()
	{
		Manager<WeatherManager>.Instance.RemoveEvent(this);
		destroyed = true;
	}

	/// <summary>
	/// Blends toward the first time-of-day entry whose name matches, weighted by strength; the
	/// lighting is returned unchanged when none match.
	/// </summary>
	public LightEnvironment ContributeLighting(string todName, LightEnvironment lighting)
    {
        if(type.tods != null)
		{
			foreach(WeatherTimeOfDay tod in type.tods)
            {
				if(tod.name == todName)
                {
					return LightEnvironment.Lerp(lighting, tod.lighting, strength);
                }
            }
		}

		return lighting;
	}

	private TimeStamp until;
	private float targetStrength = 1.0f;
}
