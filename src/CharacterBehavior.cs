/*
 * Presents one Character in the world: its materials, cosmetics, blinking and mouth movement,
 * world-space UI, weapon trails and body shape. SetActor binds the character, applies its colours
 * and material masks, builds per-character material instances through SetupRenderers, spawns
 * cosmetics and refreshes the UI. UpdateMaterials then pushes ID, blood and opacity to each
 * renderer through a shared property block. Opacity is the product of three factors (camera
 * proximity, fade override and layer visibility), and changing any of them rebuilds materials and
 * UI. Update and LateUpdate run on unscaled time, so blinking, realtime animations and camera
 * fading keep going under time dilation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Ara;

/// <summary>
/// Behaviour for actors that are Characters; SetActor casts the actor directly, so binding any
/// other actor type throws.
/// </summary>
public class CharacterBehavior : ActorBehavior
{
	/// <summary>
	/// Cached in OnEnable; Update steps its states by hand when the behaviour runs in realtime.
	/// </summary>
	public Animation animation { get; private set; }

	/// <summary>
	/// First CapsuleCollider found among the children, cached in OnEnable.
	/// </summary>
	public CapsuleCollider capsule { get; private set; }

	/// <summary>
	/// One of the three opacity factors; FadeIn animates it from 0 to 1. Unlike SetLayerOpacity, it
	/// rebuilds materials and UI even when the value is unchanged.
	/// </summary>
	public void SetOpacityOverride(float opacityOverride)
	{
		this.opacityOverride = opacityOverride;
		UpdateMaterials();
		RefreshUI();
	}

	public void SetLayerOpacity(float layerOpacity)
	{
		// LayerShown and LayerHidden may repeat the same value, and this guard skips the costly
		// material and UI rebuild in that case.
		if (layerOpacity != this.layerOpacity)
		{
			this.layerOpacity = layerOpacity;
			UpdateMaterials();
			RefreshUI();
		}
	}

	/// <summary>
	/// The order of checks matters. An enemy of the player faction gets the enemy colour before the
	/// pawn check, so a hostile pawn never gets its kingdom colour. Other pawns defer to the
	/// kingdom overload and return straight from it with large false, so the darkening below does
	/// not apply to them.
	/// </summary>
	public static Color GetCharacterColor(Character character, bool large = false)
	{
		Color color = Color.clear;
		if (character == null)
		{
			color = ManagerBehavior.Instance.neutralColor;
		}
		else if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction))
		{
			color = ManagerBehavior.Instance.enemyColor;
		}
		else if (character.pawn != null)
		{
			return GetCharacterColor(character.pawn.kingdomInfo, false);
		}
		else if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
		{
			color = ManagerBehavior.Instance.playerColor;
		}
		else
		{
			color = ManagerBehavior.Instance.neutralColor;
		}
		if (large)
		{
			// Keeps hue and saturation and scales value by 0.85, e.g. a value of 1.0 becomes 0.85.
			float h, s, v;
			Color.RGBToHSV(color, out h, out s, out v);
			color = Color.HSVToRGB(h, s, v * 0.85f);
		}
		return color;
	}

	/// <summary>
	/// Starts from the neutral pair and overrides it for enemies first, then for the player
	/// faction. Pawns and kingdoms are not consulted here.
	/// </summary>
	public static void GetTacticalColors(Character character, out Color from, out Color to)
	{
		from = ManagerBehavior.Instance.neutralTacticalColorFrom;
		to = ManagerBehavior.Instance.neutralTacticalColorTo;
		if (character != null)
		{
			if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction))
			{
				from = ManagerBehavior.Instance.enemyTacticalColorFrom;
				to = ManagerBehavior.Instance.enemyTacticalColorTo;
			}
			else if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
			{
				from = ManagerBehavior.Instance.playerTacticalColorFrom;
				to = ManagerBehavior.Instance.playerTacticalColorTo;
			}
		}
	}

	/// <summary>
	/// Requires inKingdomInfo.pawn whenever the info is non-null. Characters in the player kingdom
	/// are coloured by title (prisoner, serf, otherwise player). Other kingdoms count as enemies
	/// only while at war with the player kingdom; everything else is neutral.
	/// </summary>
	public static Color GetCharacterColor(InKingdomInformation inKingdomInfo, bool large = false)
	{
		Color color = Color.clear;
		if (inKingdomInfo == null)
		{
			color = ManagerBehavior.Instance.neutralColor;
		}
		else if (inKingdomInfo.pawn.kingdom == null)
		{
			color = ManagerBehavior.Instance.neutralColor;
		}
		else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(inKingdomInfo.pawn.kingdom))
		{
			if (inKingdomInfo.title == PawnTitleType.Prisoner)
			{
				color = ManagerBehavior.Instance.prisonerColor;
			}
			else if (inKingdomInfo.title == PawnTitleType.Serf)
			{
				color = ManagerBehavior.Instance.serfColor;
			}
			else
			{
				color = ManagerBehavior.Instance.playerColor;
			}
		}
		else if (inKingdomInfo.pawn.kingdom.AtWar(Manager<KingdomManager>.Instance.playerKingdom))
		{
			color = ManagerBehavior.Instance.enemyColor;
		}
		else
		{
			color = ManagerBehavior.Instance.neutralColor;
		}
		if (large)
		{
			float h, s, v;
			Color.RGBToHSV(color, out h, out s, out v);
			color = Color.HSVToRGB(h, s, v * 0.85f);
		}
		return color;
	}

	public void AddCosmetic(CharacterCosmeticBehavior cosmetic)
	{
		HeadCharacterCosmetic headCharacterCosmetic;
		// A head cosmetic sets the head scale before it is registered, and a later head cosmetic
		// overwrites it. RemoveCosmetic does not restore the scale.
		if ((headCharacterCosmetic = (cosmetic.cosmetic as HeadCharacterCosmetic)) != null)
		{
			SetHeadScale(headCharacterCosmetic.headScale);
		}
		cosmetics.Add(cosmetic);
	}

	/// <summary>
	/// Returns the first registered cosmetic matching both slot and mirror flag, skipping cosmetics
	/// without an instance. Returns null when nothing matches.
	/// </summary>
	public CharacterCosmeticBehavior GetCosmetic(string slot, bool mirrored = false)
	{
		foreach (CharacterCosmeticBehavior characterCosmeticBehavior in cosmetics)
		{
			if (characterCosmeticBehavior.instance != null && characterCosmeticBehavior.instance.slot == slot && characterCosmeticBehavior.mirrored == mirrored)
			{
				return characterCosmeticBehavior;
			}
		}
		return null;
	}

	public void RemoveCosmetic(CharacterCosmeticBehavior cosmetic)
	{
		cosmetics.Remove(cosmetic);
	}

	public void VisitCosmetics(CharacterBehavior.CosmeticVisitor visitor)
	{
		// Iterates backwards so a visitor can remove the current cosmetic from the list without
		// skipping the next one.
		for (int i = cosmetics.Count - 1; i >= 0; i--)
		{
			visitor(cosmetics[i]);
		}
	}

	/// <summary>
	/// When true, RefreshUI destroys all world UI instead of building it.
	/// </summary>
	public bool isVirtual { get; private set; }

	public void SetIsVirtual(bool isVirtual)
	{
		this.isVirtual = isVirtual;
	}

	/// <summary>
	/// maskedMaterials acts as a reference count of who masks each material name. Only the first
	/// mask of a name makes cosmetics refresh their materials; the character's own renderers pick
	/// the mask up in the next SetupRenderers or UpdateMaterials. A null cosmetic is accepted, and
	/// SetActor uses it for variant masks.
	/// </summary>
	public void MaskMaterial(string material, CharacterCosmeticBehavior cosmetic)
	{
		List<CharacterCosmeticBehavior> list;
		if (maskedMaterials.TryGetValue(material, out list))
		{
			list.Add(cosmetic);
			return;
		}
		list = new List<CharacterCosmeticBehavior>();
		list.Add(cosmetic);
		maskedMaterials[material] = list;
		foreach (CharacterCosmeticBehavior characterCosmeticBehavior in cosmetics)
		{
			characterCosmeticBehavior.UpdateMaterial();
		}
	}

	/// <summary>
	/// Removes one occurrence of the cosmetic, so a name masked twice by the same cosmetic needs
	/// two calls. The name is released and cosmetics refreshed only when its list empties. An
	/// unknown name does nothing.
	/// </summary>
	public void UnmaskMaterial(string material, CharacterCosmeticBehavior cosmetic)
	{
		List<CharacterCosmeticBehavior> list;
		if (maskedMaterials.TryGetValue(material, out list))
		{
			list.Remove(cosmetic);
			if (list.Count == 0)
			{
				maskedMaterials.Remove(material);
				foreach (CharacterCosmeticBehavior characterCosmeticBehavior in cosmetics)
				{
					characterCosmeticBehavior.UpdateMaterial();
				}
			}
		}
	}

	public bool MaterialMasked(string material)
	{
		// The "Null" name always counts as masked, so slots already holding a null material stay
		// that way.
		if (material == "Null")
		{
			return true;
		}
		List<CharacterCosmeticBehavior> list;
		return maskedMaterials.TryGetValue(material, out list);
	}

	/// <summary>
	/// Set by ShowHealthBar and HideHealthBar; also keeps the name and speech labels shown through
	/// HudActive.
	/// </summary>
	public bool wantsHealthbar { get; private set; }

	public bool wantsProgress { get; private set; }

	public float progress { get; private set; }

	/// <summary>
	/// Refreshes the UI only when progress crosses a 5% step, floor(progress × 20). For example,
	/// 0.24 to 0.26 goes from step 4 to 5 and refreshes, while 0.26 to 0.29 stays on step 5 and
	/// does not.
	/// </summary>
	public void SetProgress(float progress)
	{
		float num = this.progress;
		this.progress = progress;
		if (Mathf.FloorToInt(num * 20f) != Mathf.FloorToInt(progress * 20f))
		{
			RefreshUI();
		}
	}

	/// <summary>
	/// Only stores the scale.
	/// </summary>
	public void SetHeadScale(Vector3 headScale)
	{
		this.headScale = headScale;
	}

	public Color skinColor { get; private set; }

	/// <summary>
	/// Passing false lets a caller such as SetActor set skin and hair colour and then update
	/// cosmetics once.
	/// </summary>
	public void SetSkinColor(Color skinColor, bool updateCosmetics = true)
	{
		this.skinColor = skinColor;
		if (updateCosmetics)
		{
			UpdateCosmetics();
		}
	}

	public Color hairColor { get; private set; }

	public void SetHairColor(Color hairColor, bool updateCosmetics = true)
	{
		this.hairColor = hairColor;
		if (updateCosmetics)
		{
			UpdateCosmetics();
		}
	}

	/// <summary>
	/// Driven only by LateUpdate's camera proximity fade.
	/// </summary>
	private void SetCameraOpacity(float cameraOpacity)
	{
		this.cameraOpacity = cameraOpacity;
		UpdateMaterials();
		RefreshUI();
	}

	/// <summary>
	/// Product of all three factors, so a hidden layer (layerOpacity 0) hides the character
	/// whatever the other two are. RefreshUI shows UI only at a full 1.
	/// </summary>
	public float opacity
	{
		get
		{
			return this.cameraOpacity * this.opacityOverride * this.layerOpacity;
		}
	}

	/// <summary>
	/// Seconds until the next blink, counted down in Update.
	/// </summary>
	public float nextBlink { get; private set; }

	/// <summary>
	/// Fraction of health missing, from 0 to 1, and 1 once dead. HealthChanged compares against it
	/// to decide when to rebuild.
	/// </summary>
	public float lastBlood { get; private set; }

	/// <summary>
	/// Lets the base set the material up, then forces the character shader onto it.
	/// </summary>
	public override void InitInstancedMaterial(Renderer renderer, Material mat)
	{
		base.InitInstancedMaterial(renderer, mat);
		mat.shader = ManagerBehavior.Instance.CharacterShader;
	}

	/// <summary>
	/// Downed, resting or dead characters get a fixed 0.25 lift. Other characters get one unit
	/// times their type scale (scale 1.5 gives 1.5 units), and non-Character actors get one unit.
	/// </summary>
	public override Vector3 WorldUIOffset(UIElementBehavior ui)
	{
		float num = 1f;
		Character character;
		if ((character = (base.actor as Character)) != null)
		{
			if (character.downed || character.resting || character.dead)
			{
				return 0.25f * Vector3.up;
			}
			num = character.type.scale;
		}
		return 1f * Vector3.up * num;
	}

	/// <summary>
	/// Clones the base renderer array, so this set stays fixed when the base array changes. Each
	/// slot becomes one of three things. A masked slot gets a null material. A slot listed by the
	/// first matching CharacterMaterial gets a fresh copy of that definition's material, or of the
	/// original, and then Apply. Any other slot gets a plain copy of the original. Requires a bound
	/// character. Every call allocates new materials.
	/// </summary>
	public void SetupRenderers()
	{
		this.characterRenderers = (Renderer[])this.renderers.Clone();
		foreach (Renderer renderer in this.characterRenderers)
		{
			Material[] sharedMaterials = renderer.sharedMaterials;
			for (int j = 0; j < sharedMaterials.Length; j++)
			{
				Material sharedMaterial = sharedMaterials[j];
				bool flag = false;
				if (MaterialMasked(sharedMaterials[j].name))
				{
					sharedMaterials[j] = OctBehavior.NullMaterial(sharedMaterials[j].name);
				}
				else
				{
					foreach (CharacterMaterial characterMaterial in this.character.materials)
					{
						if (characterMaterial.slot.materials.Contains(sharedMaterial.name))
						{
							if (characterMaterial.definition.material != null)
							{
								Material material = new Material(characterMaterial.definition.material);
								material.shader = ManagerBehavior.Instance.CharacterShader;
								// The definition material replaces the mesh's own, so the mesh's
								// ambient occlusion gradient values are carried over by hand.
								material.SetFloat("_AOGradientOffset", sharedMaterials[j].GetFloat("_AOGradientOffset"));
								material.SetFloat("_AOGradientHeight", sharedMaterials[j].GetFloat("_AOGradientHeight"));
								sharedMaterials[j] = material;
							}
							else
							{
								sharedMaterials[j] = new Material(sharedMaterials[j]);
							}
							characterMaterial.Apply(sharedMaterials[j]);
							flag = true;
							break;
						}
					}
					if (!flag)
					{
						sharedMaterials[j] = new Material(sharedMaterials[j]);
					}
				}
			}
			// The sharedMaterials getter returns a copy of the array, so the edited array has to
			// be assigned back.
			renderer.sharedMaterials = sharedMaterials;
		}
	}

	/// <summary>
	/// Recomputes lastBlood first; for example 30 of 120 health gives 1 − 0.25 = 0.75. Then it
	/// re-checks each slot against the masks, re-applies character materials, and writes ID, blood
	/// and opacity into a per-renderer property block. This per-character data changes without
	/// touching the shared materials. characterRenderers must already be set by SetupRenderers.
	/// </summary>
	public void UpdateMaterials()
	{
		if (this.character != null)
		{
			if (this.character.dead)
			{
				this.lastBlood = 1f;
			}
			else
			{
				this.lastBlood = 1f - this.character.stats.GetStatValue("Health") / this.character.stats.GetStatMax("Health");
			}
		}
		foreach (Renderer renderer in this.characterRenderers)
		{
			Material[] sharedMaterials = renderer.sharedMaterials;
			for (int j = 0; j < sharedMaterials.Length; j++)
			{
				Material sharedMaterial = sharedMaterials[j];
				if (MaterialMasked(sharedMaterials[j].name))
				{
					sharedMaterials[j] = OctBehavior.NullMaterial(sharedMaterials[j].name);
				}
				else
				{
					foreach (CharacterMaterial characterMaterial in this.character.materials)
					{
						if (characterMaterial.slot.materials.Contains(sharedMaterial.name))
						{
							// Slots already instanced with the character shader keep their
							// material and are only re-applied, so repeated calls do not allocate
							// new materials.
							if (sharedMaterials[j].shader != ManagerBehavior.Instance.CharacterShader)
							{
								if (characterMaterial.definition.material != null)
								{
									Material material = new Material(characterMaterial.definition.material);
									material.shader = ManagerBehavior.Instance.CharacterShader;
									material.SetFloat("_AOGradientOffset", sharedMaterials[j].GetFloat("_AOGradientOffset"));
									material.SetFloat("_AOGradientHeight", sharedMaterials[j].GetFloat("_AOGradientHeight"));
									sharedMaterials[j] = material;
								}
								else
								{
									sharedMaterials[j] = base.GetInstancedMaterial(sharedMaterials[j].name);
								}
							}
							characterMaterial.Apply(sharedMaterials[j]);
							break;
						}
					}
					// Any slot still without the character shader, including ones that just lost
					// their mask, is swapped for the base's instanced material.
					if (sharedMaterials[j].shader != ManagerBehavior.Instance.CharacterShader)
					{
						sharedMaterials[j] = base.GetInstancedMaterial(sharedMaterials[j].name);
					}
				}
			}
			renderer.sharedMaterials = sharedMaterials;
			// OctBehavior.matProps is a single shared block, so it is filled and written to this
			// renderer before the loop moves on to the next one.
			OctBehavior.GetMatProps(renderer);
			if (this.character != null)
			{
				OctBehavior.matProps.SetFloat("_ID", (float)this.character.id);
			}
			OctBehavior.matProps.SetFloat("_Blood", this.lastBlood);
			OctBehavior.matProps.SetFloat("_Opacity", this.opacity);
			renderer.SetPropertyBlock(OctBehavior.matProps);
		}
		// Cosmetics re-read the mask set and opacity after the body is updated.
		foreach (CharacterCosmeticBehavior characterCosmeticBehavior in this.cosmetics)
		{
			characterCosmeticBehavior.UpdateMaterial();
		}
	}

	/// <summary>
	/// Rebuilds materials only when the blood amount moves by at least 0.05. For example, with
	/// lastBlood at 0.20, a new value of 0.23 is skipped and 0.26 rebuilds. Death counts as 1.
	/// </summary>
	public void HealthChanged()
	{
		if (this.character != null)
		{
			float num = 1f;
			if (!this.character.dead)
			{
				num = 1f - this.character.stats.GetStatValue("Health") / this.character.stats.GetStatMax("Health");
			}
			if (Mathf.Abs(num - this.lastBlood) >= 0.05f)
			{
				this.UpdateMaterials();
			}
		}
	}

	public void UpdateCosmetics()
	{
		foreach (CharacterCosmeticBehavior characterCosmeticBehavior in this.cosmetics)
		{
			characterCosmeticBehavior.UpdateMaterial();
			characterCosmeticBehavior.UpdateOffset();
			characterCosmeticBehavior.UpdateScale();
		}
	}

	/// <summary>
	/// Sets the flag for the current frame only, because Update clears it. Callers must repeat the
	/// call every frame to keep the mouth moving. Ignored when no Mouth cosmetic is attached.
	/// </summary>
	public void FlapMouth()
	{
		if (GetCosmetic("Mouth", false) != null)
		{
			flappingMouth = true;
		}
	}

	public void Update()
	{
		// In realtime mode every weighted animation state is advanced on unscaled time, so it
		// keeps playing while game time is paused. Looping states wrap (time 1.1 with length 1
		// becomes 0.1); all others clamp at their length.
		if (this.realtime)
		{
			foreach (object obj in this.animation)
			{
				AnimationState animationState = (AnimationState)obj;
				if (animationState.weight > 0f)
				{
					animationState.time += Time.unscaledDeltaTime;
					if (animationState.time > animationState.length)
					{
						if (animationState.wrapMode == WrapMode.Loop)
						{
							animationState.time -= animationState.length;
						}
						else
						{
							animationState.time = animationState.length;
						}
					}
				}
			}
		}
		if (this.character != null)
		{
			if (this.letterByLetter != null)
			{
				// Refreshes the UI when the speech label's active state no longer matches
				// HudActive.
				if (this.spokenText != null && this.spokenText.active != this.HudActive())
				{
					this.RefreshUI();
				}
				// Speech types only while game time runs, at the dilation rate until the line is
				// done and then at rate 1. Its flap signal is merged into the mouth flag.
				if (this.letterByLetter.HasLine() && Manager<TimeManager>.Instance.dilation > 0f)
				{
					float num = Manager<TimeManager>.Instance.dilation;
					if (this.letterByLetter.Done())
					{
						num = 1f;
					}
					this.letterByLetter.Tick(Time.unscaledDeltaTime * num);
				}
				this.flappingMouth |= this.letterByLetter.flap;
			}
			// Blinking counts down on unscaled time while the game runs or in realtime mode. Each
			// blink triggers both the normal and mirrored Eyes cosmetics, then rolls a new
			// interval.
			if (Manager<TimeManager>.Instance.dilation > 0f || this.realtime)
			{
				this.nextBlink -= Time.unscaledDeltaTime;
				if (this.nextBlink <= 0f)
				{
					CharacterCosmeticBehavior cosmetic = this.GetCosmetic("Eyes", false);
					if (cosmetic != null)
					{
						cosmetic.Blink();
					}
					cosmetic = this.GetCosmetic("Eyes", true);
					if (cosmetic != null)
					{
						cosmetic.Blink();
					}
					this.nextBlink = OctoberMath.DistributedRandom(1f, 5f, 2f);
				}
			}
		}
		// SetFlap is sent only on a change. The flag is then cleared, so flapping stops on the
		// first frame nobody requests it.
		CharacterCosmeticBehavior cosmetic2 = this.GetCosmetic("Mouth", false);
		if (cosmetic2 != null && cosmetic2.flap != this.flappingMouth)
		{
			cosmetic2.SetFlap(this.flappingMouth);
		}
		this.flappingMouth = false;
	}

	/// <summary>
	/// Cancels any running fade of the override and snaps it to 0. It then ramps it back to 1 over
	/// the given seconds, starting where the queued realtime animations end, so the fade does not
	/// overlap them.
	/// </summary>
	public void FadeIn(float over = 0.5f)
	{
		base.StopAnimations(new Action<float>(this.SetOpacityOverride));
		this.SetOpacityOverride(0f);
		base.AnimateRealtimeFloat(new Action<float>(this.SetOpacityOverride), base.EndOfRealtimeAnims(), base.EndOfRealtimeAnims() + over, 0f, 1f, EasingFunction.Ease.EaseInQuad);
	}

	/// <summary>
	/// False whenever UI is inactive. Humanoids show their labels with no third-person target or in
	/// cursor mode. Otherwise labels need one of these: a wanted health bar, selection, being the
	/// interactee or aim target, or a current speech line within 5 units of the third-person
	/// target, measured while ignoring floor height.
	/// </summary>
	private bool HudActive()
	{
		if (!this.uiActive)
		{
			return false;
		}
		if (this.character.type.genus == CharacterType.Genus.Humanoid)
		{
			if (Manager<CameraManager>.Instance.thirdPersonTarget == null)
			{
				return true;
			}
			if (Manager<CameraManager>.Instance.thirdPersonCursor)
			{
				return true;
			}
		}
		return this.wantsHealthbar || Manager<SelectionManager>.Instance.selected.Contains(this) || Manager<CameraManager>.Instance.thirdPersonInteractee == this || Manager<CameraManager>.Instance.thirdPersonAimTargetActor == base.actor || (this.letterByLetter != null && this.letterByLetter.HasLine() && OctoberMath.DiffIgnoreFloorHeight(Manager<CameraManager>.Instance.thirdPersonTarget.pos, this.character.pos).magnitude < 5f);
	}

	/// <summary>
	/// Builds UI only for a non-virtual, bound, living, observed character that is fully opaque, or
	/// a speaking pawn in a conversation; in every other case all UI is destroyed. Bars and labels
	/// are created on first need and destroyed when their visibility toggle or wants flag turns
	/// off.
	/// </summary>
	public override void RefreshUI()
	{
		base.RefreshUI();
		if (!this.isVirtual)
		{
			bool flag = false;
			if (this.character != null && this.character.behavior == this && !this.character.dead && this.character.observed)
			{
				if (this.opacity >= 1f)
				{
					flag = true;
				}
				else if (this.character.pawn != null && Manager<ConversationManager>.Instance.speaker == this.character)
				{
					flag = true;
				}
			}
			if (flag)
			{
				if (Manager<PropManager>.Instance.IsVisible("Progress") && this.wantsProgress)
				{
					if (this.progressBar == null)
					{
						this.progressBar = Manager<UIManager>.Instance.AddWorldProgressbar(this);
						this.progressBar.SetActive(base.gameObject.activeInHierarchy);
					}
					this.progressBar.SetProgress(this.progress);
				}
				else if (this.progressBar != null)
				{
					UnityEngine.Object.Destroy(this.progressBar.gameObject);
					this.progressBar = null;
				}
				if (Manager<PropManager>.Instance.IsVisible("Health") && this.wantsHealthbar)
				{
					if (this.healthBar == null)
					{
						this.healthBar = Manager<UIManager>.Instance.AddHealthBar(this);
						this.healthBar.SetActive(base.gameObject.activeInHierarchy);
					}
					// Lifts the health bar by 10 when a progress bar is also shown, so the two do
					// not overlap.
					this.healthBar.SetOffset(new Vector3(0f, (float)((this.progressBar != null) ? 10 : 0), 0f));
				}
				else if (this.healthBar != null)
				{
					UnityEngine.Object.Destroy(this.healthBar.gameObject);
					this.healthBar = null;
				}
				bool flag2 = false;
				if (this.character.type.genus == CharacterType.Genus.Humanoid)
				{
					flag2 = true;
				}
				else if (this.HudActive())
				{
					flag2 = true;
				}
				if (flag2)
				{
					// Extra lift for labels: 18 with both bars, 8 with one, 0 with none. With both
					// bars the name sits at 28, and speech drops from −12 to −18 whenever any bar
					// is shown.
					float num = 0f;
					if (this.healthBar != null)
					{
						if (this.progressBar != null)
						{
							num += 18f;
						}
						else
						{
							num += 8f;
						}
					}
					else if (this.progressBar != null)
					{
						num += 8f;
					}
					if (this.nameText == null)
					{
						this.nameText = (UIWorldText)Manager<UIManager>.Instance.AddWorldText(this, new Vector3(0f, 10f + num, 0f)).SetScaleByDistance(true).SetFontStyle(FontStyles.SmallCaps).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontSize(24f).SetFontColor(Color.white);
					}
					else
					{
						this.nameText.SetOffset(new Vector3(0f, 10f + num, 0f));
					}
					this.nameText.SetColor(CharacterBehavior.GetCharacterColor(this.character, false));
					this.nameText.SetText(this.character.GetShortName());
					if (this.spokenText == null)
					{
						this.spokenText = (UIWorldText)Manager<UIManager>.Instance.AddWorldText(this, new Vector3(0f, -12f - (float)((num > 0f) ? 6 : 0), 0f)).SetScaleByDistance(true).SetFadeByDistance(true).SetFontStyle(FontStyles.Normal).SetMaterial(ManagerBehavior.Instance.notoSerifLight).SetFontSize(16f).SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor);
						this.spokenText.SetText(null);
						this.spokenText.SetActive(Manager<PropManager>.Instance.IsVisible("Speech") && base.gameObject.activeInHierarchy);
						// The typing component lives on the speech label's object and is destroyed
						// with it, which is why every place that destroys spokenText also clears
						// letterByLetter.
						this.letterByLetter = this.spokenText.gameObject.AddComponent<LetterByLetterBehavior>();
						this.letterByLetter.SetLabel(this.spokenText);
						this.letterByLetter.SetSpeaker(this.character.pawn);
						this.letterByLetter.SetWorldTransform(base.transform);
					}
					else
					{
						this.spokenText.SetOffset(new Vector3(0f, -12f - (float)((num > 0f) ? 6 : 0), 0f));
					}
					// The learning icon exists only while the body verb is research, placed 30
					// plus the bar lift above the character.
					if (this.character.bodyVerbs.verb is ResearchVerb)
					{
						if (this.learningIcon == null)
						{
							UICharacterIconAssets uicharacterIconAssets = Manager<UIManager>.Instance.GetAssets("Oct.UI.CharacterIcons") as UICharacterIconAssets;
							this.learningIcon = Manager<UIManager>.Instance.AddWorldIcon<UIWorldIconBehavior>(this, new Vector3(0f, 30f + num), uicharacterIconAssets.learning);
							this.learningIcon.SetActive(base.gameObject.activeInHierarchy);
						}
						else
						{
							this.learningIcon.SetOffset(new Vector3(0f, 30f + num));
						}
					}
					else if (this.learningIcon != null)
					{
						UnityEngine.Object.Destroy(this.learningIcon.gameObject);
						this.learningIcon = null;
					}
					// Name and speech labels may exist but stay hidden; their visibility follows
					// HudActive.
					bool active = this.HudActive();
					this.nameText.SetActive(active);
					this.spokenText.SetActive(active);
				}
				else
				{
					if (this.nameText != null)
					{
						UnityEngine.Object.Destroy(this.nameText.gameObject);
						this.nameText = null;
					}
					if (this.spokenText != null)
					{
						UnityEngine.Object.Destroy(this.spokenText.gameObject);
						this.spokenText = null;
						this.letterByLetter = null;
					}
					if (this.learningIcon != null)
					{
						UnityEngine.Object.Destroy(this.learningIcon.gameObject);
						this.learningIcon = null;
					}
				}
				// Path visualisation requires all of these: the UI and Paths toggles visible, both
				// UI-disable counters at zero, this character selected and able to take direct
				// orders. It is suppressed in third-person mode without a cursor.
				bool flag3 = false;
				if (Manager<PropManager>.Instance.IsVisible("UI"))
				{
					if (Manager<PropManager>.Instance.IsVisible("Paths") && Manager<UIManager>.Instance.gameUIDisabled == 0 && Manager<UIManager>.Instance.ingameUIDisabled == 0 && Manager<SelectionManager>.Instance.selected.Contains(this) && this.character.CanMicro(false))
					{
						flag3 = true;
					}
					if (flag3 && Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor)
					{
						flag3 = false;
					}
				}
				this.character.pather.EnableVisualizer(flag3);
				return;
			}
			this.DestroyUI();
		}
		else
		{
			this.DestroyUI();
		}
	}

	/// <summary>
	/// Stores the flag before refreshing, because HudActive reads it.
	/// </summary>
	protected override void SetUIActive(bool active)
	{
		base.SetUIActive(active);
		this.uiActive = active;
		this.RefreshUI();
	}

	/// <summary>
	/// Destroys every widget and clears its reference so RefreshUI can rebuild them later. The path
	/// visualiser is not touched here.
	/// </summary>
	protected override void DestroyUI()
	{
		if (this.nameText != null)
		{
			UnityEngine.Object.Destroy(this.nameText.gameObject);
			this.nameText = null;
		}
		if (this.learningIcon != null)
		{
			UnityEngine.Object.Destroy(this.learningIcon.gameObject);
			this.learningIcon = null;
		}
		if (this.spokenText != null)
		{
			UnityEngine.Object.Destroy(this.spokenText.gameObject);
			this.spokenText = null;
			this.letterByLetter = null;
		}
		if (this.healthBar != null)
		{
			UnityEngine.Object.Destroy(this.healthBar.gameObject);
			this.healthBar = null;
		}
		if (this.progressBar != null)
		{
			UnityEngine.Object.Destroy(this.progressBar.gameObject);
			this.progressBar = null;
		}
	}

	/// <summary>
	/// Order matters here. Colours are set without a cosmetic update, humanoid body shape comes
	/// next, and then the variant's material masks. SetupRenderers runs after the masks so masked
	/// slots start as null materials, and cosmetics are updated once. Variant masks are registered
	/// with a null owner, so only an UnmaskMaterial call with null releases them.
	/// </summary>
	public override void SetActor(Actor actor)
	{
		base.SetActor(actor);
		this.character = (Character)actor;
		if (this.character != null)
		{
			this.SetSkinColor(this.character.skinColor, false);
			this.SetHairColor(this.character.hairColor, false);
			if (this.character.type.genus == CharacterType.Genus.Humanoid)
			{
				this.SetBust(this.character.bust);
				this.SetWeight(this.character.weight);
			}
			foreach (string material in this.character.variant.maskMaterials)
			{
				this.MaskMaterial(material, null);
			}
			this.SetupRenderers();
			this.UpdateCosmetics();
		}
		if (this.character != null)
		{
			foreach (CharacterCosmeticInstance characterCosmeticInstance in this.character.cosmetics)
			{
				if (!(characterCosmeticInstance.cosmetic.prefab == null))
				{
					characterCosmeticInstance.cosmetic.SpawnBehavior(characterCosmeticInstance, this, null);
				}
			}
		}
		this.RefreshUI();
	}

	public void RefreshCosmetics()
	{
		// Destroys, back to front, each cosmetic object that has an instance; ones without an
		// instance are kept. Unity finishes destroying objects at the end of the frame, while the
		// respawn below happens immediately.
		for (int i = cosmetics.Count - 1; i >= 0; i--)
		{
			CharacterCosmeticBehavior characterCosmeticBehavior = cosmetics[i];
			if (characterCosmeticBehavior.instance != null)
			{
				UnityEngine.Object.Destroy(characterCosmeticBehavior.gameObject);
			}
		}
		foreach (CharacterCosmeticInstance characterCosmeticInstance in this.character.cosmetics)
		{
			if (!(characterCosmeticInstance.cosmetic.prefab == null))
			{
				characterCosmeticInstance.cosmetic.SpawnBehavior(characterCosmeticInstance, this, null);
			}
		}
		this.RenderersDirty();
	}

	/// <summary>
	/// Keeps one trail object per bone, created under that bone only when the bone is found. Every
	/// call clears the trail, reapplies all settings from the notify and starts emitting.
	/// </summary>
	public void EnableWeaponTrail(WeaponTrailNotify notify)
	{
		if (this.trails == null)
		{
			this.trails = new Dictionary<string, GameObject>();
		}
		GameObject gameObject;
		if (!this.trails.TryGetValue(notify.boneName, out gameObject))
		{
			Transform transform = base.transform.FindInChildren(notify.boneName);
			if (transform != null)
			{
				gameObject = UnityEngine.Object.Instantiate<GameObject>(ManagerBehavior.Instance.prefabs[34]);
				gameObject.transform.SetParent(transform, false);
				this.trails[notify.boneName] = gameObject;
			}
		}
		AraTrail component = gameObject.GetComponent<AraTrail>();
		component.Clear();
		component.transform.localPosition = notify.localPosition;
		component.alignment = notify.alignment;
		component.sorting = notify.sorting;
		component.thickness = notify.thickness;
		component.smoothness = notify.smoothness;
		component.cornerRoundness = notify.cornerRoundness;
		component.initialColor = notify.initialColor;
		component.timeInterval = notify.timeInterval;
		component.emit = true;
	}

	/// <summary>
	/// Stops emitting but keeps the trail object for reuse; an unknown bone is ignored.
	/// </summary>
	public void DisableWeaponTrail(string boneName)
	{
		GameObject gameObject;
		if (this.trails != null && this.trails.TryGetValue(boneName, out gameObject))
		{
			gameObject.GetComponent<AraTrail>().emit = false;
		}
	}

	/// <summary>
	/// Any animation change stops every trail, so notifies must enable them again.
	/// </summary>
	public override void AnimationChanged()
	{
		this.DisableTrails();
	}

	public void DisableTrails()
	{
		if (this.trails != null)
		{
			foreach (KeyValuePair<string, GameObject> keyValuePair in this.trails)
			{
				keyValuePair.Value.GetComponent<AraTrail>().emit = false;
			}
		}
	}

	public void ShowHealthBar()
	{
		this.wantsHealthbar = true;
		this.RefreshUI();
	}

	public void HideHealthBar()
	{
		this.wantsHealthbar = false;
		this.RefreshUI();
	}

	public void ShowProgress()
	{
		this.wantsProgress = true;
		this.RefreshUI();
	}

	public void HideProgress()
	{
		this.wantsProgress = false;
		this.RefreshUI();
	}

	/// <summary>
	/// Sets the layer flag and drives the layer opacity factor to 1, or to 0 in LayerHidden.
	/// </summary>
	public override void LayerShown()
	{
		this.layerVisible = true;
		this.SetLayerOpacity(1f);
	}

	public override void LayerHidden()
	{
		this.layerVisible = false;
		this.SetLayerOpacity(0f);
	}

	/// <summary>
	/// Player faction adds 2. A pawn title adds 30 for None, Noble or Ruler, 20 for Serf and 10 for
	/// Prisoner, and being alive adds 1. For example, a living player serf scores 2 + 20 + 1 = 23,
	/// a dead non-player prisoner 10, and a living player character without a pawn 3.
	/// </summary>
	public override int SelectionPriority
	{
		get
		{
			int num = Manager<FactionManager>.Instance.IsPlayerFaction(this.character.faction) ? 2 : 0;
			if (this.character.pawn != null)
			{
				switch (this.character.pawn.title.type)
				{
				case PawnTitleType.None:
				case PawnTitleType.Noble:
				case PawnTitleType.Ruler:
					num += 30;
					break;
				case PawnTitleType.Prisoner:
					num += 10;
					break;
				case PawnTitleType.Serf:
					num += 20;
					break;
				}
			}
			if (!this.character.dead)
			{
				num++;
			}
			return num;
		}
	}

	/// <summary>
	/// Caches components, tells the character its behaviour is active and rolls the first blink
	/// delay. It records LeftBreast's rest position, which SetBust offsets from, and registers with
	/// CharacterManager.
	/// </summary>
	protected override void OnEnable()
	{
		base.OnEnable();
		this.capsule = base.GetComponentInChildren<CapsuleCollider>();
		this.animation = base.GetComponent<Animation>();
		if (this.character != null)
		{
			this.character.BehaviorActiveChanged(true);
		}
		this.nextBlink = OctoberMath.DistributedRandom(1f, 5f, 2f);
		Transform transform = base.transform.FindInChildren("LeftBreast");
		if (transform != null)
		{
			this.bustBasePosition = transform.localPosition;
		}
		Manager<CharacterManager>.Instance.AddBehavior(this);
	}

	/// <summary>
	/// Reverses OnEnable before calling the base. The health bar is hidden except during a game
	/// reset.
	/// </summary>
	protected override void OnDisable()
	{
		if (this.character != null)
		{
			this.character.BehaviorActiveChanged(false);
		}
		if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting)
		{
			this.HideHealthBar();
		}
		Manager<CharacterManager>.Instance.RemoveBehavior(this);
		base.OnDisable();
	}

	/// <summary>
	/// Fades the character when the camera comes within 1 unit of a point 0.5 above it. The dot
	/// product uses the raw offset, so its size is below 1. Under 0.125 in either direction the
	/// character vanishes at once. Under 0.6 it fades out at 4 per second. Otherwise, or when the
	/// camera is farther, it fades back in at 4 per second, a full fade taking 0.25 s.
	/// </summary>
	public void LateUpdate()
	{
		if (this.character != null)
		{
			Vector3 vector = this.character.pos + Vector3.up * 0.5f - CameraController.Instance.transform.position;
			if (vector.magnitude < 1f)
			{
				float num = Vector3.Dot(CameraController.Instance.transform.forward, vector);
				if (num < 0.6f && num > -0.6f)
				{
					if (this.cameraOpacity > 0f)
					{
						if (num < 0.125f && num > -0.125f)
						{
							this.SetCameraOpacity(0f);
						}
						else
						{
							this.SetCameraOpacity(Mathf.Max(this.cameraOpacity - 4f * Time.unscaledDeltaTime, 0f));
						}
					}
				}
				else if (this.cameraOpacity < 1f)
				{
					this.SetCameraOpacity(Mathf.Min(this.cameraOpacity + 4f * Time.unscaledDeltaTime, 1f));
				}
			}
			else if (this.cameraOpacity < 1f)
			{
				this.SetCameraOpacity(Mathf.Min(this.cameraOpacity + 4f * Time.unscaledDeltaTime, 1f));
			}
		}
	}

	/// <summary>
	/// Moves the transform and copies the new position to the actor; always returns true.
	/// </summary>
	public bool Move(Vector3 delta)
	{
		base.transform.position += delta;
		base.actor.SetPos(base.transform.position);
		return true;
	}

	/// <summary>
	/// Offsets LeftBreast from its recorded rest position by a fixed vector times bust, and scales
	/// it to 1 + 0.5 × bust (bust 1 gives 1.5). RightBreast mirrors both the offset and the left
	/// rest position in x, so its own rest position is never read.
	/// </summary>
	public void SetBust(float bust)
	{
		Vector3 a = new Vector3(-0.00942f, -0.0392f, 0.08223f) * bust;
		Transform transform = base.transform.FindInChildren("LeftBreast");
		if (transform != null)
		{
			transform.localPosition = this.bustBasePosition + a;
			transform.localScale = Vector3.one * (1f + 0.5f * bust);
		}
		transform = base.transform.FindInChildren("RightBreast");
		if (transform != null)
		{
			a.x = -a.x;
			Vector3 localPosition = this.bustBasePosition;
			localPosition.x = -localPosition.x;
			transform.localPosition = localPosition + a;
			transform.localScale = Vector3.one * (1f + 0.5f * bust);
		}
	}

	/// <summary>
	/// Scales both hip bones to 0.75 + 0.5 × weight: 0 gives 0.75, 0.5 gives 1, 1 gives 1.25.
	/// </summary>
	public void SetWeight(float weight)
	{
		Transform transform = base.transform.FindInChildren("LeftHipSkin");
		if (transform != null)
		{
			transform.localScale = Vector3.one * (0.75f + 0.5f * weight);
		}
		transform = base.transform.FindInChildren("RightHipSkin");
		if (transform != null)
		{
			transform.localScale = Vector3.one * (0.75f + 0.5f * weight);
		}
	}

	/// <summary>
	/// Same object as the base actor, set in SetActor.
	/// </summary>
	public Character character;

	public List<Vector3> path;

	public TilePos pathTo;

	private bool flappingMouth;

	/// <summary>
	/// Filled only by SetupRenderers; UpdateMaterials iterates it.
	/// </summary>
	private Renderer[] characterRenderers;

	public UIHealthBarBehavior healthBar;

	public UIWorldProgressBarBehavior progressBar;

	public UIWorldText nameText;

	public UIWorldText spokenText;

	public LetterByLetterBehavior letterByLetter;

	public UIWorldIconBehavior learningIcon;

	public Dictionary<string, GameObject> trails;

	/// <summary>
	/// Fade factor animated by FadeIn.
	/// </summary>
	public float opacityOverride = 1f;

	/// <summary>
	/// Layer factor, 1 when the layer is shown and 0 when it is hidden.
	/// </summary>
	public float layerOpacity = 1f;

	private Vector3 bustBasePosition;

	/// <summary>
	/// Cosmetics registered through AddCosmetic, searched by slot and mirror flag.
	/// </summary>
	private List<CharacterCosmeticBehavior> cosmetics = new List<CharacterCosmeticBehavior>();

	/// <summary>
	/// Maps each masked material name to the cosmetics masking it; an entry exists only while its
	/// list is non-empty.
	/// </summary>
	private Dictionary<string, List<CharacterCosmeticBehavior>> maskedMaterials = new Dictionary<string, List<CharacterCosmeticBehavior>>();

	/// <summary>
	/// Starts true; HudActive returns false while it is off.
	/// </summary>
	public bool uiActive { get; private set; } = true;

	public Vector3 headScale { get; private set; } = Vector3.one;

	public float cameraOpacity { get; private set; } = 1f;

	public delegate void CosmeticVisitor(CharacterCosmeticBehavior beh);
}
