/*
 * Tracks which named animation track plays on each animation layer of an actor and advances each
 * layer's time every tick. When the actor's behavior has a Unity Animation component, that
 * component is kept in step: track time follows the Unity clip, and play, blend and crossfade
 * requests are issued to it. Each method reads a layer from the list, changes it and writes it
 * back. InitBehavior must run before the Unity side is driven, because it fetches the Animation
 * component and replays each layer at its stored time. blendScale multiplies every blend or
 * crossfade duration.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationFacet : Facet
{
    public float blendScale { get; private set; } = 1.0f;
    public List<AnimationLayer> layers { get; private set; } = new List<AnimationLayer>();

    /// <summary>
    /// Neither field is saved. Both are restored at runtime through SetAnimations and InitBehavior.
    /// </summary>
    [OctSaveIgnoreField] AnimationTracks animations = null;
    [OctSaveIgnoreField] Animation animBeh = null;

    public AnimationFacet(Actor actor, AnimationTracks animations) : base(actor, null)
    {
        this.animations = animations;
        // Layer 0 always exists. PlayAnimation adds higher layers on demand.
        layers.Add(new AnimationLayer());
    }

    public AnimationFacet(OctSaveInitializer initializer) : base(initializer) { }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        for (int i = 0; i < layers.Count; ++i)
        {
            var layer = layers[i];
            if (layer.track != null)
            {
                bool canPlayAhead = true;
                if (animBeh != null)
                {
                    // If the Unity clip is playing, it sets the pace: the track is evaluated over
                    // the time the clip has advanced since the last tick, and the layer adopts the
                    // clip's time. Otherwise the track advances by dt times the layer rate, and
                    // Evaluate returns the new time.
                    var animState = animBeh[layer.anim];
                    if (animState != null)
                    {
                        float animTime = animState.time;
                        if (animState.wrapMode == WrapMode.ClampForever)
                            animTime = Mathf.Min(animState.time, animState.length);

                        float aheadBy = animTime - layer.time;
                        if (aheadBy > 0)
                        {
                            // The modulo folds a looping clip's ever-growing time into one cycle.
                            // Example: length 2 and layer time 5.5 evaluate from 1.5 for aheadBy
                            // seconds.
                            layer.track.Evaluate(actor, layer.time % animState.length, aheadBy);
                            layer.time = animState.time;
                        }

                        canPlayAhead = false;
                    }
                }

                if (canPlayAhead)
                    layer.time = layer.track.Evaluate(actor, layer.time, dt * layer.rate);
                //sometimes evaluating our track will set a new track (think animation controller)
                if (layers[i].track == layer.track)
                    layers[i] = layer;
            }
        }
    }

    public void SetAnimations(AnimationTracks animations)
    {
        this.animations = animations;

        for (int i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            if (layer.anim != null)
            {
                // Tracks are looked up again by name in the new set. A name missing there leaves
                // the layer with a null track.
                layer.track = animations.GetAnimation(layer.anim);
                layers[i] = layer;
            }
        }
    }

    public void SetBlendScale(float blendScale)
    {
        this.blendScale = blendScale;
    }

    //doesn't care about time! Finish when you want, just call PlayAnimation with a different name
    public bool IsAnimationComplete(int layerIndex=0)
    {
        // A layer with no track counts as complete.
        return layers[layerIndex].track == null || layers[layerIndex].time >= layers[layerIndex].track.length;
    }

    //note: doesn't do any looping stuff, this is just really an "is playing" this many percent of an animation, non-looping
    public float AnimationPercent(int layerIndex=0)
    {
        if (layers[layerIndex].track != null)
            return layers[layerIndex].time / layers[layerIndex].track.length;

        return 0f;
    }

    public bool IsPlaying(string name)
    {
        if (actor.behavior != null && animBeh.IsPlaying(name))
            return true;

        return false;
    }

    public bool InWindow(string anim, float minPerc, float maxPerc, float minWeight)
    {
        if (animBeh != null)
        {
            var animState = animBeh[anim];
            // Weight must be strictly above minWeight. Normalized time is tested inclusively
            // against both bounds.
            if (animState != null && animState.weight > minWeight && animState.normalizedTime >= minPerc && animState.normalizedTime <= maxPerc)
                return true;
        }
        return false;
    }

    public virtual void PlayAnimation(string name, float rate = 1f)
    {
        if (animations == null)
            return;

        var anim = animations.GetAnimation(name);
        if (anim == null)
            return;

        // Adds empty layers until the track's layer index exists.
        while (layers.Count <= anim.layer)
            layers.Add(new AnimationLayer());
        var layer = layers[anim.layer];
        string oldAnim = layer.anim;

        // Time restarts when the track changes or is not looping. Replaying the same looping track
        // keeps its time.
        if (layer.track != anim || !layer.track.loop)
        {
            layer.time = 0f;

            //if we're looping the same track...resume playback!
            if (anim.loop && animBeh != null)
            {
                var state = animBeh[name];
                if (state != null && state.weight > 0)
                    layer.time = state.time;
            }
        }

        layer.anim = name;
        layer.track = anim;
        layer.rate = rate;

        if (actor.behavior != null)
        {
            actor.behavior.AnimationChanged();

            if (animBeh != null)
            {
                var animState = animBeh[layer.anim];
                if (animState != null)
                {
                    animState.speed = rate;
                
                    // A clip that already has weight is restarted if non-looping, or crossfaded in
                    // if a different name was on this layer. Replaying the same looping clip
                    // changes nothing on the Unity side.
                    if (animState.weight > 0f)
                    {
                        if (!layer.track.loop)
                        {
                            animBeh.Stop(layer.anim);
                            animBeh.Play(layer.anim);
                        }
                        else if (oldAnim != layer.anim) //crossfade with different anim
                        {
                            animBeh.CrossFade(layer.anim, layer.track.blendTime * blendScale);
                        }

                    }
                    else //playing something else, and this is looping?
                    {
                        // The Unity state is moved to the track's layer, and its mixing transform
                        // is attached only when the layer changes, so the transform is not added
                        // again on every play.
                        if (animState.layer != anim.layer)
                        {
                            animState.layer = anim.layer;

                            Transform mixTransform;
                            if (anim.mixTransform != null && actor.behavior.GetChildTransform(anim.mixTransform, out mixTransform))
                                animState.AddMixingTransform(mixTransform, true);
                        }

                        if (oldAnim == null)
                        {
                            bool usingBlend = false;
                            //should we blend?
                            if (anim.layer != 0 && layer.track.blendTime > 0f)
                            {
                                animState.weight = 0f;
                                animBeh.Blend(layer.anim, 1f, layer.track.blendTime * blendScale);
                                usingBlend = true;
                            }

                            if (!usingBlend)
                                animBeh.Play(layer.anim);
                        }
                        else if (layer.track.blendTime == 0)
                        {
                            animBeh.Play(layer.anim);
                        }
                        else 
                        {
                            // Example: blendTime 0.25 with blendScale 2 crossfades over 0.5
                            // seconds.
                            animBeh.CrossFade(layer.anim, layer.track.blendTime * blendScale);
                        }
                    }
                }
            }
        }

        layers[anim.layer] = layer;
    }

    public void StopAnimation(string name)
    {
        var anim = animations.GetAnimation(name);

        if (anim != null && layers.Count > anim.layer)
        {
            var layer = layers[anim.layer];
            // Only clears the layer if it is still playing this name, so stopping an animation
            // that was already replaced does nothing.
            if (layer.anim == name)
            {
                layer.anim = null;
                layer.track = null;
                layer.time = 0f;

                if (animBeh != null)
                    animBeh.Blend(name, 0f, anim.blendTime * blendScale);

                layers[anim.layer] = layer;
            }
        }
    }

    public virtual void AdjustRate(float rate, int layerIndex=0)
    {
        var layer = layers[layerIndex];
        layer.rate = rate;
        layers[layerIndex] = layer;
        if (actor.behavior != null)
        {
            var animState = animBeh[layer.anim];
            if (animState != null)
                animState.speed = rate;
        }
    }

    public override void InitBehavior(ActorBehavior behavior)
    {
        base.InitBehavior(behavior);

        // Acts only when the given behavior is the actor's current one. A null behavior drops the
        // Animation reference.
        if (actor.behavior == behavior)
        {
            if (behavior != null)
            {
                animBeh = behavior.GetComponent<Animation>();

                foreach (var layer in layers)
                {
                    // Each stored layer is replayed in Unity at its saved time and rate, on the
                    // track's layer with its mixing transform, so a new behavior picks up where
                    // the facet left off.
                    var animState = animBeh[layer.anim];
                    if (animState != null)
                    {
                        animState.speed = layer.rate;

                        if (animState.layer != layer.track.layer)
                        {
                            animState.layer = layer.track.layer;
                            Transform mixTransform;
                            if (layer.track.mixTransform != null && actor.behavior.GetChildTransform(layer.track.mixTransform, out mixTransform))
                                animState.AddMixingTransform(mixTransform, true);
                        }

                        animBeh.Play(layer.anim);
                        animState.time = layer.time;
                    }
                }
            }
            else
                animBeh = null;
        }
    }

    public override void BehaviorActiveChanged(bool active)
    {
        if (active)
        {
            // On activation, each layer's clip is played again from its stored time and rate.
            // Deactivation does nothing here.
            foreach (var layer in layers)
            {
                var animState = animBeh[layer.anim];
                if (animState != null)
                {
                    animState.speed = layer.rate;
                    animBeh.Play(layer.anim);
                    animState.time = layer.time;
                }
            }
        }
    }
}
