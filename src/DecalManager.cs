/*
 * Owns every decal actor and pools both DecalActor objects and DecalBehavior GameObjects.
 * AllocActor reuses or creates an actor and runs Setup, which calls AddActor. AddActor lists
 * expiring decals in fading, and RefreshBehavior gives nearby visible actors a pooled behavior.
 * Each Tick advances fading decals and recycles expired ones, then refreshes randomly sampled
 * actors so behaviors follow the camera over time. The pools and the fading list are not saved,
 * and PostLoad rebuilds fading from the saved actors.
 */
using UnityEngine;
using System.Collections.Generic;

public class DecalManager : Manager<DecalManager>
{
    /// <summary>
    /// Subset of actors whose lifetime is non-zero; Tick walks only these for fade and expiry.
    /// </summary>
    [OctSaveIgnoreField]
    private List<DecalActor> fading = new List<DecalActor>();

    private List<DecalActor> actors = new List<DecalActor>();

    /// <summary>
    /// Recycled actors awaiting reuse; AllocActor takes from index 0.
    /// </summary>
    [OctSaveIgnoreField]
    private List<DecalActor> actorPool = new List<DecalActor>();

    public List<DecalType> types = new List<DecalType>();

    private int tickIter;

    public List<DecalBehavior> behaviors = new List<DecalBehavior>();

    [OctSaveIgnoreField]
    private List<DecalBehavior> behaviorPool = new List<DecalBehavior>();

    public void AddActor(DecalActor actor)
    {
        this.actors.Add(actor);
        if (!actor.lifetime.IsZero())
        {
            this.fading.Add(actor);
        }
        this.RefreshBehavior(actor);
    }

    public void RemoveActor(DecalActor actor)
    {
        this.fading.Remove(actor);
        this.actors.Remove(actor);
    }

    public DecalActor AllocActor(Vector3 pos, Rotator rot, float scale, DecalType type, Color color, float lifetime)
    {
        DecalActor decalActor = null;
        if (this.actorPool.Count > 0)
        {
            decalActor = this.actorPool[0];
            this.actorPool.RemoveAt(0);
        }
        else
        {
            decalActor = new DecalActor();
        }
        decalActor.Setup(pos, rot, scale, type, color, lifetime);
        return decalActor;
    }

    public void RecycleActor(DecalActor actor)
    {
        this.actorPool.Add(actor);
    }

    public void AddType(DecalType type)
    {
        this.types.Add(type);
    }

    public DecalType GetType(string id)
    {
        foreach (var type in this.types)
        {
            if (type.id == id)
            {
                return type;
            }
        }
        return null;
    }

    public void AddBehavior(DecalBehavior behavior)
    {
        this.behaviors.Add(behavior);
    }

    public void RemoveBehavior(DecalBehavior behavior)
    {
        this.behaviors.Remove(behavior);
    }

    /// <summary>
    /// Takes a pooled behavior or instantiates the decal prefab under the manager root. X and Z
    /// scale are the type scale times the actor scale, with Y at 1, so 2 and 0.5 give (1, 1, 1). It
    /// is activated last because pooled behaviors were deactivated.
    /// </summary>
    public DecalBehavior AllocBehavior(DecalActor actor)
    {
        DecalBehavior decalBehavior = null;
        if (this.behaviorPool.Count > 0)
        {
            decalBehavior = this.behaviorPool[0];
            this.behaviorPool.RemoveAt(0);
        }
        else
        {
            decalBehavior = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[57]).GetComponent<DecalBehavior>();
            decalBehavior.transform.SetParent(ManagerBehavior.Instance.transform);
        }
        decalBehavior.transform.position = actor.pos;
        decalBehavior.transform.localRotation = actor.rot;
        decalBehavior.transform.localScale = new Vector3(actor.type.scale * actor.scale, 1f, actor.type.scale * actor.scale);
        actor.SetBehavior(decalBehavior);
        decalBehavior.GetComponent<Knife.DeferredDecals.Decal>().DecalMaterial = actor.type.material;
        decalBehavior.gameObject.SetActive(true);
        return decalBehavior;
    }

    /// <summary>
    /// Deactivates the behavior and pools it; callers also detach it from its actor with
    /// SetBehavior(null).
    /// </summary>
    public void RecycleBehavior(DecalBehavior behavior)
    {
        behavior.gameObject.SetActive(false);
        this.behaviorPool.Add(behavior);
    }

    /// <summary>
    /// Builds every registered type's materials before any behavior reads type.material.
    /// </summary>
    public override void BeginInitialization()
    {
        base.BeginInitialization();
        foreach (DecalType type in this.types)
        {
            type.PostInit();
        }
    }

    /// <summary>
    /// Destroys live actors, then pooled ones, and clears all three actor lists.
    /// </summary>
    public override void ResetGame()
    {
        for (int i = this.actors.Count - 1; i >= 0; i--)
        {
            this.actors[i].Destroy();
        }
        this.actors.Clear();
        this.fading.Clear();
        for (int j = this.actorPool.Count - 1; j >= 0; j--)
        {
            this.actorPool[j].Destroy();
        }
        this.actorPool.Clear();
        base.ResetGame();
    }

    /// <summary>
    /// The decal system object is shown only while the "Footsteps" prop layer is visible.
    /// </summary>
    public override void PostLoad()
    {
        base.PostLoad();
        CameraController.Instance.decalSystem.gameObject.SetActive(Manager<PropManager>.Instance.IsVisible("Footsteps"));
        foreach (DecalActor decalActor in this.actors)
        {
            if (!decalActor.lifetime.IsZero())
            {
                this.fading.Add(decalActor);
            }
        }
        this.RefreshVisible();
    }

    public override void LevelChanged()
    {
        base.LevelChanged();
        this.RefreshVisible();
    }

    /// <summary>
    /// Runs from the end because Recycle removes the entry from fading. Expiry is checked after
    /// that tick's fade update. Then up to 250 random picks, with replacement and never more than
    /// the actor count, are refreshed.
    /// </summary>
    public override void Tick(float dt)
    {
        base.Tick(dt);
        for (int i = this.fading.Count - 1; i >= 0; i--)
        {
            this.fading[i].Tick();
            if ((double)Manager<TimeManager>.Instance.seconds > (double)this.fading[i].lifetime)
            {
                this.fading[i].Recycle();
            }
        }
        for (int j = 0; j < 250 && j < this.actors.Count; j++)
        {
            this.RefreshBehavior(this.actors[UnityEngine.Random.Range(0, this.actors.Count)]);
        }
    }

    public void RefreshVisible()
    {
        foreach (DecalActor decalActor in this.actors)
        {
            this.RefreshBehavior(decalActor);
        }
    }

    /// <summary>
    /// Range check with hysteresis: an actor gains a behavior within 25 units of the camera and
    /// keeps it until beyond 30, so at 27 units it keeps whatever it has. On a hidden layer the
    /// behavior is only deactivated, and none is allocated. When a movement-blocking prop sits on
    /// the tile, the material without normals is used. Out of range, the behavior is recycled and
    /// detached.
    /// </summary>
    public void RefreshBehavior(DecalActor actor)
    {
        if ((CameraManager.Instance.pos - actor.pos).magnitude < ((actor.behavior != null) ? 30f : 25f))
        {
            if (Manager<PropManager>.Instance.LayerHidden(actor.tilePos))
            {
                if (actor.behavior != null)
                {
                    actor.behavior.gameObject.SetActive(false);
                    return;
                }
            }
            else
            {
                if (actor.behavior == null)
                {
                    this.AllocBehavior(actor);
                }
                else if (!actor.behavior.gameObject.activeSelf)
                {
                    actor.behavior.gameObject.SetActive(true);
                }
                if (Manager<PathingManager>.Instance.GetProp(null, actor.tilePos, BlockingQuery.Movement, true, true, true) != null)
                {
                    actor.decalBeh.decal.DecalMaterial = actor.type.noNormalsMaterial;
                    return;
                }
                actor.decalBeh.decal.DecalMaterial = actor.type.material;
                return;
            }
        }
        else if (actor.behavior != null)
        {
            this.RecycleBehavior(actor.decalBeh);
            actor.SetBehavior(null);
        }
    }
}
