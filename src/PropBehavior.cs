using System;
using UnityEngine;

/// <summary>
/// Concrete prop view that adds pooled lights, world icons, accent scaling and pathing link
/// display.
/// </summary>
public class PropBehavior : PropBaseBehavior
{
    bool instancedLights = false;
    UIWorldIconBehavior iconBeh;
    
    // Responds to being spawned in debug :D
    public void Start()
    {
        // Plop on the ground.
        if ( prop != null && prop.preview )
        {
            Jostle();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Manager<PropManager>.Instance.AddBehavior( this );
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Manager<PropManager>.Instance.RemoveBehavior( this );
    }

    public void SetIcon(Texture icon)
    {
        // Add.
        if ( icon != null )
        {
            // Spawn.
            if ( iconBeh != null )
            {
                iconBeh.SetTexture( icon );
            }
            else
            {
                // Reuses an existing icon and only swaps its texture.
                iconBeh = Manager<UIManager>.Instance.AddWorldIcon<UIWorldIconBehavior>( this, Vector3.zero, icon );
            }

            // Start off.
            bool show = false;

            // Only when showing.
            if ( layerVisible )
            {
                // In build.
                if ( prop.buildStarted )
                {
                    show = true;
                }
                // Blueprints.
                else if ( IsBlueprintVisible() )
                {
                    show = true;
                }
            }

            // Apply.
            iconBeh.SetActive( show );
        }
        // Remove.
        else if ( iconBeh != null )
        {
            // Destroy.
            UnityEngine.Object.Destroy( iconBeh.gameObject );
        }
    }

    /// <summary>
    /// Lights follow layer visibility; a fuel burner turns them off unless it is lit, and previews
    /// always keep them on.
    /// </summary>
    void UpdateLights()
    {
        var lights = gameObject.GetComponentsInChildren<Light>();
        if ( lights.Length > 0 )
        {
            // Default to active state.
            bool active = layerVisible;
            if ( active )
            {
                // Check for a fuel burner, that can disable lights.
                if ( prop != null && prop.GetFacet<FuelBurnerPropFacet>() is FuelBurnerPropFacet fuelBurner )
                {
                    // Preview always on or when not lit go off.
                    active = prop.preview || fuelBurner.lit;
                }
            }

            // Apply.
            foreach ( var light in lights )
            {
                light.enabled = active;
            }
        }
    }

    public override void SetScale(Vector3 scale)
    {
        base.SetScale(scale);

        // Correctly update accents with positioning.
        if ( actor is PropActor prop && prop.accents != null )
        {
            foreach ( var accent in prop.accents )
            {
                // Set scale while not animating accent piece separately.
                if ( accent.keyProp == prop && accent.behavior != null && !accent.behavior.IsAnimating() )
                {
                    accent.accentBeh.SetScale( scale );
                }
            }
        }
    }

    public override void LayerHidden()
    {
        base.LayerHidden();

        // Hide icons.
        if ( iconBeh != null )
        {
            iconBeh.SetActive( false );
        }

        // Turn off lights.
        UpdateLights();
    }

    public override void LayerShown()
    {
        base.LayerShown();

        // Jostle into place when that stuff's a-coming out.
        if ( prop != null && prop.buildStarted && realtimeAnims == null )
        {
            Jostle();
        }

        // Show icons.
        if ( iconBeh != null )
        {
            iconBeh.SetActive( prop.buildStarted || IsBlueprintVisible() );
        }

        // Turn on lights as needed.
        UpdateLights();
    }

    /// <summary>
    /// Lights are built once per behavior, since pooled buildings keep them; facets apply before
    /// the lights update because a fuel burner may switch them.
    /// </summary>
    public override void ApplyBuildProgress()
    {
        // Create the lights we want, they've been disabled cause we pool buildings.
        if ( !instancedLights )
        {
            if ( prop != null )
            {
                foreach ( var propLight in prop.type.lights )
                {
                    var dummy = transform.FindInChildren( propLight.caster );
                    if ( dummy )
                    {
                        // Create prefabbed light.
                        var l = Instantiate( ManagerBehavior.Instance.prefabs[(int)propLight.unityPrefab] );

                        // Match bone.
                        l.transform.SetParent( dummy.transform, true );
                        l.transform.localRotation = Quaternion.Euler( 0.0f, 0.0f, 0.0f );
                        l.transform.localPosition = propLight.offset;
                    }
                }
            }

            // Done for forever.
            instancedLights = true;
        }

        // Apply facets.
        if ( prop != null )
        {
            foreach ( var facet in prop.facets )
            {
                if ( facet is PropFacet propFacet )
                {
                    propFacet.ApplyBuildProgress();
                }
            }
        }

        // Update lights after facets applied.
        UpdateLights();

        // Base function handles common tasks.
        base.ApplyBuildProgress();
    }

    public override void Deselected()
    {
        // We're no longer showing paths.
        base.Deselected();
        if ( prop != null && prop.pathingLinks != null )
        {
            for ( int i = 0; i < prop.pathingLinks.Length; i++ )
            {
                prop.pathingLinks[i].SetVisualizerEnabled( false );
            }
        }
    }

    public override ActorBehavior Select()
    {
        // Select our self when selecting a placement proxy.
        if ( prop != null && prop.newPlacementFor != null )
        {
            // Selecting a placement proxy selects the real prop's view instead.
            return prop.newPlacementFor.behavior;
        }

        return base.Select();
    }

    public override void Selected()
    {
        // Base.
        base.Selected();

        if ( prop != null )
        {
            // If in debug mode show the paths.
            if ( prop.pathingLinks != null )
            {
                for ( int i = 0; i < prop.pathingLinks.Length; i++ )
                {
                    // Link paths show only while prop debug mode is on.
                    prop.pathingLinks[i].SetVisualizerEnabled( Manager<PropManager>.Instance.debugEnabled );
                }
            }

            // Trigger tutorial if needed.
            if ( prop.type.selectedTipAction != null )
            {
                Manager<TipsManager>.Instance.PerformedAction( prop.type.selectedTipAction );
            }
        }
    }

    public override void VisitSelectedBehaviors(Action<OctBehavior> visitor)
    {
        // Standard selection behaviors.
        base.VisitSelectedBehaviors(visitor);

        // Creating placement.
        if ( prop != null )
        {
            // Placing because kicking off demolish todos.
            if ( prop.newPlacementFor != null )
            {
                if ( prop.newPlacementFor.behavior != null )
                {
                    visitor( prop.newPlacementFor.behavior );
                }
                // In crate.
                else if ( prop.newPlacementFor.inCrate != null && prop.newPlacementFor.inCrate.inActor != null && prop.newPlacementFor.inCrate.inActor.behavior != null )
                {
                    // Select carrier.
                    visitor( prop.newPlacementFor.inCrate.inActor.behavior );
                }
            }

            // Has been placed.
            if ( prop.newPlacement != null && prop.newPlacement.behavior != null )
            {
                visitor( prop.newPlacement.behavior );
            }

            // Plus accents.
            if ( prop.accents != null )
            {
                foreach ( var accent in prop.accents )
                {
                    visitor( accent.accentBeh );
                }
            }
        }
    }
}
