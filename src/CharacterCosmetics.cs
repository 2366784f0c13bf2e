/*
 * Defines cosmetics worn by characters in three layers: data definitions holding random ranges and
 * colour rules, a per-character instance holding its random picks, and a scene behaviour that
 * applies them. A definition's SpawnBehavior instantiates a prefab, links the result to the
 * definition and the instance, then SetCharacter registers it with the character, masks materials
 * and refreshes material, offset and scale. UpdateMaterial fills per-renderer property blocks with
 * colours, blood, IDs and opacity, and swaps masked or hidden materials for null materials. Update
 * animates mouth flaps and blinks by scaling the transform away from its rest scale. An instance's
 * picks can be copied to and restored from a string dictionary keyed by slot.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One colour slot of a cosmetic: the material names that take this slot's index, a from/to colour
/// range, and weights for blending toward the character's hair and skin colours.
/// </summary>
public class InstanceCosmeticMaterialColor : OctDatGlobal
{
   public List<string> materials;
   /// <summary>
   /// When true, GetColor uses a single random factor for all three channels instead of one per
   /// channel.
   /// </summary>
   public bool linearColor;
   /// <summary>
   /// These are Color.Lerp weights in GetColor: 0 skips the blend and 1 replaces the colour
   /// outright; hair is blended first, then skin over the result.
   /// </summary>
   public float inheritSkin;
   public float inheritHair;
   public Color from = Color.clear;
   public Color to = Color.clear;

   public InstanceCosmeticMaterialColor(OctDatGlobalInitializer initializer)
      : base(initializer)
   {
   }
}

public class CharacterCosmetic : OctDatGlobal
{
   public string name;
   public CharacterCosmeticBehavior prefab;
   /// <summary>
   /// Per-axis fractional spread used by GetScale: 0.1 lets that axis range from 0.9 to 1.1 times
   /// the base scale.
   /// </summary>
   public Vector3 scaleRange = Vector3.zero;
   /// <summary>
   /// Per-axis half-width of the random offset, multiplied by base scale in GetOffset.
   /// </summary>
   public Vector3 offsetRange = Vector3.zero;
   /// <summary>
   /// Names of character materials hidden while this cosmetic is worn; SetCharacter masks them and
   /// OnDisable unmasks them.
   /// </summary>
   public List<string> maskMaterials = new List<string>();
   public List<InstanceCosmeticMaterialColor> instanceColors =
      new List<InstanceCosmeticMaterialColor>();
   /// <summary>
   /// Per-axis weight for following the character's head scale; any non-zero component turns the
   /// head-scale blend on in SetCharacter.
   /// </summary>
   public Vector3 headScaled = Vector3.zero;

   public CharacterCosmetic(OctDatGlobalInitializer initializer) : base(initializer)
   {
   }

   /// <summary>
   /// Writes each prefab material's colour slot index into _InstanceColor, matching by material
   /// name. The shared materials are edited, not copies.
   /// </summary>
   public override void PostInit()
   {
      base.PostInit();

      if(prefab != null)
      {
         foreach(Renderer renderer in prefab.renderers)
         {
            foreach(Material mat in renderer.sharedMaterials)
            {
               for(int i = 0; i < instanceColors.Count; i++)
               {
                  if(instanceColors[i].materials.Contains(mat.name))
                  {
                     mat.SetInt("_InstanceColor", i);
                     // If a material is listed in several slots, the first slot wins.
                     break;
                  }
               }
            }
         }
      }
   }

   /// <summary>
   /// Overridable choice of prefab per instance and character; the base ignores both and returns
   /// the single prefab.
   /// </summary>
   protected virtual CharacterCosmeticBehavior GetPrefab(
      CharacterCosmeticInstance instance, CharacterBehavior charBeh)
   {
      return prefab;
   }

   /// <summary>
   /// The cosmetic and instance fields are assigned before SetCharacter because SetCharacter reads
   /// cosmetic.maskMaterials and UpdateScale reads instance. A null results list just skips
   /// collecting.
   /// </summary>
   public virtual void SpawnBehavior(CharacterCosmeticInstance instance, CharacterBehavior charBeh,
      List<CharacterCosmeticBehavior> results = null)
   {
      CharacterCosmeticBehavior spawned =
         OctBehavior.InstantiatePrefab<CharacterCosmeticBehavior>(GetPrefab(instance, charBeh));

      // When instantiation returns null, nothing is linked and nothing is added to results.
      if(spawned != null)
      {
         spawned.cosmetic = this;
         spawned.instance = instance;
         spawned.SetCharacter(charBeh);

         if(results != null)
         {
            results.Add(spawned);
         }
      }
   }
}

public class CharacterCosmeticBehavior : OctBehavior
{
   /// <summary>
   /// Rest scale before the instance's random scale and mirroring; it stays one unless SetBaseScale
   /// changes it.
   /// </summary>
   public Vector3 baseScale { get; private set; } = Vector3.one;

   public CharacterEquipmentSlot slot;
   public InstancedItemBitSlot bitSlot;
   public Item sourceItem;
   public CharacterCosmeticInstance instance;
   public CharacterCosmetic cosmetic;

   public CharacterBehavior charBeh { get; private set; }
   /// <summary>
   /// Negates the x scale in UpdateScale and in both animations, flipping the cosmetic.
   /// </summary>
   public bool mirrored;

   /// <summary>
   /// flapping is true while a flap runs, flapTime counts unscaled seconds into it, and
   /// flapExpression is the scale it swells toward.
   /// </summary>
   private bool flapping = false;
   private float flapTime = 0f;
   private Vector3 flapExpression;

   private bool blinking = false;
   private float blinkTime = 0f;

   /// <summary>
   /// When charBeh is non-null, cosmetic must already be set. Example of the head blend: headScaled
   /// (1, 0, 0.5) with head scale (2, 2, 2) gives base scale (2, 1, 1.5).
   /// </summary>
   public virtual void SetCharacter(CharacterBehavior charBeh)
   {
      this.charBeh = charBeh;
      if(charBeh != null)
      {
         charBeh.AddCosmetic(this);
         foreach(string maskMaterial in cosmetic.maskMaterials)
         {
            charBeh.MaskMaterial(maskMaterial, this);
         }
         
         if(cosmetic.headScaled.magnitude > 0f)
         {
            SetBaseScale(new Vector3(
               Mathf.Lerp(1f, charBeh.headScale.x, cosmetic.headScaled.x),
               Mathf.Lerp(1f, charBeh.headScale.y, cosmetic.headScaled.y),
               Mathf.Lerp(1f, charBeh.headScale.z, cosmetic.headScaled.z)));
         }
      }

      // These refreshes also run with a null character, so a detached cosmetic still has its
      // material and scale reset.
      UpdateMaterial();
      UpdateOffset();
      UpdateScale();
   }

   public void SetBaseScale(Vector3 baseScale)
   {
      this.baseScale = baseScale;
   }

   /// <summary>
   /// Flap request flag. Update only consumes it when no flap is running, so a request made
   /// mid-flap starts a new flap once the current one ends.
   /// </summary>
   public bool flap { get; private set; }

   public void SetFlap(bool flap)
   {
      this.flap = flap;
   }

   /// <summary>
   /// Restarts a blink from zero. While a flap runs, the blink branch is skipped and its timer does
   /// not advance.
   /// </summary>
   public void Blink()
   {
      blinking = true;
      blinkTime = 0f;
   }

   /// <summary>
   /// Undoes SetCharacter's registration and masking; the cosmetic null check avoids touching a
   /// behaviour whose definition was never assigned.
   /// </summary>
   public virtual void OnDisable()
   {
      if(charBeh != null)
      {
         charBeh.RemoveCosmetic(this);
         if(cosmetic != null)
         {
            foreach(string maskMaterial in cosmetic.maskMaterials)
            {
               charBeh.UnmaskMaterial(maskMaterial, this);
            }
         }
      }
   }

   /// <summary>
   /// Materials named Flame get the manager's flame shader and all others get the cosmetic shader.
   /// UpdateMaterial treats anything already on the cosmetic shader as instanced and leaves it
   /// alone.
   /// </summary>
   public override void InitInstancedMaterial(Renderer renderer, Material mat)
   {
      base.InitInstancedMaterial(renderer, mat);

      if(mat.name == "Flame")
      {
         mat.shader = ManagerBehavior.Instance.FlameShader;
      }
      else
      {
         mat.shader = ManagerBehavior.Instance.CharacterCosmeticShader;
      }
   }

   /// <summary>
   /// Empty in the base class; overriding types do the positioning.
   /// </summary>
   public virtual void UpdateOffset()
   {
   }

   /// <summary>
   /// Rest scale is the instance's randomised base scale, or the plain base scale without an
   /// instance, with x negated when mirrored.
   /// </summary>
   public virtual void UpdateScale()
   {
      Vector3 scale = instance != null ?
         instance.GetScale(baseScale) :
         baseScale;

      if(mirrored)
      {
         scale.x = -scale.x;
      }

      transform.localScale = scale;
   }

   /// <summary>
   /// Animates only behaviours with an instance, and only while game time advances or the character
   /// is realtime. It steps by unscaled delta, so time scale does not change the animation speed.
   /// </summary>
   public void Update()
   {
      if(instance != null)
      {
         if(charBeh.realtime || Time.deltaTime > 0f)
         {
            if(flap && !flapping)
            {
               flap = false;
               flapping = true;
               // Starting one frame negative makes the first increment land on zero, so the end
               // test, which needs flapTime above zero, cannot fire on the frame where sin(0) is
               // 0.
               flapTime = -Time.unscaledDeltaTime;
               // Random target scale per axis: 0.5 to 2 wide, 0.4 to 2.5 tall and 0.66 to 1.5
               // deep.
               flapExpression = new Vector3(
                  Mathf.Lerp(0.5f, 2, Random.value),
                  Mathf.Lerp(0.4f, 2.5f, Random.value),
                  Mathf.Lerp(0.66f, 1.5f, Random.value));

               MouthCharacterCosmetic mouthCosmetic =
                  cosmetic as MouthCharacterCosmetic;

               // For mouth cosmetics, the target is pulled toward the rest scale by flapScale per
               // axis. Example: rest 1, random 2 and flapScale 0.5 give 1.5; flapScale 0 keeps the
               // rest scale.
               if(mouthCosmetic != null)
               {
                  Vector3 scale = instance != null ?
                     instance.GetScale(baseScale) :
                     baseScale;

                  if(mirrored)
                  {
                     scale.x = -scale.x;
                  }
                  
                  flapExpression.x = scale.x +
                     (flapExpression.x - scale.x) * mouthCosmetic.flapScale.x;
                  flapExpression.y = scale.y +
                     (flapExpression.y - scale.y) * mouthCosmetic.flapScale.y;
                  flapExpression.z = scale.z +
                     (flapExpression.z - scale.z) * mouthCosmetic.flapScale.z;
               }
            }
            
            if(flapping)
            {
               flapTime += Time.unscaledDeltaTime;
               Vector3 scale = instance != null ?
                  instance.GetScale(baseScale) :
                  baseScale;

               if(mirrored)
               {
                  scale.x = -scale.x;
               }
               
               // sin(25·flapTime) completes its positive half in π/25, about 0.126 s. Clamping the
               // negative half to zero ends the flap.
               float t = Mathf.Max(Mathf.Sin(25f * flapTime), 0f);

               if(flapTime > 0f && t <= 0f)
               {
                  flapping = false;
                  t = 0f;
                  flapTime = 0f;
               }

               // t = 0 is the rest scale and t = 1 is the full flap target.
               scale = Vector3.Lerp(scale, flapExpression, t);
               transform.localScale = scale;
            }
            else if(blinking)
            {
               blinkTime += Time.unscaledDeltaTime;
               Vector3 scale = instance != null ?
                  instance.GetScale(baseScale) :
                  baseScale;

               if(mirrored)
               {
                  scale.x = -scale.x;
               }
               
               // The positive half of sin(10·blinkTime) lasts π/10, about 0.314 s. At its peak the
               // y scale is squeezed to zero.
               float t = Mathf.Max(Mathf.Sin(10f * blinkTime), 0f);
               scale.y *= 1f - t;

               if(t <= 0f)
               {
                  blinking = false;
               }

               transform.localScale = scale;
            }
         }
      }
   }

   /// <summary>
   /// Two branches: item-sourced cosmetics are coloured from the item, and the rest from the
   /// instance's colour slots. Both write the property block back with opacity last.
   /// </summary>
   public void UpdateMaterial()
   {
      float bloodLevel = 0f;
      if(charBeh != null &&
         charBeh.character != null &&
         charBeh.character.behavior == charBeh)
      {
         // Blood is missing health as a fraction: 30 of 120 health gives 0.75. It stays 0 unless
         // the character's own behaviour is this charBeh.
         bloodLevel = 1f - (charBeh.character.stats.GetStatValue("Health") /
            charBeh.character.stats.GetStatMax("Health"));
      }
      
      if(sourceItem != null)
      {
         foreach(Renderer renderer in renderers)
         {
            // An existing property block is reloaded; otherwise the shared block is cleared and
            // seeded with the material's _Color as slot 0.
            if(renderer.HasPropertyBlock())
            {
               GetMatProps(renderer);
            }
            else
            {
               matProps.Clear();
               if(renderer.sharedMaterial.HasProperty("_Color"))
               {
                  matProps.SetColor("_InstanceColor0", renderer.sharedMaterial.color);
               }
            }

            InstancedItem instItem = sourceItem as InstancedItem;
            if(instItem != null)
            {
               if(instItem.instancedType.colorSlots != null)
               {
                  // Slot i of the item type sets _InstanceColor i, overriding the seeded slot 0.
                  for(int i = 0; i < instItem.instancedType.colorSlots.Count; i++)
                  {
                     matProps.SetColor("_InstanceColor" + i,
                        instItem.GetColor(instItem.instancedType.colorSlots[i].name));
                  }
               }

               if(instItem.rarity != null)
               {
                  matProps.SetColor("_RarityColor", instItem.rarity.color);
               }

               matProps.SetFloat("_ID", instItem.id);
            }
            else if(charBeh != null && charBeh.character != null)
            {
               matProps.SetFloat("_ID", charBeh.character.id);
            }

            // _CosmeticScale is only sent by the skinned subclass, and only when base scale
            // differs from one.
            if(this is SkinnedCharacterCosmeticBehavior && baseScale != Vector3.one)
            {
               matProps.SetVector("_CosmeticScale", baseScale);
            }

            if(charBeh != null)
            {
               // Neutral tactical colours stand in when there is no character to ask.
               Color from = ManagerBehavior.Instance.neutralTacticalColorFrom;
               Color to = ManagerBehavior.Instance.neutralTacticalColorTo;

               if(charBeh.character != null)
               {
                  CharacterBehavior.GetTacticalColors(charBeh.character, out from, out to);
               }

               matProps.SetColor("_TacticalFrom", from);
               matProps.SetColor("_TacticalTo", to);
            }
               
            matProps.SetFloat("_Blood", bloodLevel);

            // sharedMaterials hands back an array; it is edited, then assigned back below so the
            // changes take effect.
            Material[] mats = renderer.sharedMaterials;

            // Masked materials become null materials. Materials not yet on the cosmetic shader
            // become the prefab's instanced copy, or a substance version unless the item type
            // lists them as non-substance. Already-instanced materials are kept, so repeated calls
            // do not instance again.
            if(prefab != null)
            {
               for(int m = 0; m < mats.Length; m++)
               {
                  if(mats[m] != null)
                  {
                     if(charBeh != null && charBeh.MaterialMasked(mats[m].name))
                     {
                        mats[m] = NullMaterial(mats[m].name);
                     }
                     else if(mats[m].shader != ManagerBehavior.Instance.CharacterCosmeticShader)
                     {
                        Material instMat =
                           prefab.GetInstancedMaterial(mats[m].name);

                        if(instItem != null &&
                           instItem.substance != null &&
                           !instItem.instancedType.nonSubstanceMaterials.Contains(instMat.name))
                        {
                           instMat = instItem.substance.GetMaterialInstance(
                              renderer,
                              ManagerBehavior.Instance.CharacterCosmeticShader,
                              instMat,
                              null);
                        }

                        mats[m] = instMat;
                     }
                  }
               }
            }

            renderer.sharedMaterials = mats;
            if(charBeh != null)
            {
               matProps.SetFloat("_Opacity", charBeh.opacity);
            }
            renderer.SetPropertyBlock(matProps);
         }
      }
      else
      {
         foreach(Renderer renderer in renderers)
         {
            GetMatProps(renderer);

            // Colour slot c gets the instance's colour c, and the index matches what PostInit
            // wrote into _InstanceColor.
            for(int c = 0; c < cosmetic.instanceColors.Count; c++)
            {
               matProps.SetColor("_InstanceColor" + c, instance.GetColor(charBeh, c));
            }

            if(charBeh != null && charBeh.character != null)
            {
               matProps.SetFloat("_Blood", bloodLevel);
               matProps.SetFloat("_ID", charBeh.character.id);
            }

            Material[] mats = renderer.sharedMaterials;
            for(int m = 0; m < mats.Length; m++)
            {
               // Masking by the character takes precedence over hiding; either one swaps in a null
               // material.
               if(charBeh != null && charBeh.MaterialMasked(mats[m].name))
               {
                  mats[m] = NullMaterial(mats[m].name);
               }
               else if(instance.hidden)
               {
                  mats[m] = NullMaterial(mats[m].name);
               }
               else if(mats[m].shader != ManagerBehavior.Instance.CharacterCosmeticShader)
               {
                  mats[m] = prefab.GetInstancedMaterial(mats[m].name);
               }
            }

            renderer.sharedMaterials = mats;
            if(charBeh != null)
            {
               matProps.SetFloat("_Opacity", charBeh.opacity);
            }
            renderer.SetPropertyBlock(matProps);
         }
      }
   }
}

/// <summary>
/// Random factors in the 0 to 1 range, stored per character, so a definition's ranges decide the
/// final values each time they are read.
/// </summary>
public class CharacterCosmeticInstance
{
   public Character character;
   public string slot;
   public CharacterCosmetic cosmetic;
   public List<Vector3> colorLerps;
   public Vector3 scaleLerp;
   public Vector3 offsetLerp;

   public bool hidden { get; private set; }

   /// <summary>
   /// Acts only on a change, then refreshes the materials of each behaviour on the character whose
   /// instance is this one.
   /// </summary>
   public void SetHidden(bool hidden)
   {
      if(this.hidden != hidden)
      {
         this.hidden = hidden;
         
         CharacterBehavior charBeh = character?.behavior as CharacterBehavior;
         if(charBeh != null)
         {
            charBeh.VisitCosmetics(
               delegate(CharacterCosmeticBehavior beh)
               {
                  if(beh.instance == this)
                  {
                     beh.UpdateMaterial();
                  }
               });
         }
      }
   }

   /// <summary>
   /// Leaves every field at its default.
   /// </summary>
   public CharacterCosmeticInstance(OctSaveInitializer initializer) { }
   public CharacterCosmeticInstance(Character character, string slot, CharacterCosmetic cosmetic)
   {
      this.character = character;
      this.slot = slot;
      this.cosmetic = cosmetic;

      // colorLerps is created only when colour slots exist; otherwise it stays null, which
      // CopyAppearance checks for.
      if(cosmetic.instanceColors.Count > 0)
      {
         colorLerps = new List<Vector3>();
         for(int c = 0; c < cosmetic.instanceColors.Count; c++)
         {
            // One random 3D lerp per colour slot, one axis for each of r, g and b.
            colorLerps.Add(new Vector3(Random.value, Random.value, Random.value));
         }
      }
      scaleLerp = new Vector3(Random.value, Random.value, Random.value);
      offsetLerp = new Vector3(Random.value, Random.value, Random.value);
   }

   /// <summary>
   /// Example: from black, to white and lerp (0.2, 0.5, 0.8) give that same colour; with
   /// linearColor it becomes (0.2, 0.2, 0.2). An index past the slots returns white; an index past
   /// colorLerps uses zero, which gives the from colour.
   /// </summary>
   public Color GetColor(CharacterBehavior charBeh, int index)
   {
      if(index < cosmetic.instanceColors.Count)
      {
         InstanceCosmeticMaterialColor ic = cosmetic.instanceColors[index];
         Vector3 lerp = Vector3.zero;
         if(index < colorLerps.Count)
         {
            lerp = colorLerps[index];

            if(cosmetic.instanceColors[index].linearColor)
            {
               // Copies x to y and z, so the colour stays on the line from from to to.
               lerp.y = lerp.z = lerp.x;
            }
         }

         Color color = new Color(
            Mathf.Lerp(ic.from.r, ic.to.r, lerp.x),
            Mathf.Lerp(ic.from.g, ic.to.g, lerp.y),
            Mathf.Lerp(ic.from.b, ic.to.b, lerp.z));

         if(charBeh != null)
         {
            if(ic.inheritHair > 0f)
            {
               color =
                  Color.Lerp(color, charBeh.hairColor, ic.inheritHair);
            }

            if(ic.inheritSkin > 0f)
            {
               color = Color.Lerp(color, charBeh.skinColor, ic.inheritSkin);
            }
         }

         return color;
      }

      return Color.white;
   }

   /// <summary>
   /// Example: scaleRange.x 0.2 and scaleLerp.x 0.75 give 1 + Lerp(-0.2, 0.2, 0.75) = 1.1 times
   /// base x.
   /// </summary>
   public Vector3 GetScale(Vector3 baseScale)
   {
      return new Vector3(
         baseScale.x * (1f + Mathf.Lerp(
            -cosmetic.scaleRange.x, cosmetic.scaleRange.x, scaleLerp.x)),
         baseScale.y * (1f + Mathf.Lerp(
            -cosmetic.scaleRange.y, cosmetic.scaleRange.y, scaleLerp.y)),
         baseScale.z * (1f + Mathf.Lerp(
            -cosmetic.scaleRange.z, cosmetic.scaleRange.z, scaleLerp.z)));
   }

   /// <summary>
   /// Example: offsetRange.y 0.1 and offsetLerp.y 0.25 give Lerp(-0.1, 0.1, 0.25) = -0.05, times
   /// base y 2 = -0.1.
   /// </summary>
   public Vector3 GetOffset(Vector3 baseScale)
   {
      return new Vector3(
         baseScale.x * Mathf.Lerp(
            -cosmetic.offsetRange.x, cosmetic.offsetRange.x, offsetLerp.x),
         baseScale.y * Mathf.Lerp(
            -cosmetic.offsetRange.y, cosmetic.offsetRange.y, offsetLerp.y),
         baseScale.z * Mathf.Lerp(
            -cosmetic.offsetRange.z, cosmetic.offsetRange.z, offsetLerp.z));
   }

   /// <summary>
   /// Keys are the slot, then slot.colorN, slot.scale and slot.offset, with vectors at three
   /// decimals. Dictionary.Add throws if a key exists, so two instances sharing a slot cannot be
   /// copied into one dictionary.
   /// </summary>
   public void CopyAppearance(Dictionary<string,string> appearance)
   {
      appearance.Add(slot, cosmetic.id);
      if(colorLerps != null)
      {
         for(int c = 0; c < colorLerps.Count; c++)
         {
            appearance.Add(slot + ".color" + c, colorLerps[c].ToString("F3"));
         }
      }
      appearance.Add(slot + ".scale", scaleLerp.ToString("F3"));
      appearance.Add(slot + ".offset", offsetLerp.ToString("F3"));
   }

   /// <summary>
   /// Colour keys missing from the dictionary are skipped, so later colours move to lower indices
   /// and the list can end short. Missing scale or offset keys throw from the indexer.
   /// </summary>
   public void PasteAppearance(Dictionary<string,string> appearance)
   {
      if(this.colorLerps == null)
      {
         this.colorLerps = new List<Vector3>();
      }
      this.colorLerps.Clear();
      for(int c = 0; c < cosmetic.instanceColors.Count; c++)
      {
         string colorStr;
         if(appearance.TryGetValue(slot + ".color" + c, out colorStr))
         {
            this.colorLerps.Add(OctoberUtils.VectorFromString(colorStr));
         }
      }
      scaleLerp = OctoberUtils.VectorFromString(appearance[slot + ".scale"]);
      offsetLerp = OctoberUtils.VectorFromString(appearance[slot + ".offset"]);
   }
}
