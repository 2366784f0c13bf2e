/// <summary>
/// Holds one named change to a character's aggro. The constructor registers it with the given
/// perception, and Destroy unregisters it once. UpdateDelta takes the modifier out, changes the
/// delta and adds it back, so the perception drops the old value before it counts the new one.
/// </summary>
public class CharacterAggroModifier
{
	public CharacterPerception perception { get; private set; }

	public string reason { get; private set; }

	public float delta { get; private set; }

	public void UpdateDelta(float delta)
	{
		if (this.destroyed)
		{
			return;
		}
		this.perception.RemoveModifier(this);
		this.delta = delta;
		this.perception.AddModifier(this);
	}

	public TimeStamp timeout { get; private set; }

	public void SetTimeout(float timeoutLength)
	{
		// A negative length gives TimeStamp.Zero in place of a deadline. Otherwise the deadline is
		// the current seconds plus the length: at 10 seconds, a length of 5 gives 15.
		if (timeoutLength >= 0f)
		{
			this.timeout = Manager<TimeManager>.Instance.seconds + timeoutLength;
		}
		else
		{
			this.timeout = TimeStamp.Zero;
		}
	}

	public bool destroyed { get; private set; }

	public CharacterAggroModifier(CharacterPerception perception, string reason, float delta, float timeoutLength = -1f)
	{
		this.perception = perception;
		this.reason = reason;
		this.delta = delta;
		if (timeoutLength >= 0f)
		{
			this.timeout = Manager<TimeManager>.Instance.seconds + timeoutLength;
		}
		perception.AddModifier(this);
	}

	public CharacterAggroModifier(OctSaveInitializer initializer)
	{
	}

	public void Destroy()
	{
		if (this.destroyed)
		{
			return;
		}
		this.destroyed = true;
		this.perception.RemoveModifier(this);
	}
}
