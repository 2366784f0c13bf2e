/*
 * Drives the scene object for a breach. It loops ambient audio, shows the closed, open and portal
 * child objects to match the actor's open flag, and animates the portal's scale. Opening goes
 * through DelayedOpen, which bounces the portal from 0 to 2 on realtime and calls UpdateState
 * partway through. While the breach is open and no animation is running, Update moves portalScale
 * a little each frame toward a target built from pending spawns and sealing progress. Every
 * SetPortalScale call also repositions the actors attached to the breach, so they stay in step
 * with the scale.
 */
using UnityEngine;

public class BreachBehavior : ActorBehavior
{
    /// <summary>
    /// Null when the assigned actor is not a BreachActor; Start, SetActor and Update skip their
    /// work in that case.
    /// </summary>
    public BreachActor breach => actor as BreachActor;
    /// <summary>
    /// Written only through SetPortalScale; Update compares its target against this value to choose
    /// whether to grow or shrink.
    /// </summary>
    public float portalScale { get; private set; }

    public void Start()
    {
        if (breach != null)
        {
            // An open breach loops the breach sound and a closed one the carbuncle sound, both
            // under the key "loop", which DelayedOpen also uses.
            PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle(breach.open ? "BreachLoop" : "CarbuncleLoop"), "loop", true, 1f);

            // A breach that is already open and not animating snaps straight to full scale 2
            // instead of bouncing in.
            if (breach.open && !IsAnimating())
                SetPortalScale(2f);
        }
    }

    public void SetScale(Vector3 scale)
    {
        transform.localScale = scale;
    }

    public void PlaySettleAudio()
    {
        Manager<AudioManager>.Instance.PlayOneShot(transform.position, Manager<AudioManager>.Instance.@global.GetHandle("StonePropSettle"), 1f, 1f);
    }

    /// <summary>
    /// Squashes to 1 - strength at once, then bounces back to unit scale over a random 0.125 to 0.5
    /// seconds. Example: strength 0.5 and duration 0.3 start at scale 0.5, play the settle sound at
    /// start + 0.15 and reach scale 1 at start + 0.3.
    /// </summary>
    public void Jostle(float strength = 0.5f)
    {
        SetScale(Vector3.one * (1f - strength));
        
        // Starting at the end of the queued realtime animations makes a repeated jostle begin
        // after the earlier ones finish.
        var start = EndOfRealtimeAnims();
        var duration = 0.125f + Random.value * 0.375f;
        AnimateRealtimeAction(PlaySettleAudio, start + duration * 0.5f);
        AnimateRealtimeVector(SetScale, start, start + duration, Vector3.one * (1f - strength), Vector3.one, EasingFunction.Ease.EaseOutBounce);
    }

    public void DelayedOpen()
    {
        PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle("BreachLoop"), "loop", true, 1f);

        // The scale bounces from 0 to 2 over 0.5 s, and UpdateState runs at 0.25 s, so the child
        // objects switch to the open set while the portal is still growing.
        AnimateRealtimeFloat(SetPortalScale, Time.realtimeSinceStartup, Time.realtimeSinceStartup + 0.5f, 0f, 2f, EasingFunction.Ease.EaseOutBounce);
        AnimateRealtimeAction(UpdateState, Time.realtimeSinceStartup + 0.25f);
    }

    public void SetPortalScale(float scale)
    {
        portalScale = scale;

        // The portal child is optional; the scale is stored and attached actors are refreshed even
        // when it is absent.
        if (GetChildTransform("PortalRoot", out var portalRoot))
            portalRoot.transform.localScale = Vector3.one * scale;

        foreach (var attached in breach.attached)
            attached.UpdatePosRotFromAttachedTo();
    }

    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);

        // The material name picks a shader from the manager's shader table; any other name keeps
        // whatever the base set up.
        switch (mat.name)
        {
        case "Center":
            mat.shader = ManagerBehavior.Instance.unityShaders["BreachCenter"];
            break;

        case "Artifact":
            mat.shader = ManagerBehavior.Instance.unityShaders["BreachGem"];
            break;
        }
    }

    public override void SetActor(Actor actor)
    {
        base.SetActor(actor);
        
        // Syncs child visibility as soon as a breach actor is assigned.
        if (breach != null)
            UpdateState();
    }

    public override bool IncludeInOutline(Renderer renderer)
    {
        // Only renderers that are enabled and active in the hierarchy are outlined, so the
        // inactive closed or open variant drops out of the outline.
        if (renderer.gameObject.activeInHierarchy && renderer.enabled)
            return true;
        else
            return false;
    }

    public void UpdateState()
    {
        if (transform.FindInChildren("Closed") is Transform open)
            open.gameObject.SetActive(!breach.open);

        if (transform.FindInChildren("Open") is Transform closed)
            closed.gameObject.SetActive(breach.open);

        if (transform.FindInChildren("Portal") is Transform portal)
        {
            portal.gameObject.SetActive(breach.open);

            // The portal is set to cast shadows only; LayerShown sets the same mode again after
            // the base layer handling.
            if (portal.GetComponent<Renderer>() is Renderer renderer)
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        }
    }

    public override void LayerShown()
    {
        base.LayerShown();

        if (transform.FindInChildren("Portal") is Transform portal && portal.GetComponent<Renderer>() is Renderer portalRenderer)
            portalRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
    }

    public void Update()
    {
        if (breach != null && breach.open && !IsAnimating())
        {
            // HACK: The portal will grow a little before spawns actually pop in and then shrink
            //       towards its 'natural' scale as they ramp up, until the first spawn arrives.
            //       This is a very scuffed and temporary approximation of this.
            var minScale = 2f;

            // Each pending spawn raises the target by a third of its character scale, clamped
            // between 1.33 times that scale and 4. Example: two spawns of scale 1 take the target
            // 2 → 2.33 → 2.66, and one spawn of scale 2 takes it 2 → 2.66.
            foreach (var spawn in breach.spawns)
            {
                var t = (float)(spawn.at - Manager<TimeManager>.Instance.seconds);

                minScale = Mathf.Clamp(minScale + spawn.character.type.scale * 0.33f, spawn.character.type.scale * 1.33f, 4f);
            }

            // While sealing, the target is 1 when cooldown progress is 0 and reaches the
            // spawn-based target when progress is 1.
            if (breach.sealing != null)
                minScale = Mathf.Lerp(1f, minScale, breach.sealing.activation.CooldownProgress());

            // Shrinking draws its rate from a smaller range than growing; Max and Min stop each
            // step from passing the target.
            if (minScale < portalScale)
                SetPortalScale(Mathf.Max(portalScale - Time.deltaTime * OctoberMath.DistributedRandom(-0.03125f, 0.125f, 2f), minScale));
            else if (minScale > portalScale)
                SetPortalScale(Mathf.Min(portalScale + Time.deltaTime * OctoberMath.DistributedRandom(-0.125f, 0.375f, 2f), minScale));
        }
    }

    /// <summary>
    /// Same effect as calling DelayedOpen directly.
    /// </summary>
    public void Opened()
    {
        DelayedOpen();
    }
}
