/*
 * Timed entry or exit portal attached to an actor. It registers with the PortalManager, which
 * ticks it. After begin passes it plays an open sound and, if visible, starts a looping effect and
 * sound. After end passes, an In portal places the actor on the map and an Out portal removes it,
 * and then the portal destroys itself. In the last 0.25 before end, an Out portal fades the
 * character's opacity down.
 */
using UnityEngine;

public class PortalActor : Actor
{
	public PortalActor(TilePos pos, Actor actor, Type type, float beginIn, float endIn, bool visible = true) : base(pos)
	{
		this.actor = actor;
		this.actor.SetPortal(this);
		
		// Only an actor currently on the map is attached to the portal.
		if (!actor.offMap)
		{
			actor.Attach(this);
		}
		this.type = type;
		this.visible = visible;
		begin = Manager<TimeManager>.Instance.seconds + beginIn;
		// end is clamped to no earlier than begin. For example, beginIn 2 with endIn 1 gives end
		// equal to begin.
		end = TimeStamp.Max(Manager<TimeManager>.Instance.seconds + endIn, begin);

		Manager<PortalManager>.Instance.AddPortal(this);

		audio = new AudioFacet(this);
	}

	public PortalActor(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public Actor actor { get; private set; }

	public Type type { get; private set; }
	
	public TimeStamp begin { get; private set; }
	public TimeStamp end { get; private set; }
	
	public enum Type
	{
		In,
		Out
	}
	
	public bool began { get; private set; }

	public bool visible { get; private set; }

	protected override void Destroyed()
	{
		actor.SetPortal(null);
		// The effect is stopped only if it is not already being destroyed, and the portal drops
		// its reference only in that case. The close sound plays and the manager unregisters the
		// portal either way.
		if (effect != null)
		{
			audio.StopVoice("Loop");
			if (!effect.destroyed && !effect.destroying)
			{
				effect.Stop();
				effect = null;
			}
		}
		Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.global.GetHandle("PortalClose"));
		Manager<PortalManager>.Instance.RemovePortal(this);
		base.Destroyed();
	}
	
	public override string GetName()
	{
		return "Portal";
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);
		visitor.VisitSingleTextProperty("Remaining", Manager<TimeManager>.Instance.TimeUntil(end));
	}

	public EffectActor effect { get; private set; }

	public override bool SnapToSurface
	{
		get
		{
			return true;
		}
	}

	public override float SurfaceOffset
	{
		get
		{
			return 0.1f;
		}
	}

	public override float SurfaceUpStrength
	{
		get
		{
			return 0f;
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (Manager<TimeManager>.Instance.seconds > begin)
		{
			// The began flag makes the open sound and effect happen once, on the first tick
			// strictly after begin.
			if (!began)
			{
				began = true;
				Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.global.GetHandle("PortalOpen"));
				if (visible)
				{
					if (effect == null)
					{
						effect = new EffectActor(Manager<EffectsManager>.Instance.GetEffectTypeByName(type == Type.In ? "PortalIn" : "PortalOut"), this);
						audio.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("PortalLoop"), "Loop", true);
					}
				}
			}
			if (Manager<TimeManager>.Instance.seconds > end)
			{
				if (type == Type.In)
				{
					if (effect != null)
					{
						effect.Stop();
					}
					// Placement is first tried exactly at pos and then within a range of 3.
					if (!actor.TryPlaceOnMap(pos, 0f))
					{
						actor.TryPlaceOnMap(pos, 3f);
					}
					if (actor is Character character && character.charBeh != null)
					{
						character.charBeh.FadeIn(0.5f);
					}
				}
				else
				{
					if (effect != null)
					{
						effect.Stop();
					}
					if (actor is Character character)
					{
						// A character with no pawn is destroyed outright; one with a pawn is only
						// taken off the map.
						if (character.pawn == null)
						{
							character.Destroy();
						}
						else
						{
							character.SetOffMap();
						}
					}
					else
					{
						actor.SetOffMap();
					}
				}
				Destroy();
			}
			else if (Manager<TimeManager>.Instance.seconds > end - 0.25f && type == Type.Out)
			{
				if (actor is Character character && character.charBeh != null)
				{
					// Opacity is the remaining time over 0.25. For example, 0.1 remaining gives
					// 0.4, falling toward 0 at end.
					character.charBeh.SetOpacityOverride((float)(end - Manager<TimeManager>.Instance.seconds) / 0.25f);
				}
			}
		}
	}
}
