using UnityEngine;

/// <summary>
/// Where an effect starts: a world position, optionally attached to an actor (and to a named
/// transform of it). An actor or a position converts to it implicitly.
/// </summary>
public struct EffectPositioning
{
	public Vector3 pos;

	public Actor attachTo;

	public string attachToTransform;

	public EffectPositioning(Vector3 pos)
	{
		this.pos = pos;
		this.attachTo = null;
		this.attachToTransform = null;
	}

	/// <summary>
	/// Starts at the actor's position, attached to it or to its named transform.
	/// </summary>
	public EffectPositioning(Actor attachTo, string transform = null)
	{
		this.pos = attachTo.pos;
		this.attachTo = attachTo;
		this.attachToTransform = transform;
	}

	/// <summary>
	/// Starts at the actor's position plus a world-space offset, attached to the actor so the
	/// offset is kept.
	/// </summary>
	public EffectPositioning(Actor attachTo, Vector3 offset)
	{
		this.pos = attachTo.pos + offset;
		this.attachTo = attachTo;
		this.attachToTransform = null;
	}

	public static implicit operator EffectPositioning(Actor attachTo)
	{
		return new EffectPositioning(attachTo);
	}

	public static implicit operator EffectPositioning(Vector3 pos)
	{
		return new EffectPositioning(pos);
	}
}
