/*
 * Drives how a prop actor looks in the world: placement sliding, build-progress rendering,
 * blueprint visibility and demolition. ApplyBuildProgress is the main refresh. It fills each
 * renderer's property block through UpdatePropMats and SetInstancedMatProperties, sets the layer,
 * and registers the behavior with PropManager as a detailed blueprint, an instanced blueprint or
 * neither. SlidePos and SlideYaw add the behavior to PropManager's sliding set; UpdateSliding then
 * steps it toward its targets and removes it once both slides end. The demolished reference is
 * shared state: it hides blueprints during the grace period and is destroyed together with this
 * object.
 */
using System;
using UnityEngine;

public abstract class PropBaseBehavior : ActorBehavior
{
    // Interaction point shown while previewing.
    public GameObject interactionPoint;

    /// <summary>
    /// This is null when the actor is not a PropActor, so most members below check prop before
    /// using it.
    /// </summary>
    public virtual PropActor prop
    {
        get
        {
            return actor as PropActor;
        }
    }

    /// <summary>
    /// Returns the prop this one is a new placement for, if there is one, and otherwise the prop
    /// itself. That way a placement proxy draws the burn, health and colors of the real prop.
    /// </summary>
    public virtual PropActor concreteProp
    {
        get
        {
            if ( prop != null )
            {
                if ( prop.newPlacementFor != null )
                {
                    return prop.newPlacementFor;
                }
                else
                {
                    return prop;
                }
            }
            return null;
        }
    }

    // Just demolished.
    public DemolishedPropBehavior demolished { get; protected set; }

    public void SetDemolished(DemolishedPropBehavior demolished)
    {
        this.demolished = demolished;
    }

    // Placement help.
    public bool slidingPos { get; private set; }
    /// <summary>
    /// SetPos, SetRot and the short branch of SlidePos also write the targets when nothing slides,
    /// so these hold the last requested pose.
    /// </summary>
    public Vector3 slidingPosTo { get; private set; }
    /// <summary>
    /// Each slide starts at 16 and loses 64 per unscaled second while it runs; UpdateSliding keeps
    /// a floor of 1.
    /// </summary>
    public float slidingPosSpeed { get; private set; }
    public bool slidingYaw { get; private set; }
    public float slidingYawTo { get; private set; }
    public float slidingYawSpeed { get; private set; }

    /// <summary>
    /// Plays nothing when there is no prop or its type has no settle handle; Jostle schedules it
    /// halfway through the bounce.
    /// </summary>
    public void PlaySettleAudio()
    {
        if ( prop != null && prop.type.settleAudioHandle != null )
        {
            Manager<AudioManager>.Instance.PlayOneShot( transform.position, Manager<AudioManager>.Instance.global.GetHandle( prop.type.settleAudioHandle ), 1 );
        }
    }

    /// <summary>
    /// Shrinks to (1 - strength) at once, then bounces back to full scale over 0.125 to 0.5 seconds
    /// and plays the settle sound at the midpoint. For example, the default 0.5 snaps to half size
    /// and eases back to 1. Both animations start at the time EndOfRealtimeAnims returns, not at
    /// the current time.
    /// </summary>
    public void Jostle(float strength = 0.5f)
    {
        SetScale( Vector3.one * (1.0f - strength) );
        float startTime = EndOfRealtimeAnims();
        float duration = 0.125f + UnityEngine.Random.value * 0.375f;
        AnimateRealtimeAction( PlaySettleAudio, startTime + duration * 0.5f );
        AnimateRealtimeVector( SetScale, startTime, startTime + duration, Vector3.one * (1.0f - strength), Vector3.one, EasingFunction.Ease.EaseOutBounce );
    }

    /// <summary>
    /// Destroys the interaction point and demolished objects this behavior owns. It then removes
    /// itself from PropManager's sliding and blueprint sets before base cleanup, so the manager
    /// keeps no reference to a destroyed behavior.
    /// </summary>
    protected override void OnDestroy()
    {
        // Delete interaction point.
        if ( interactionPoint != null )
        {
            Destroy( interactionPoint.gameObject );
            interactionPoint = null;
        }

        // Delete demolished.
        if ( demolished != null )
        {
            Destroy( demolished.gameObject );
            demolished = null;
        }

        // Remove sliding.
        Manager<PropManager>.Instance.RemoveSlidingBehavior( this );

        // Remove from viz.
        Manager<PropManager>.Instance.RemoveInstancedBlueprint( this );
        Manager<PropManager>.Instance.RemoveDetailedBlueprint( this );

        base.OnDestroy();
    }

    /// <summary>
    /// A direct set cancels a position slide. The behavior stays registered for sliding only while
    /// a yaw slide is still running.
    /// </summary>
    public override void SetPos(Vector3 pos)
    {
        base.SetPos(pos);

        // Cancel sliding.
        if ( slidingPos )
        {
            slidingPos = false;
            slidingPosTo = pos;
            slidingPosSpeed = 0.0f;
            if ( !slidingYaw )
            {
                Manager<PropManager>.Instance.RemoveSlidingBehavior( this );
            }
        }
    }

    /// <summary>
    /// Moves longer than 0.1 m jump back to from and then slide. Shorter moves are placed at once;
    /// for example, a 0.05 m move never slides. The behavior registers only when neither slide was
    /// active, so it is added once even when yaw and position slide together.
    /// </summary>
    public void SlidePos(Vector3 from, Vector3 to)
    {
        // Only for close enough.
        if ( (from - to).magnitude > 0.1f )
        {
            // Add to sliding.
            if ( !slidingPos && !slidingYaw )
            {
                Manager<PropManager>.Instance.AddSlidingBehavior( this );
            }

            // Snap to original.
            transform.position = from;

            // Begin sliding to target.
            slidingPosTo = to;
            slidingPosSpeed = 16.0f;
            slidingPos = true;
        }
        else
        {
            transform.position = to;
            slidingPosTo = to;
        }
    }

    /// <summary>
    /// Works like SetPos, but for yaw; the target is taken from rot.iyaw.
    /// </summary>
    public override void SetRot(Rotator rot)
    {
        base.SetRot(rot);

        // Cancel sliding.
        if ( slidingYaw )
        {
            slidingYaw = false;
            slidingYawTo = rot.iyaw;
            slidingYawSpeed = 0.0f;
            if ( !slidingPos )
            {
                Manager<PropManager>.Instance.RemoveSlidingBehavior( this );
            }
        }
    }

    /// <summary>
    /// Only differences above 5 degrees slide; smaller ones leave the transform untouched. The raw
    /// difference is not wrapped here, so 350 to 10 counts as 340 and slides, and UpdateSliding
    /// then takes the short way round.
    /// </summary>
    public void SlideYaw(int from, int to)
    {
        // Only for close enough.
        if ( Mathf.Abs(from - to) > 5 )
        {
            // Add to sliding.
            if ( !slidingPos && !slidingYaw )
            {
                Manager<PropManager>.Instance.AddSlidingBehavior( this );
            }

            // Snap to original.
            transform.rotation = new Rotator( from, 0.0f, 0.0f );

            // Begin sliding to target.
            slidingYawTo = to;
            slidingYawSpeed = 16.0f;
            slidingYaw = true;
        }
    }

    /// <summary>
    /// Materials named "Flame" get the flame shader; every other material gets the prop shader.
    /// </summary>
    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);
        if ( mat.name == "Flame" )
        {
            mat.shader = ManagerBehavior.Instance.FlameShader;
        }
        else
        {
            mat.shader = ManagerBehavior.Instance.PropShader;
        }
    }

    /// <summary>
    /// Rebuilds the property blocks only when burned or burning changed since the last
    /// UpdatePropMats, so it is cheap to call repeatedly.
    /// </summary>
    public void UpdateBurningMats()
    {
        if ( prop != null )
        {
            bool dirty = false;
            if ( lastBurned != prop.burned )
            {
                dirty = true;
            }
            else if ( lastBurning != prop.burning )
            {
                dirty = true;
            }

            // Apply changes.
            if ( dirty )
            {
                UpdatePropMats( prop.type );
            }
        }
    }

    bool hasPropMats = false;
    /// <summary>
    /// These are snapshots taken by UpdatePropMats. They start at 0, so a prop whose values stay 0
    /// triggers no rebuild in UpdateBurningMats.
    /// </summary>
    float lastBurned;
    float lastBurning;
    /// <summary>
    /// For each renderer (the behavior's own when none are passed), reads its current property
    /// block, fills it through SetInstancedMatProperties and writes it back. The type argument is
    /// only used when SetInstancedMatProperties falls back to type defaults.
    /// </summary>
    public void UpdatePropMats(PropType type, Renderer[] components = null)
    {
        // Update renderers.
        if ( components == null )
        {
            components = renderers;
        }

        // Update prop prop.
        foreach ( var component in components )
        {
            // Copy properties.
            var properties = OctBehavior.GetMatProps( component );

            // Apply mat params.
            SetInstancedMatProperties( component, properties, type );

            // Set.
            component.SetPropertyBlock( properties );
        }

        // Record anyway.
        if ( prop != null )
        {
            lastBurned = prop.burned;
            lastBurning = prop.burning;
        }

        hasPropMats = true;
    }

    /// <summary>
    /// These are virtual hooks, so subclasses can redirect where each slide step is applied.
    /// </summary>
    protected virtual void UpdateSlidingPos(Vector3 pos)
    {
        transform.position = pos;
    }

    protected virtual void UpdateSlidingYaw(float yaw)
    {
        // The rotation is built from yaw alone, with pitch and roll zero.
        transform.rotation = new Rotator( yaw, 0.0f, 0.0f );
    }

    /// <summary>
    /// Advances each active slide by one frame in unscaled time and removes the behavior from
    /// PropManager's sliding set once both slides are done. The position slide moves only
    /// horizontally; the current height is kept until the final snap to slidingPosTo.
    /// </summary>
    public void UpdateSliding()
    {
        // Front first.
        if ( slidingPos )
        {
            // Get a horizontal vector directly to our target.
            var pos = transform.position;
            var diffVec = slidingPosTo - pos;
            diffVec.y = 0.0f;

            // Get the mag.
            var mag = diffVec.magnitude;
            if ( mag > 0.0f )
            {
                // Get unit vector, drift our starting point to bring us within one meter of target.
                var unit = diffVec / mag;
                // A target more than 1 m away has its start pulled to 1 m short of it. For
                // example, at 5 m the prop jumps 4 m and slides the last meter.
                if ( mag > 1.0f )
                {
                    pos = slidingPosTo - unit;
                    mag = 1.0f;
                }

                // Calculate speed and distance, all speed is non-square, so avoid sqrtf.
                slidingPosSpeed -= Time.unscaledDeltaTime * 64.0f;
                // Step = dt * max(speed - 32 dt², 1), limited to the remaining distance. With dt
                // 0.016, the first frame's speed is 16 - 1.024 = 14.976, giving a step of about
                // 0.24 m. Once the speed drops to the floor, the prop creeps at 1 m/s.
                float dist = Time.unscaledDeltaTime * Mathf.Max( slidingPosSpeed - 2.0f * 16.0f * Time.unscaledDeltaTime * Time.unscaledDeltaTime, 1.0f );
                if ( dist > mag )
                {
                    dist = mag;
                }

                // Set.
                UpdateSlidingPos( pos + unit * dist );
            }
            else
            {
                // The slide ends only on the frame after a step lands exactly on the target, which
                // then also fixes the height.
                slidingPos = false;
                slidingPosSpeed = 0.0f;

                transform.position = slidingPosTo;
                UpdateSlidingPos( slidingPosTo );
            }
        }

        // Same treatment for yaw.
        if ( slidingYaw)
        {
            // Get diff.
            float yaw = transform.rotation.eulerAngles.y;
            // For example, a target of 10 with a current yaw of 350 gives -340, which the wrap
            // turns into +20.
            float yawDiff = slidingYawTo - yaw;

            // Loop to -180 to 180.
            if ( yawDiff > 180.0f )
            {
                yawDiff -= 360.0f;
            }
            else if ( yawDiff < -180.0f )
            {
                yawDiff += 360.0f;
            }

            // Size.
            if ( yawDiff != 0.0f )
            {
                // Snap.
                if ( yawDiff > 90.0f )
                {
                    // A prop more than 90 degrees off is snapped to 90 degrees from the target
                    // before it turns.
                    yaw = slidingYawTo - 90.0f;
                    yawDiff = 90.0f;
                }
                else if ( yawDiff < -90.0f )
                {
                    yaw = slidingYawTo + 90.0f;
                    yawDiff = -90.0f;
                }

                // Continue.
                slidingYawSpeed -= Time.unscaledDeltaTime * 64.0f;
                // Degrees per frame: 90 * dt * max(speed - 32 dt², 1). With dt 0.016 and a speed
                // of 14.976, that is about 21.6 degrees.
                float arc = 90.0f * Time.unscaledDeltaTime * Mathf.Max( slidingYawSpeed - 2.0f * 16.0f * Time.unscaledDeltaTime * Time.unscaledDeltaTime, 1.0f );
                // When the remaining angle is below one step, the prop lands exactly on the target
                // and the yaw slide ends.
                if ( Mathf.Abs( yawDiff ) < arc )
                {
                    arc = yawDiff;
                    slidingYawSpeed = 0.0f;
                    slidingYaw = false;
                }
                else
                {
                    arc *= Mathf.Sign( yawDiff );
                }

                // Set.
                UpdateSlidingYaw(yaw + arc);
            }
            else
            {
                slidingYawSpeed = 0.0f;
                slidingYaw = false;

                UpdateSlidingYaw(slidingYawTo);
            }
        }

        // Done?
        if ( !slidingPos && !slidingYaw )
        {
            Manager<PropManager>.Instance.RemoveSlidingBehavior( this );
        }
    }

    /// <summary>
    /// Jostle animates through this method; it is virtual so subclasses can pass the scale on to
    /// attached pieces.
    /// </summary>
    public virtual void SetScale(Vector3 scale)
    {
        transform.localScale = scale;
    }

    /// <summary>
    /// The central visual refresh. It dereferences prop without a check, so it needs a PropActor.
    /// It updates materials, layer, demolished cleanup, blueprint registration, position and
    /// interaction point, in that order.
    /// </summary>
    public virtual void ApplyBuildProgress()
    {
        // Always update props.
        UpdatePropMats( prop.type, renderers );

        // Set layer, placed blueprints that haven't started use the default props layer.
        if ( !prop.preview && !prop.buildStarted )
        {
            // Placed blueprints that have not started building use DefaultProps; previews and
            // started or finished props use the type's layer. The layer is only set when it
            // differs.
            if ( gameObject.layer != (int)Layer.DefaultProps )
            {
                gameObject.SetLayer( (int)Layer.DefaultProps, true );
            }
        }
        else if ( gameObject.layer != prop.type.layer )
        {
            gameObject.SetLayer( prop.type.layer, true );
        }

        // Delete demolished.
        if ( prop.buildStarted && demolished != null )
        {
            // Destroy now, because we're going to swap to the detailed blueprint instead of an instanced one.
            Destroy( demolished.gameObject );
            demolished = null;
        }

        // Clear state.
        bool detailedBlueprint = false;
        bool instancedBlueprint = false;
        // Chooses how a non-preview prop is drawn. A new-placement proxy is instanced. An
        // unfinished non-player prop, or a player prop under construction, is detailed. A player
        // prop with supplies is detailed at 0.5 and instanced at 1.0. An unsupplied player prop is
        // instanced unless it was demolished within the grace period, in which case it is not
        // drawn. Previews and finished props are neither.
        if ( !prop.preview )
        {
            if ( prop.newPlacementFor != null )
            {
                // Instance for the new placement.
                instancedBlueprint = true;
            }
            else if ( !prop.buildComplete )
            {
                if ( !Manager<FactionManager>.Instance.IsPlayerFaction( prop.faction ) )
                {
                    // Faction blueprint.
                    detailedBlueprint = true;
                }
                else if ( prop.buildStarted )
                {
                    // Player detailed.
                    detailedBlueprint = true;
                }
                else if ( prop.supplyProgress > 0.0f )
                {
                    if ( prop.supplyProgress < 1.0f )
                    {
                        // Player detailed.
                        detailedBlueprint = true;
                    }
                    else
                    {
                        // Player instanced.
                        instancedBlueprint = true;
                    }
                }
                else if ( prop.propBeh.demolished == null ||
                          Manager<TimeManager>.Instance.seconds >= prop.propBeh.demolished.demolishedAt + PropManager.DemolishedGracePeriod )
                {
                    // Player instanced.
                    instancedBlueprint = true;
                }
                // Else leave state empty, so it doesn't show.
            }
        }

        // Apply state.
        if ( detailedBlueprint )
        {
            // Detailed and instanced registration are kept exclusive: adding to one set always
            // removes the behavior from the other.
            Manager<PropManager>.Instance.RemoveInstancedBlueprint( this );
            Manager<PropManager>.Instance.AddDetailedBlueprint( this );
        }
        else
        {
            Manager<PropManager>.Instance.RemoveDetailedBlueprint( this );
            if ( instancedBlueprint )
            {
                Manager<PropManager>.Instance.AddInstancedBlueprint( this );
            }
            else
            {
                Manager<PropManager>.Instance.RemoveInstancedBlueprint( this );
            }
        }

        // Better be at the position you were meant to be in, ja.
        if ( actor != null )
        {
            // This does not clear slidingPos, so an active slide resumes from this position on the
            // next UpdateSliding.
            transform.position = actor.pos;
        }
        else
        {
            transform.position = prop.pos;
        }

        // Interaction point.
        if ( prop.preview )
        {
            // The point is created once, only for previews whose type has a nonzero offset, and
            // parented so it follows the prop; it is destroyed once the prop is no longer a
            // preview.
            if ( prop.type.interactionPoint.magnitude > 0.0f && interactionPoint == null )
            {
                // Make.
                interactionPoint = GameObject.Instantiate( Manager<PropManager>.Instance.interactionPointPrefab );

                // Config.
                interactionPoint.transform.parent = transform;
                interactionPoint.transform.localPosition = prop.type.interactionPoint;
            }
        }
        else if ( interactionPoint != null )
        {
            Destroy( interactionPoint.gameObject );
            interactionPoint = null;
        }
    }

    /// <summary>
    /// With a live prop, computes the clip and supply thresholds along the world-space clipSpace
    /// direction, as progress * clipScale + dot(position, clipSpace) + clipOffset. For example, a
    /// scale of 3, an offset of 0, a dot of 2 and progress of 0.5 give 3.5. Previews, finished
    /// props and demolished pieces get clip 10000; started builds set clip; unstarted ones set
    /// supply. Without a prop, the type's defaults are used.
    /// </summary>
    public virtual void SetInstancedMatProperties(Component comp, MaterialPropertyBlock properties, PropType type = null)
    {
        // Must have a prop and behavior.
        if ( prop != null && prop.behavior != null && concreteProp != null )
        {
            // Take into account the relative rotation to create a clip space normal.
            var clipSpace = prop.type.clipSpace;
            // A local clip direction is rotated by the prop's rotation into world space.
            if ( prop.type.clipSpaceLocal )
            {
                clipSpace = prop.behavior.transform.rotation * clipSpace;
            }

            // Calculuate the world normal distance along that path, then take into account clipOffset and size.
            float clip = -10000.0f;
            float supply = 10000.0f;
            if ( prop.preview || prop.buildComplete || this is DemolishedPropBehavior )
            {
                clip = 10000.0f;
            }
            else if ( prop.buildStarted )
            {
                clip = prop.buildProgress * prop.type.clipScale + Vector3.Dot( prop.behavior.transform.position, clipSpace ) + prop.type.clipOffset;
            }
            else
            {
                supply = prop.supplyProgress * prop.type.clipScale + Vector3.Dot( prop.behavior.transform.position, clipSpace ) + prop.type.clipOffset;
            }

            // Set burned.
            properties.SetFloat( "_Burned", concreteProp.burned );
            properties.SetFloat( "_Burning", concreteProp.burning );

            // Apply clip.
            properties.SetFloat( "_Clip", clip );
            properties.SetFloat( "_Supply", supply );
            properties.SetVector( "_ClipSpace", clipSpace );

            // Apply cracks.
            if ( prop.buildComplete )
            {
                // Get the percent thats shouldn't have cracks.
                properties.SetFloat( "_Cracks", Mathf.Max( 1.0f - (Mathf.Ceil( concreteProp.health ) / Mathf.Ceil( concreteProp.GetMaxHealth() )), 0.0f ) );
            }
            else if ( prop.preview )
            {
                // Previews and unstarted blueprints get no cracks. The other branches use 1 -
                // ceil(health) / ceil(max), clamped at 0. For example, health 37.2 of 100 gives 1
                // - 38/100 = 0.62. While building, max becomes max * 0.25 * buildProgress, so 100
                // at 0.5 gives 13.
                properties.SetFloat( "_Cracks", 0.0f );
            }
            else if ( prop.buildStarted )
            {
                // Get the percent thats shouldn't have cracks.
                properties.SetFloat( "_Cracks", Mathf.Max( 1.0f - (Mathf.Ceil( concreteProp.health ) / Mathf.Ceil( (concreteProp.GetMaxHealth() * 0.25f) * prop.buildProgress )), 0.0f ) );
            }
            else
            {
                properties.SetFloat( "_Cracks", 0.0f );
            }

            // Apply actual prop's colors so all the props look unique.
            if ( concreteProp.materialColors != null )
            {
                // Apply custom prop.
                for ( int i = 0; i < concreteProp.materialColors.Count; i++ )
                {
                    // Colors go into numbered properties, "_InstanceColor0", "_InstanceColor1" and
                    // so on, one per entry.
                    properties.SetColor( "_InstanceColor" + i, concreteProp.materialColors[i] );
                }
            }
        }
        else if ( type != null )
        {
            // Disable clip.
            properties.SetFloat( "_Clip", 10000.0f );
            // This path runs when there is no prop, no prop behavior or no concrete prop, but a
            // type was given.
            properties.SetVector( "_ClipSpace", type.clipSpace );
            properties.SetFloat( "_Cracks", 0.0f );

            // Go through color slots.
            for ( int i = 0; i < type.colorSlots.Count; i++ )
            {
                var slot = type.colorSlots[i];
                // Uses the slot's defaultEntry when it is 0 or more; otherwise it uses the slot
                // index modulo the palette size. For example, slot 5 with 3 colors takes entry 2.
                properties.SetColor( "_InstanceColor" + i, slot.palette.colors[slot.defaultEntry > -1 ? slot.defaultEntry : (i % slot.palette.colors.Count)] );
            }
        }
    }

    /// <summary>
    /// Layer visibility is passed on to the demolished object, so it hides and shows with the prop.
    /// </summary>
    public override void LayerHidden()
    {
        base.LayerHidden();
        if ( demolished != null )
        {
            demolished.LayerHidden();
        }
    }

    public override void LayerShown()
    {
        base.LayerShown();
        if ( demolished != null )
        {
            demolished.LayerShown();
        }
    }

    /// <summary>
    /// Selecting the prop also shows its demolished object.
    /// </summary>
    public override void VisitSelectedBehaviors(Action<OctBehavior> visitor)
    {
        // Always show self.
        base.VisitSelectedBehaviors(visitor);

        // Show demolished.
        if ( demolished != null )
        {
            visitor(demolished);
        }
    }

    /// <summary>
    /// Only unfinished props qualify, and none during the demolished grace period. Player props
    /// then depend on the Blueprints layer, or the Blueprints (Combat) layer in combat; unfinished
    /// non-player props are always visible.
    /// </summary>
    public bool IsBlueprintVisible()
    {
        // Only when not done, not demolished and not being demolished.
        if ( prop != null && !prop.buildComplete )
        {
            // Not during demolished grace period.
            if ( prop.propBeh != null && prop.propBeh.demolished != null &&
                 Manager<TimeManager>.Instance.seconds < prop.propBeh.demolished.demolishedAt + PropManager.DemolishedGracePeriod )
            {
                return false;
            }

            // Blueprints only for player.
            if ( Manager<FactionManager>.Instance.IsPlayerFaction( prop.faction ) )
            {
                // Different layer for combat.
                if ( ManagerBehavior.Instance.inCombat )
                {
                    if ( !Manager<PropManager>.Instance.IsVisible( "Blueprints (Combat)" ) )
                    {
                        return false;
                    }
                }
                else
                {
                    // Else layer.
                    if ( !Manager<PropManager>.Instance.IsVisible( "Blueprints" ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Props without a PropActor and props under construction stay selectable even while their
    /// blueprint is hidden.
    /// </summary>
    public override bool CanSelect(Collider collider)
    {
        // Base must allow it.
        if ( !base.CanSelect( collider ) )
        {
            return false;
        }

        // Selectable if:

        // There's no prop, building has started or the blueprint is visible.
        if ( prop == null || prop.buildStarted || IsBlueprintVisible() )
        {
            return true;
        }

        // Not.
        return false;
    }

    /// <summary>
    /// Does something only for an unstarted, undestroyed prop that has no demolished object yet,
    /// and only if PropManager has a demolished prefab for it. ApplyBuildProgress always runs
    /// afterwards; with demolished set, it hides an unsupplied player blueprint during the grace
    /// period.
    /// </summary>
    public void Demolish()
    {
        // Lots of safeguards if already demolished or destroyed already, not started.
        if ( demolished == null && prop != null && !prop.destroyed && !prop.buildStarted )
        {
            // Get demolished.
            DemolishedPropBehavior demolishedPrefab;
            // The lookup is keyed by this behavior's prefab cast to PropBaseBehavior.
            if ( (demolishedPrefab = Manager<PropManager>.Instance.GetDemolishedPrefab( prefab as PropBaseBehavior )) != null )
            {
                // Play.
                Manager<AudioManager>.Instance.PlayOneShot( transform.position, Manager<AudioManager>.Instance.global.GetHandle( prop.type.demolishedAudioHandle ), 1.0f, OctoberMath.DistributedRandom( 0.375f, 0.625f, 2.0f ) );

                // Instance prefab.
                demolished = InstantiatePrefab<DemolishedPropBehavior>( demolishedPrefab );

                // Match transform.
                demolished.transform.rotation = prop.rot;
                demolished.transform.position = prop.pos;

                // Configure with self.
                demolished.SetBaseBeh( this );
                // SetBaseBeh runs before ApplyBuildProgress and before the rigid setup, so the
                // copy is configured from this behavior first.
                demolished.ApplyBuildProgress();

                // Simulate.
                demolished.rigid.Initialize();

                // Force yeeting in the pieces so it doesn't look weird as we wait a bit for them to settle.
                var obj = new GameObject();
                // A weak RayFire bomb placed 0.5 m above the pieces' origin pushes them apart at
                // once, with a 1 m range and no force scaling by mass.
                obj.transform.parent = demolished.transform;
                obj.transform.localPosition = Vector3.up * 0.5f;
                var bomb = obj.AddComponent<RayFire.RayfireBomb>();
                bomb.range = 1.0f;
                bomb.fadeType = RayFire.RayfireBomb.FadeType.None;
                bomb.forceByMass = false;
                bomb.strength = 0.25f;
                bomb.affectKinematic = true;
                bomb.damageValue = 100.0f;
                bomb.Explode( 0.0f );
            }
        }

        // Clean up blueprint.
        ApplyBuildProgress();
    }
}
