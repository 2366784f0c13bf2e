/*
 * Simulates a fixed array of 4096 drop slots that fall onto random raycast targets in a 256-unit
 * square and then splash. Each Tick first runs the base strength update. It then seeds idle slots
 * at a rate set by strength and advances the slots that are active. A slot's timeLeft counts down
 * through a falling phase and then a splash phase. GameObjects exist only for drops near and in
 * front of the camera. Released objects go to static per-type pools shared by every event of that
 * type. Subclasses react to landings through DropLanded.
 */
using System.Collections.Generic;
using UnityEngine;

public class PrecipitationWeatherEvent : WeatherEvent
{
	public PrecipitationWeatherEvent(PrecipitationWeatherEventType type) : base(type)
	{
	}

	public PrecipitationWeatherEvent(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// Called once per drop when its fall ends, with the raycast target and the actor hit, which
    /// may be null; the base version does nothing.
    /// </summary>
    public virtual void DropLanded(Vector3 pos, Actor actor)
    {
    }

	public void AddDrop(GameObject dropGO)
    {
		this.dropGOs.Add(dropGO);
    }
	/// <summary>
	/// Moves the object from this event's active list into the shared pool for its type, so any
	/// event of that type can reuse it.
	/// </summary>
	public void RemoveDrop(GameObject dropGO)
    {
		this.dropGOs.Remove(dropGO);
		if(!recycleDrops.TryGetValue(precipType, out List<GameObject> gos))
        {
			gos = new List<GameObject>();
			recycleDrops[precipType] = gos;
        }
		gos.Add(dropGO);

		// For some reason, hiding the object does not cause the particle system to stop emitting, whereas moving it far away does.
		dropGO.transform.position = new Vector3(10000, 10000, 10000);
	}

	public void AddSplash(GameObject splashGO)
    {
		this.splashGOs.Add(splashGO);
    }
	public void RemoveSplash(GameObject splashGO)
    {
		this.splashGOs.Remove(splashGO);
		if(!recycleSplashes.TryGetValue(precipType, out List<GameObject> gos))
		{
			gos = new List<GameObject>();
			recycleSplashes[precipType] = gos;
		}
		gos.Add(splashGO);

		// For some reason, hiding the object does not cause the particle system to stop emitting, whereas moving it far away does.
		splashGO.transform.position = new Vector3(10000, 10000, 10000);
	}

	/// <summary>
	/// Walks backwards because RemoveDrop and RemoveSplash delete from the lists being walked.
	/// Every slot is then cleared so that none still points at a pooled object.
	/// </summary>
	protected override void Destroyed()
    {
		for(int i = dropGOs.Count - 1; i >= 0; i--)
        {
			RemoveDrop(dropGOs[i]);
        }
		for(int i = splashGOs.Count - 1; i >= 0; i--)
		{
			RemoveSplash(splashGOs[i]);
		}

		for(int i = 0; i < DropCount; i++)
        {
			drops[i].timeLeft = 0;
			drops[i].gameObject = null;
        }

		base.Destroyed();
    }

	/// <summary>
	/// Height above the target is (timeLeft - splashTime) * dropSpeed. For example, timeLeft 0.75,
	/// splashTime 0.25 and speed 40 give 20 units. Pooled objects are taken from the front of the
	/// list first; a new object is parented under a per-type holder that is created once.
	/// </summary>
	private GameObject SpawnDrop(ref PrecipitationDrop drop)
    {
		Vector3 pos = drop.target;
		pos.y += (drop.timeLeft - precipType.splashTime) * precipType.dropSpeed;

		GameObject go = null;
		if(recycleDrops.TryGetValue(precipType, out List<GameObject> gos) && gos.Count > 0)
        {
			go = gos[0].gameObject;
			gos.RemoveAt(0);

			go.transform.position = pos;
			AddDrop(go);
			return go;
        }

		GameObject parent;
		if(!parents.TryGetValue(precipType, out parent))
		{
			parent = new GameObject(precipType.id);
			parent.transform.parent = ManagerBehavior.Instance.transform;
			parents[precipType] = parent;
		}

		go = GameObject.Instantiate(precipType.dropPrefab);
		go.transform.position = pos;
		go.transform.parent = parent.transform;

		AddDrop(go);
		return go;
	}

	private GameObject SpawnSplash(ref PrecipitationDrop drop)
	{
		Vector3 pos = drop.target;

		GameObject go = null;
		if(recycleSplashes.TryGetValue(precipType, out List<GameObject> gos) && gos.Count > 0)
		{
			go = gos[0].gameObject;
			gos.RemoveAt(0);

			go.transform.position = pos;
			AddSplash(go);
			return go;
		}

		GameObject parent;
		if(!parents.TryGetValue(precipType, out parent))
		{
			parent = new GameObject(precipType.id);
			parent.transform.parent = ManagerBehavior.Instance.transform;
			parents[precipType] = parent;
		}

		go = GameObject.Instantiate(precipType.splashPrefab);
		go.transform.position = pos;
		// Splashes start at zero scale; Tick grows and shrinks them through the splash phase.
		go.transform.localScale = Vector3.zero;
		go.transform.parent = parent.transform;

		AddSplash(go);
		return go;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if(destroyed == true)
        {
			return;
        }

		Camera cam = CameraController.Instance.camera;
		// Sets how many idle slots may start this tick: floor(strength * dt * 4096), capped at
		// 200. For example, strength 0.5 and dt 0.02 give 40.
		int dropToStart = Mathf.Min(OctoberMath.FloorToInt(strength * dt * DropCount), 200);
		for(int i = 0; i < DropCount; i++)
        {
			ref PrecipitationDrop drop = ref drops[i];
			if(drop.timeLeft <= 0)
            {
				if(dropToStart >= 0)
                {
					dropToStart--;
					drop.target = new Vector3(Mathf.Lerp(-128.0f, 128.99f, UnityEngine.Random.value), 
						-16.0f, 
						Mathf.Lerp(-128.0f, 128.99f, UnityEngine.Random.value));

					// The raycast result replaces y. A result still at -16 leaves timeLeft unset,
					// so the slot stays idle and is retried on a later tick.
					drop.target.y = Manager<WeatherManager>.Instance.PrecipitationRaycast(drop.target, out drop.targetActor);
					if(drop.target.y > -16.0f)
					{
						// The drop falls for the random height divided by dropSpeed, then splashes
						// for splashTime. At speed 40, a height of 20 gives 0.5 s of fall.
						drop.timeLeft = precipType.splashTime + OctoberMath.DistributedRandom(10.0f, 30.0f, 2.0f) / precipType.dropSpeed;
					}
                }
            }
			else if(drop.timeLeft > precipType.splashTime)
            {
				drop.timeLeft -= dt;
				// The fall just ended: the drop object is released and the landing reported. With
				// no splash prefab, the slot goes idle at once instead of splashing.
				if(drop.timeLeft <= precipType.splashTime)
                {
					if(drop.gameObject != null)
                    {
						RemoveDrop(drop.gameObject);
						drop.gameObject = null;
                    }

					DropLanded(drop.target, drop.targetActor);
					if(precipType.splashPrefab == null)
                    {
						drop.timeLeft = 0;
                    }
				}
				else
                {
					Vector3 pos = drop.target;
					// The extra 0.025 s draws the drop slightly further along its fall, which is 1
					// unit lower at the default speed of 40.
					pos.y += (drop.timeLeft - precipType.splashTime - 0.025f) * precipType.dropSpeed;

					Vector3 delta = pos - cam.transform.position;
					// Objects exist only within 50 units and in front of the camera (positive dot
					// product); others are returned to the pool, which keeps the object count low.
					if(Vector3.Dot(cam.transform.forward, delta) > 0 && delta.magnitude < 50.0f)
					{
						if(drop.gameObject == null)
						{
							drop.gameObject = SpawnDrop(ref drop);
						}
						else
						{
							drop.gameObject.transform.position = pos;
						}
					}
					else if(drop.gameObject)
					{
						RemoveDrop(drop.gameObject);
						drop.gameObject = null;
					}
				}
            }
			else
            {
				drop.timeLeft -= dt;

				if(drop.timeLeft <= 0)
                {
					if(drop.gameObject != null)
					{
						RemoveSplash(drop.gameObject);
						drop.gameObject = null;
					}
				}
				else
                {
					Vector3 delta = drop.target - cam.transform.position;
					if(Vector3.Dot(cam.transform.forward, delta) > 0 && delta.magnitude < 50.0f)
					{
						if(drop.gameObject == null)
						{
							drop.gameObject = SpawnSplash(ref drop);
						}

						// The weight runs from 0 to 1 over the splash. Width grows as sin(w·π/2)
						// while height rises and falls as sin(w·π), so at w = 0.5 the scale is
						// about (0.71, 1, 0.71).
						float weight = (precipType.splashTime - drop.timeLeft) * (1.0f / precipType.splashTime);
						drop.gameObject.transform.localScale = new Vector3(Mathf.Sin((weight * Mathf.PI) / 2.0f), Mathf.Sin(weight * Mathf.PI), Mathf.Sin((weight * Mathf.PI) / 2.0f));
					}
					else if(drop.gameObject)
					{
						RemoveSplash(drop.gameObject);
						drop.gameObject = null;
					}
				}
            }
        }
    }

	public PrecipitationWeatherEventType precipType => type as PrecipitationWeatherEventType;

	/// <summary>
	/// A slot with timeLeft &lt;= 0 is idle. Above splashTime it is falling, and between 0 and
	/// splashTime it is splashing.
	/// </summary>
	private struct PrecipitationDrop
    {
		public float timeLeft;
		public Vector3 target;
		public GameObject gameObject;
		public Actor targetActor;
	}

	/// <summary>
	/// Static, so holders and pools outlive any one event and are shared by all events with the
	/// same type.
	/// </summary>
	private static Dictionary<PrecipitationWeatherEventType, GameObject> parents = new Dictionary<PrecipitationWeatherEventType, GameObject>();
	private static Dictionary<PrecipitationWeatherEventType, List<GameObject>> recycleDrops = new Dictionary<PrecipitationWeatherEventType, List<GameObject>>();
	private static Dictionary<PrecipitationWeatherEventType, List<GameObject>> recycleSplashes = new Dictionary<PrecipitationWeatherEventType, List<GameObject>>();

	private PrecipitationDrop[] drops = new PrecipitationDrop[DropCount];
	private List<GameObject> dropGOs = new List<GameObject>();
	private List<GameObject> splashGOs = new List<GameObject>();

	private const int DropCount = 4096;
}
