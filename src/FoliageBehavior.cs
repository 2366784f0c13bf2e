/*
 * Drives the Unity visuals of one foliage actor: growth scale, burn shading, leaf canopy, fruit,
 * seasonal materials, and shake and fall animations. SetActor wires up renderers and child
 * transforms, then UpdateVisuals refreshes scale, burn, canopy and fruit. Animations drive lerp
 * values through private setters. Each setter reapplies the stored rotation through SetRot, which
 * layers a fall tilt or a shake wobble over the base rotation.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class FoliageBehavior : ActorBehavior {
  public Foliage foliage { get { return actor as Foliage; } }
  public Transform leavesTransform { get; private set; }
  public Rotator rot { get; private set; }
  public Vector3 shakeAxis { get; private set; }
  public float shakeLerp { get; private set; }
  public float shakeStrength { get; private set; }

  /// <summary>
  /// Animation callback. It re-runs SetRot with the stored base rotation so the wobble is
  /// recomputed from the new lerp value.
  /// </summary>
  private void SetShakeLerp(float shakeLerp) {
    this.shakeLerp = shakeLerp;
    SetRot(rot);
  }

  public Vector3 fallAxis { get; private set; }
  public float fallLerp { get; private set; }

  /// <summary>
  /// Animation callback for Fall. Like SetShakeLerp, it reapplies the base rotation so the tilt
  /// follows fallLerp.
  /// </summary>
  private void SetFallLerp(float fallLerp) {
    this.fallLerp = fallLerp;
    SetRot(rot);
  }

  public override void InitInstancedMaterial(Renderer renderer, Material mat) {
    base.InitInstancedMaterial(renderer, mat);
    // Replaces whatever shader the base set with the shared foliage shader.
    mat.shader = ManagerBehavior.Instance.FoliageShader;
  }

  private void SetOpacity(float opacity) {
    foreach (Renderer renderer in renderers) {
      MaterialPropertyBlock props = GetMatProps(renderer);
      props.SetFloat("_Opacity", opacity);
      renderer.SetPropertyBlock(props);
    }
  }

  private void Destroy() {
    Object.Destroy(this.gameObject);
  }

  /// <summary>
  /// The field keeps the unmodified rotation, so repeated calls never stack offsets. A fall takes
  /// precedence over a shake.
  /// </summary>
  public override void SetRot(Rotator rot) {
    this.rot = rot;
    if (fallLerp > 0) {
      // Tilt is sqrt(fallLerp)*90 degrees, so fallLerp 0.25 already gives 45 degrees; the square
      // root front-loads the topple.
      rot = Quaternion.AngleAxis(Mathf.Sqrt(fallLerp) * 90, fallAxis) * rot;
    } else if (shakeLerp > 0) {
      // shakeLerp runs from 0 to 2.5, giving 2.5 sine cycles whose amplitude shrinks linearly to
      // zero. With lerp 0.25 and strength 1 this is sin(π/2)*5*0.9 = 4.5 degrees.
      rot = Quaternion.AngleAxis(Mathf.Sin(shakeLerp * Mathf.PI * 2) * 5 * shakeStrength * (1f - shakeLerp / 2.5f), shakeAxis) * rot;
    }
    base.SetRot(rot);
  }

  public override void SetActor(Actor actor) {
    base.SetActor(actor);

    // Only material names listed in seasonalMaterials are swapped for the manager's seasonal
    // material. The fruit slot is recorded inside this same loop, so fruitRenderer stays null for
    // types without seasonal materials.
    if (foliage != null) {
      if (foliage.type.seasonalMaterials != null) {
        foreach (Renderer renderer in renderers) {
          Material[] mats = renderer.sharedMaterials;
          for (int i = 0; i < mats.Length; i++) {
            if (foliage.type.seasonalMaterials.Contains(mats[i].name)) {
              mats[i] = Manager<FoliageManager>.Instance.AssignSeasonalMaterial(this, mats[i]);
            }
            if (foliage.fruit != null && mats[i].name == foliage.fruit.fruitType.material) {
              fruitRenderer = renderer;
              fruitMaterialIndex = i;
              // This sets an int on the fruit material object itself, not on a property block.
              mats[i].SetInt("_InstanceColor", 0);
            }
          }
          renderer.sharedMaterials = mats;
        }
      }

      if (foliage.type.leavesObject != null) {
        leavesTransform = transform.FindInChildren(foliage.type.leavesObject);
      }

      if (foliage.fruit != null && foliage.fruit.fruitType.transform != null) {
        fruitTransform = transform.FindInChildren(foliage.fruit.fruitType.transform);
      }
      UpdateVisuals();
    }
  }

  /// <summary>
  /// Last applied growth scale. It starts at 0.
  /// </summary>
  private float curScale;

  public void UpdateVisuals() {
    // With minScale 0.5, maxScale 1.5 and maturity 0.5, the scale is 1.0.
    float scale = foliage.type.minScale + (foliage.type.maxScale - foliage.type.minScale) * foliage.maturity;

    // The transform is rewritten only when the scale changes at the hundredths digit, e.g. 1.004
    // to 1.009 is skipped.
    if (OctoberMath.FloorToInt(scale * 100) != OctoberMath.FloorToInt(curScale * 100)) {
      curScale = scale;
      // A scaleMask component of 0 keeps that axis at 1, and 1 applies the full growth scale.
      gameObject.transform.localScale = new Vector3(Mathf.Lerp(1, scale, foliage.type.scaleMask.x), Mathf.Lerp(1, scale, foliage.type.scaleMask.y), Mathf.Lerp(1, scale, foliage.type.scaleMask.z));
    }

    // Burn properties are pushed only while burned is above zero, so a value of zero leaves
    // earlier block values untouched.
    if (foliage.burned > 0) {
      foreach (Renderer renderer in renderers) {
        MaterialPropertyBlock props = GetMatProps(renderer);
        props.SetFloat("_Burned", foliage.burned);
        props.SetFloat("_Burning", foliage.burning);
        renderer.SetPropertyBlock(props);
      }
    }

    UpdateCanopy();
    UpdateFruit();
  }

  public override int SelectionPriority {
    get {
      if (((Foliage)actor).farm == null) {
        // Foliage not on a farm gets a lower priority than farm foliage.
        return -5;
      }
      return 0;
    }
  }

  public bool canopyCollision { get; private set; } = true;
  public bool canopyVisible { get; private set; } = true;

  public override bool CanSelect(Collider collider) {
    if (!base.CanSelect(collider)) {
      return false;
    }

    // Hits on the leaves are rejected while the canopy layer is hidden, so clicks fall through to
    // other objects.
    if (collider != null && leavesTransform != null && collider.transform.IsChildOf(leavesTransform) && !canopyVisible) {
      return false;
    }
    return true;
  }

  public override void LayerShown() {
    base.LayerShown();
    UpdateCanopy();
  }

  public void Shake(Vector3 dir, float strength = 1) {
    // A new shake starts only when idle or when at least as strong as the current one, so a weak
    // shake never cuts off a strong one.
    if (shakeLerp == 0 || strength >= shakeStrength) {
      StopAnimations(new System.Action<float>(SetShakeLerp));
      shakeAxis = dir;
      shakeLerp = 0;
      shakeStrength = strength;
      float anim_start = EndOfRealtimeAnims();
      float anim_end = 0.75f + Random.value * 0.25f;
      // Lerp runs 0 to 2.5 over 0.75 to 1.0 time units, starting at the time EndOfRealtimeAnims
      // returns.
      AnimateRealtimeFloat(SetShakeLerp, anim_start, anim_start + anim_end, 0, 2.5f);
      // This zero-length step at the end snaps shakeLerp back to 0, which marks the foliage idle
      // for the next Shake.
      AnimateRealtimeFloat(SetShakeLerp, anim_start + anim_end, anim_start + anim_end, 0, 0);
    }
  }

  public void Fall(Vector3 dir) {
    StopAnimations();
    // Colliders are disabled first, so a falling plant can no longer be hit or selected.
    foreach (Collider col in GetComponentsInChildren<Collider>()) {
      col.enabled = false;
    }
    float anim_start = EndOfRealtimeAnims();
    float anim_end = 0.75f + Random.value * 0.5f;
    // Opacity and tilt run over the same span, so the plant fades out as it topples.
    AnimateRealtimeFloat(SetOpacity, anim_start, anim_start + anim_end, 1, 0, EasingFunction.Ease.EaseInQuint);
    fallAxis = dir;
    fallLerp = 0;
    AnimateRealtimeFloat(SetFallLerp, anim_start, anim_start + anim_end, 0, 1, EasingFunction.Ease.EaseOutBounce);
    // Scheduled at the end of the queued animations, so the object is removed only after the fade
    // and fall finish.
    AnimateRealtimeAction(Destroy, EndOfRealtimeAnims());
  }

  public override void VisitSelectedBehaviors(System.Action<OctBehavior> visitor) {
    base.VisitSelectedBehaviors(visitor);
    // The decoration is visited along with the foliage, so selection effects cover both.
    if (foliage != null && foliage.decorationBeh != null) {
      foliage.decorationBeh.VisitSelectedBehaviors(visitor);
    }
  }

  private Transform fruitTransform;
  private Renderer fruitRenderer;
  private int fruitMaterialIndex = -1;
  public void UpdateFruit() {
    // fruitTransform and fruitRenderer are set only when the foliage had fruit in SetActor, so
    // foliage.fruit is dereferenced only then.
    if (foliage != null) {
      if (fruitTransform != null) {
        if (foliage.fruit.stage == null) {
          // Zero scale hides the fruit while it has no stage.
          fruitTransform.localScale = Vector3.zero;
        } else {
          fruitTransform.localScale = Vector3.one;
        }
      }

      if (fruitRenderer != null) {
        if (foliage.fruit.stage != null) {
          MaterialPropertyBlock mat_props = GetMatProps(fruitRenderer);
          mat_props.SetColor("_InstanceColor0", foliage.fruit.stage.color);
          fruitRenderer.SetPropertyBlock(mat_props);

          // Swaps the slot to an instanced material only when it currently uses the null shader,
          // so the material array is reassigned only on a change of state.
          if (fruitRenderer.sharedMaterials[fruitMaterialIndex].shader == ManagerBehavior.Instance.NullShader) {
            Material[] materials = fruitRenderer.sharedMaterials;
            materials[fruitMaterialIndex] = GetInstancedMaterial(materials[fruitMaterialIndex].name);
            fruitRenderer.sharedMaterials = materials;
          }
        } else if (fruitRenderer.sharedMaterials[fruitMaterialIndex].shader != ManagerBehavior.Instance.NullShader) {
          Material[] materials = fruitRenderer.sharedMaterials;
          // Without a stage, the slot is switched to a null material instead of being tinted.
          materials[fruitMaterialIndex] = NullMaterial(materials[fruitMaterialIndex].name);
          fruitRenderer.sharedMaterials = materials;
        }
      }
    }
  }

  public void UpdateCanopy() {
    if (leavesTransform != null) {
      switch (foliage.leafState) {
        case LeafState.Empty:
          leavesTransform.transform.localScale = Vector3.zero;
          break;
        case LeafState.Falling:
          // Leaves shrink from 1 to 0 with elastic easing as leafStateProgress goes from 0 to 1;
          // Growing mirrors this.
          leavesTransform.transform.localScale = Vector3.one * (1 - EasingFunction.EaseInOutElastic(0, 1, foliage.leafStateProgress));
          break;
        case LeafState.Normal:
          leavesTransform.transform.localScale = Vector3.one;
          break;
        case LeafState.Growing:
          leavesTransform.transform.localScale = Vector3.one * EasingFunction.EaseInOutElastic(0, 1, foliage.leafStateProgress);
          break;
      }

      // Leaf colliders are enabled only in the Normal state. canopyCollision caches the last
      // setting, and because it starts true, the first non-Normal call disables them.
      bool curColliding = foliage.leafState == LeafState.Normal;
      if (canopyCollision != curColliding) {
        canopyCollision = curColliding;
        foreach (MeshCollider col in leavesTransform.gameObject.GetComponentsInChildren<MeshCollider>()) {
          col.enabled = curColliding;
        }
      }
      if (canopyVisible != Manager<PropManager>.Instance.IsVisible("Canopy")) {
        canopyVisible = Manager<PropManager>.Instance.IsVisible("Canopy");
        foreach (Renderer renderer in leavesTransform.gameObject.GetComponentsInChildren<Renderer>()) {
          // A hidden canopy switches to ShadowsOnly, so the leaves keep casting shadows without
          // being drawn.
          renderer.shadowCastingMode = canopyVisible ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly;
        }
      }
    }
  }
}
