/*
 * Gives a scene object its per-actor presentation: the selection hookup, the highlight arrow and
 * shader flag, world and floating UI icons, cached child lookups, one AudioSource per named voice,
 * and a list of realtime-clock animations. A behavior joins ManagerBehavior's animated set when
 * its first realtime animation is added and leaves it when the list empties or the object is
 * destroyed. OnEnable and OnDisable register with and unregister from SelectionManager and show or
 * hide the attached UI. OnDestroy tears the UI down. RefreshUI only reacts to changes in
 * actor.highlighted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ActorBehavior : OctBehavior
{
    /// <summary>
    /// Stays null while no realtime animation is queued. Every path that empties the list sets it
    /// back to null and unregisters from ManagerBehavior, so null means "not animating".
    /// </summary>
    protected List<ActorBehaviorAnimation> realtimeAnims { get; private set; }
    public List<UIFloatingIconBehavior> floatingIcons = null;

    bool wasHighlighted = false;
    public UIWorldArrowBehavior arrow { get; private set; }
    public List<UIWorldIconBehavior> worldIcons = null;
    public List<UIPopupTriggerIconBehavior> triggerIcons = null;

    public Actor actor { get; private set; }
    public Quaternion target;

    Dictionary<string, Transform> cachedChildTransforms = null;
    /// <summary>
    /// -1 marks the height as not yet measured. GetHeight replaces it with a value in unscaled
    /// units.
    /// </summary>
    float height = -1f;
    /// <summary>
    /// Latest end time of the queued realtime animations, pushed further out by
    /// AnimateRealtimeRest. It is reset to 0 whenever the list empties.
    /// </summary>
    float endOfRealtimeAnims = 0f;
    public List<ActorVoice> voices = new List<ActorVoice>();

    public float EndOfRealtimeAnims()
    {
        // Never returns a time in the past. With nothing queued it gives the current realtime.
        return Mathf.Max(Time.realtimeSinceStartup, endOfRealtimeAnims);
    }

    public void AddFloatingIcon(UIFloatingIconBehavior icon)
    {
        if (floatingIcons == null)
            floatingIcons = new List<UIFloatingIconBehavior>();

        floatingIcons.Add(icon);
    }

    public void RemoveFloatingIcon(UIFloatingIconBehavior icon)
    {
        floatingIcons.Remove(icon);
    }

    public float GetHeight()
    {
        // Measures once: the highest renderer top above the pivot, divided by the current y scale.
        // Multiplying back on every call keeps later scale changes right without measuring again.
        // Example: a top 2 units up at scale 2 caches 1, so at scale 3 it returns 3. With no
        // renderers the height is 0.
        if (height == -1f)
        {
            height = 0f;
            foreach (Renderer ren in renderers)
            {
                height = Mathf.Max(height, ren.bounds.center.y - transform.position.y + ren.bounds.extents.y);
            }
            height /= transform.lossyScale.y;
        }

        return height * transform.lossyScale.y;
    }

    public void AddWorldIcon(UIWorldIconBehavior icon)
    {
        if (worldIcons == null)
            worldIcons = new List<UIWorldIconBehavior>();

        worldIcons.Add(icon);
    }

    public void RemoveWorldIcon(UIWorldIconBehavior icon)
    {
        worldIcons.Remove(icon);
    }

    public void AddTriggerIcon(UIPopupTriggerIconBehavior icon)
    {
        if (triggerIcons == null)
            triggerIcons = new List<UIPopupTriggerIconBehavior>();

        triggerIcons.Add(icon);
    }

    public void RemoveTriggerIcon(UIPopupTriggerIconBehavior icon)
    {
        triggerIcons.Remove(icon);
    }

    public virtual void SetActor(Actor actor)
    {
        this.actor = actor;
    }

    public virtual int SelectionPriority
    {
        // Base ranking used for selection. Subclasses override it to compete.
        get { return 0; }
    }

    public bool GetChildTransform(string name, out Transform childTransform)
    {
        // Found children are cached by name. Failed lookups are not cached, so they search again
        // next time.
        if (cachedChildTransforms == null)
            cachedChildTransforms = new Dictionary<string, Transform>();

        Transform childTransformCache;
        if (cachedChildTransforms.TryGetValue(name, out childTransformCache))
        {
            // A destroyed Transform compares equal to null under Unity's equality, so the stale
            // entry is dropped and the hierarchy is searched again.
            if (childTransformCache != null)
            {
                childTransform = childTransformCache;
                return true;
            }
            else
                cachedChildTransforms.Remove(name); //cache fail!
        }

        childTransform = transform.FindInChildren(name);
        if (childTransform != null)
        {
            cachedChildTransforms[name] = childTransform;
        }

        return childTransform != null;
    }

    public virtual Vector3 WorldUIOffset(UIElementBehavior ui)
    {
        // World icons sit halfway up the measured height. Every other UI element is anchored at
        // the pivot.
        if (ui is UIWorldIconBehavior)
            return GetHeight() * 0.5f * Vector3.up;

        return Vector3.zero;
    }

    public virtual void SetPos(Vector3 pos)
    {
        transform.position = pos;
    }

    public virtual void SetRot(Rotator rot)
    {
        transform.rotation = rot;
    }

    protected virtual void OnEnable()
    {
        Manager<SelectionManager>.Instance.AddBehavior(this);
        SetUIActive(true);
    }

    protected virtual void OnDisable()
    {
        SetUIActive(false);

        // The managers are checked for null here, unlike in OnEnable, so disabling still works
        // when they are gone.
        if (Manager<SelectionManager>.Instance != null)
        {
            if (Manager<SelectionManager>.Instance.selected.Contains(this))
                Manager<SelectionManager>.Instance.DeSelect(this);
            Manager<SelectionManager>.Instance.RemoveBehavior(this);
        }

        if (CameraController.Instance != null)
            CameraController.Instance.selectedOverlay.RemoveBehavior(this);
    }

    public void UpdateAnimations()
    {
        // Walks backward so removing finished entries keeps the remaining indices valid. Because
        // the list is sorted with later ends first, the soonest-ending animations are applied
        // first. An entry is applied only once its start has passed, and it is removed after its
        // final apply past its end.
        for (int i = realtimeAnims.Count - 1; i >= 0; --i)
        {
            var anim = realtimeAnims[i];
            if (Time.realtimeSinceStartup > anim.start)
            {
                anim.Apply(Time.realtimeSinceStartup);

                if (Time.realtimeSinceStartup > anim.end)
                    realtimeAnims.Remove(anim);
            }
        }

        // Once the last animation finishes, the behavior leaves ManagerBehavior's animated set.
        // The next AddRealtimeAnimation joins it again.
        if (realtimeAnims.Count == 0)
        {
            realtimeAnims = null;
            endOfRealtimeAnims = 0f;
            ManagerBehavior.Instance.RemoveAnimatedBehavior(this);
        }
    }

    public bool IsAnimating(Delegate forMethod = null)
    {
        if (realtimeAnims != null)
            for (int i = realtimeAnims.Count - 1; i >= 0; --i)
            {
                var anim = realtimeAnims[i];
                // A null delegate matches any animation, so IsAnimating() asks whether anything is
                // queued at all.
                if (forMethod == null || anim.method == forMethod)
                    return true;
            }

        return false;
    }

    public void StopAnimations(Delegate forMethod = null)
    {
        if (realtimeAnims != null)
        {
            // The step clamps the index to the current list size in case the list shrank by more
            // than one entry during the pass.
            for (int i = realtimeAnims.Count - 1; i >= 0; i = Mathf.Min(i - 1, realtimeAnims.Count - 1))
            {
                var anim = realtimeAnims[i];
                if (forMethod == null || anim.method == forMethod)
                {
                    realtimeAnims.Remove(anim);
                }
            }

            if (realtimeAnims.Count == 0)
            {
                realtimeAnims = null;
                endOfRealtimeAnims = 0f;
                ManagerBehavior.Instance.RemoveAnimatedBehavior(this);
            }
        }
    }

    public void SnapAnimations(Delegate forMethod = null)
    {
        if (realtimeAnims != null)
        {
            for (int i = realtimeAnims.Count - 1; i >= 0; i = Mathf.Min(i - 1, realtimeAnims.Count - 1))
            {
                var anim = realtimeAnims[i];
                if (forMethod == null || anim.method == forMethod)
                {
                    // The entry is removed before Snap runs, so whatever Snap does sees the list
                    // without it.
                    realtimeAnims.Remove(anim);
                    anim.Snap();
                }
            }

            if (realtimeAnims.Count == 0)
            {
                realtimeAnims = null;
                endOfRealtimeAnims = 0f;
                ManagerBehavior.Instance.RemoveAnimatedBehavior(this);
            }
        }
    }

    protected virtual void OnDestroy()
    {
        // Only a behavior that still has queued animations is in the animated set, so only then
        // does it need removing.
        if (realtimeAnims != null)
            ManagerBehavior.Instance.RemoveAnimatedBehavior(this);

        DestroyUI();
    }

    public string FindClosestBone(Vector3 pos)
    {
        float currDist = float.MaxValue;
        string currBone = null;

        // Uses the first SkinnedMeshRenderer in the hierarchy. It returns null if there is none or
        // it has no bones. On equal distance, the earlier bone in the bones array wins.
        var smr = GetComponentInChildren<SkinnedMeshRenderer>();
        if (smr != null)
        {
            foreach (var bone in smr.bones)
            {
                Vector3 offset = pos - bone.position;
                if (offset.magnitude < currDist)
                {
                    currBone = bone.name;
                    currDist = offset.magnitude;
                }
            }
        }

        return currBone;
    }

    public override void LayerHidden()
    {
        base.LayerHidden();

        // A hidden layer must not leave this object selected.
        if (Manager<SelectionManager>.Instance.selected.Contains(this))
            Manager<SelectionManager>.Instance.DeSelect(this);
    }

    public override ActorBehavior Select()
    {
        return this;
    }

    public override bool CanSelect(Collider collider)
    {
        // Objects without an actor can never be selected.
        return base.CanSelect(collider) && actor != null;
    }

    public virtual void Selected()
    {
    }

    public virtual void Deselected()
    {
    }

    public virtual void RefreshUI()
    {
        if (actor != null)
        {
            if (actor.highlighted)
            {
                // wasHighlighted makes both branches run only on a change of state. Repeated calls
                // do no work until actor.highlighted flips.
                if (!wasHighlighted)
                {
                    wasHighlighted = true;
                    if (arrow == null)
                    {
                        // The arrow starts in step with the object's active state. SetUIActive
                        // keeps it in step afterwards.
                        arrow = Manager<UIManager>.Instance.AddWorldArrow(this);
                        arrow.SetActive(gameObject.activeInHierarchy);
                    }

                    foreach (var ren in renderers)
                    {
                        // The flag goes through per-renderer property blocks from GetMatProps
                        // rather than through the shared material.
                        var props = GetMatProps(ren);
                        props.SetFloat("_Highlight", 1f);
                        ren.SetPropertyBlock(props);
                    }
                }
            }
            else
            {
                if (wasHighlighted)
                {
                    wasHighlighted = false;
                    if (arrow != null)
                    {
                        GameObject.Destroy(arrow.gameObject);
                        arrow = null;
                    }

                    foreach (var ren in renderers)
                    {
                        var props = GetMatProps(ren);
                        props.SetFloat("_Highlight", 0f);
                        ren.SetPropertyBlock(props);
                    }
                }
            }
        }
    }

    protected virtual void SetUIActive(bool active)
    {
        if (arrow != null)
            arrow.SetActive(active);

        if (floatingIcons != null)
        {
            // Iterates backward so that entries whose UI was destroyed elsewhere can be pruned in
            // place while the rest are shown or hidden.
            for (int i = floatingIcons.Count - 1; i >= 0; --i)
            {
                if (floatingIcons[i] != null) floatingIcons[i].SetActive(active);
                else floatingIcons.RemoveAt(i);
            }
        }

        if (worldIcons != null)
        {
            for (int i = worldIcons.Count - 1; i >= 0; --i)
            {
                if (worldIcons[i] != null) worldIcons[i].SetActive(active);
                else worldIcons.RemoveAt(i);
            }
        }

        if (triggerIcons != null)
        {
            for (int i = triggerIcons.Count - 1; i >= 0; --i)
            {
                if (triggerIcons[i] != null) triggerIcons[i].SetActive(active);
                else triggerIcons.RemoveAt(i);
            }
        }
    }

    protected virtual void DestroyUI()
    {
        if (arrow != null)
        {
            GameObject.Destroy(arrow.gameObject);
            arrow = null;
        }

        if (floatingIcons != null)
        {
            for (int i = floatingIcons.Count - 1; i >= 0; --i)
            {
                GameObject.Destroy(floatingIcons[i].gameObject);
            }
        }

        if (worldIcons != null)
        {
            for (int i = worldIcons.Count - 1; i >= 0; --i)
            {
                // Entries that are already null or have no GameObject are taken out of the list.
                // Live ones are destroyed through their GameObject.
                if (worldIcons[i] != null)
                {
                    if (worldIcons[i].gameObject != null)
                        GameObject.Destroy(worldIcons[i].gameObject);
                    else
                        RemoveWorldIcon(worldIcons[i]);
                }
                else
                    RemoveWorldIcon(worldIcons[i]);
            }
        }

        if (triggerIcons != null)
        {
            for (int i = triggerIcons.Count - 1; i >= 0; --i)
            {
                if (triggerIcons[i] != null)
                {
                    if (triggerIcons[i].gameObject != null)
                        GameObject.Destroy(triggerIcons[i].gameObject);
                    else
                        RemoveTriggerIcon(triggerIcons[i]);
                }
                else
                    RemoveTriggerIcon(triggerIcons[i]);
            }
        }
    }

    public virtual void AnimationChanged()
    {
    }

    public void PlayAudio(IAudioHandle audio, string voice, bool loop = false, float volume=1f)
    {
        if (audio == null)
            return;

        // Returns silently if there is no handle, no resolved path or no clip. Played and Free are
        // called on the path after the clip is taken, and the clip reference is kept for playback
        // below.
        var path = audio.Resolve();
        if (path == null)
            return;

        if (path.GetClip() == null)
            return;

        var octClip = path.GetClip();
        path.Played();
        path.Free();

        // The requested volume is scaled by the clip's own volume, for example 0.5 requested × 0.8
        // clip = 0.4.
        volume *= octClip.volume;

        AudioSource source = null;
        // If several entries share a voice name, the last one found is used.
        foreach (var voiceSource in voices)
        {
            if (voiceSource.voice == voice)
                source = voiceSource.source;
        }

        // Each voice name lazily gets its own AudioSource on this GameObject. It is fully 3D,
        // routed to the SFX mixer group and has no doppler effect.
        if (source == null) //add...
        {
            voices.Add(new ActorVoice()
            {
                source = source = gameObject.AddComponent<AudioSource>(),
                voice = voice
            });

            source.playOnAwake = false;
            source.volume = volume;
            source.outputAudioMixerGroup = ManagerBehavior.Instance.sfxMixerGroup;
            source.dopplerLevel = 0f;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
        }

        // A voice plays one clip at a time. A new request cuts off whatever that voice was
        // playing.
        source.Stop();
        source.clip = octClip.loadedClip;
        source.loop = loop;
        source.volume = volume;
        source.Play();
    }

    public bool IsVoiceActive(string voice)
    {
        foreach (var voiceSource in voices)
        {
            if (voiceSource.voice == voice)
            {
                // Answers for the first entry with this voice name.
                return voiceSource.source.isPlaying;
            }
        }
        return false;
    }

    public void StopVoice(string voice)
    {
        foreach (var voiceSource in voices)
        {
            if (voiceSource.voice == voice)
                voiceSource.source.Stop();
        }
    }

    public void StopAllVoices()
    {
        // Destroys the AudioSource components and forgets them, so the next PlayAudio creates
        // fresh sources.
        for (int i = voices.Count - 1; i >= 0; --i)
        {
            voices[i].source.Stop();
            Destroy(voices[i].source);
        }

        voices.Clear();
    }

    void AddRealtimeAnimation(ActorBehaviorAnimation animation)
    {
        if (realtimeAnims == null)
        {
            realtimeAnims = new List<ActorBehaviorAnimation>();
            // The first queued animation registers the behavior as animated. The paths that empty
            // the list undo this.
            ManagerBehavior.Instance.AddAnimatedBehavior(this);
        }

        realtimeAnims.Add(animation);

        if (animation.end > endOfRealtimeAnims)
            endOfRealtimeAnims = animation.end;

        // The comparer weights the end comparison most, then start, then id. As a result,
        // later-ending animations sit at the front and the soonest-ending ones at the back, where
        // UpdateAnimations starts.
        realtimeAnims.Sort((anim1, anim2) => (anim2.end.CompareTo(anim1.end)) * 3 + (anim2.start.CompareTo(anim1.start)) * 2 + (anim2.id.CompareTo(anim1.id)));
    }

    public void AnimateRealtimeAction(Action action, float at)
    {
        // An action animation fires at a single time, `at`.
        AddRealtimeAnimation(new ActionActorBehaviorAnimation(this, action, at));
    }

    public void AnimateRealtimeVector(Action<Vector3> anim, float start, float end, Vector3 from, Vector3 to, EasingFunction.Ease function)
    {
        AddRealtimeAnimation(new VectorActorBehaviorAnimation(this, anim, start, end, from, to, function));
    }

    public void AnimateRealtimeFloat(Action<float> anim, float start, float end, float from, float to, EasingFunction.Ease function = EasingFunction.Ease.Linear)
    {
        AddRealtimeAnimation(new FloatActorBehaviorAnimation(this, anim, start, end, from, to, function));
    }

    public void AnimateRealtimeRest(float length)
    {
        // Pushes the queue's end time back without adding an animation. Example: end 10, now 12,
        // length 2 gives max(14, 12) = 14. The rest is lost once the list empties and the end
        // resets to 0.
        endOfRealtimeAnims = Mathf.Max(Time.realtimeSinceStartup + length, endOfRealtimeAnims + length);
    }
}
