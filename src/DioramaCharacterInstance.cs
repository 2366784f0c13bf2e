/*
 * Represents one character placed in a diorama. It holds three world-space labels for name, title
 * and spoken line above an anchor, a letter-by-letter text driver, and, for Pawn speakers, a
 * virtual model built from the character's prefab. PlayAnimation starts clips directly or as a
 * crossfade, and Tick advances both the text and that crossfade each frame. Labels are shown only
 * while a line is spoken or wantsUI is set.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public class DioramaCharacterInstance
{
	public Transform transform { get; private set; }

	public IConversationSpeaker speaker { get; private set; }
	public CharacterBehavior behavior { get; private set; }
	private Animation anims;

	/// <summary>
	/// Crossfade state: blendFromName is the clip fading out, blendLerp is the incoming clip's
	/// weight from 0 to 1, and blendRate is its change per second. No blend is active while
	/// blendFromName is null.
	/// </summary>
	public string blendFromName { get; private set; }
	public float blendLerp { get; private set; }
	public float blendRate { get; private set; }
	public string animName { get; private set; }
	public AnimationState blendFrom => anims[blendFromName];
	public AnimationState anim => anims[animName];

	public UIWorldText nameText { get; private set; }
	public UIWorldText titleText { get; private set; }
	public UIWorldText spokenText { get; private set; }
	public LetterByLetterBehavior letterByLetter { get; private set; }

    public bool wantsUI { get; private set; }

    public void SetWantsUI(bool wantsUI)
    {
        this.wantsUI = wantsUI;
        UpdateUI();
    }

	public DioramaCharacterInstance(IConversationSpeaker speaker, Transform transform)
	{
		this.speaker = speaker;
		this.transform = transform;

		// Reads the booth's current behavior for the name colour, so that behavior must be set on
		// DioramaBooth before any character is constructed.
		nameText = (UIWorldText)Manager<UIManager>.Instance.AddWorldText(transform, new Vector3(0, 20f, 0))
			.SetWorldOffset(Vector3.up)
			.SetFontStyle(TMPro.FontStyles.SmallCaps)
			.SetFont(ManagerBehavior.Instance.texturina)
			.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
			.SetFontSize(24f)
			.SetFontColor(DioramaBooth.Instance.dioramaBeh.GetColor(this));
			
		titleText = (UIWorldText)Manager<UIManager>.Instance.AddWorldText(transform, new Vector3(0, 0))
			.SetWorldOffset(Vector3.up)
			.SetFontStyle(TMPro.FontStyles.Normal)
			.SetMaterial(ManagerBehavior.Instance.notoSerifRegular)
			.SetFontSize(12f)
			.SetFontColor(Color.white);
		
		spokenText = (UIWorldText)Manager<UIManager>.Instance.AddWorldText(transform, new Vector3(0, -20f, 0))
			.SetWorldOffset(Vector3.up)
			.SetFontStyle(TMPro.FontStyles.Normal)
			.SetMaterial(ManagerBehavior.Instance.notoSerifLight)
			.SetFontSize(16f)
			.SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor);

		letterByLetter = transform.gameObject.AddComponent<LetterByLetterBehavior>();
		letterByLetter.SetLabel(spokenText);
		letterByLetter.SetSpeaker(speaker);
		letterByLetter.SetWorldTransform(transform);

		if (speaker is Pawn)
		{
			Regenerate();
		}
	}

	public void SetTransform(Transform transform)
	{
		this.transform = transform;

		if (behavior != null)
        {
			behavior.transform.position = transform.position;
			behavior.transform.rotation = transform.rotation;
			// Position and rotation are copied first, so reparenting while keeping the world pose
			// lands the model exactly on the new anchor.
			behavior.transform.SetParent(transform, true);
		}

		nameText.SetWorldTransform(transform);
		titleText.SetWorldTransform(transform);
		spokenText.SetWorldTransform(transform);
		letterByLetter.SetWorldTransform(transform);
    }

    /// <summary>
    /// Builds the model if it is absent and otherwise only refreshes cosmetics; full forces a
    /// rebuild. Either way it sets realtime, generates equipment for an off-map character with no
    /// primary weapon, calls InitBehavior on each facet, and reapplies the layer.
    /// </summary>
    public void Regenerate(bool full = false)
    {
		if (speaker is Pawn pawn)
		{
			if (full && behavior != null)
            {
				UnityEngine.Object.Destroy(behavior.gameObject);
				behavior = null;
				anims = null;
			}

			if (behavior == null)
			{
				behavior = OctBehavior.InstantiatePrefab<CharacterBehavior>(pawn.character.type.prefab);
				behavior.SetIsVirtual(true);
				behavior.SetActor(pawn.character);
				behavior.transform.position = transform.position;
				behavior.transform.rotation = transform.rotation;
				behavior.transform.SetParent(transform, true);
				behavior.letterByLetter = letterByLetter;

				var src = pawn.character.type.prefab.GetComponentInChildren<SkinnedMeshRenderer>();
				var dst = behavior.GetComponentInChildren<SkinnedMeshRenderer>();
				if (dst != null && src != null)
				{
					dst.localBounds = src.localBounds;
				}

				anims = behavior.GetComponent<Animation>();
				if (animName == null)
					PlayAnimation("Armature|Idle");
				else
                {
					// animName survives a full rebuild. Clearing it first stops PlayAnimation from
					// rejecting the same name, so the new model resumes the previous clip.
					var name = animName;
					animName = null;
					PlayAnimation(name);
                }
			}
			else
            {
				behavior.RefreshCosmetics();
            }

			behavior.SetRealtime(true);

			if (pawn.character.offMap && pawn.character.inventory.GetEquipped("Primary") == null)
			{
				pawn.character.inventory.GenerateEquipment();
			}

			foreach (var facet in pawn.character.facets)
			{
				facet.InitBehavior(behavior);
			}
			
			var lightBehavior = behavior.GetComponentInChildren<FlameBehavior>();
			if (lightBehavior != null)
				lightBehavior.SetRealtime(true);

			behavior.gameObject.SetLayer(13 /* RenderTexture */);
		}
    }

	public void Destroy()
	{
		if (behavior != null)
		{
			UnityEngine.Object.Destroy(behavior.gameObject);
			behavior = null;
		}

		UnityEngine.Object.Destroy(nameText.gameObject);
		UnityEngine.Object.Destroy(titleText.gameObject);
		UnityEngine.Object.Destroy(spokenText.gameObject);
	}

	/// <summary>
	/// Labels show when the spoken text has content or the UI is wanted; the name colour is
	/// refreshed on each call.
	/// </summary>
	public void UpdateUI()
    {
        nameText.SetFontColor(DioramaBooth.Instance.dioramaBeh.GetColor(this)).SetActive(spokenText.strippedText != null || wantsUI);
        titleText.SetActive(spokenText.strippedText != null || wantsUI);
        spokenText.SetActive(spokenText.strippedText != null || wantsUI);
    }

	public void SetName(string name)
    {
		nameText.SetText(name);
    }
	
	public void SetTitle(string title)
    {
		titleText.SetText(title);
    }

	public void SetSpokenLine(string line, bool thought = false, bool fadeLine = true)
	{
        letterByLetter.SetLine(line, thought, true, fadeLine);
		UpdateUI();
	}

	/// <summary>
	/// Returns false and does nothing when there is no model, the clip is missing, or it is already
	/// the current clip. Without blend, or with no current clip, it stops everything and plays the
	/// new clip at full weight.
	/// </summary>
	public bool PlayAnimation(string animName, bool randomTime = false, bool blend = false)
	{
		if (behavior != null && anims[animName] != null && animName != this.animName)
		{
			if (blend)
            {
				// Switching back to the clip that is fading out reverses the fade. At blendLerp
				// 0.3 the old clip has weight 0.7, so blendLerp becomes 0.7 and the rate is
				// negated, which Tick then eases toward its positive target.
				if (animName == blendFromName)
				{
					blendFromName = this.animName;
					blendLerp = 1.0f - blendLerp;
					blendRate = -blendRate;
                    randomTime = false;
				}
				else if (this.animName != null)
				{
					// Starts a fresh crossfade from the current clip at weight 0; Tick drives the
					// weights from here on.
					anims.Stop(blendFromName);
					blendFromName = this.animName;
					blendLerp = 0.0f;
					blendRate = 0.0f;
					anims.Blend(animName);
				}
                else
                {
					anims.Stop(blendFromName);
					blendFromName = null;
					blendLerp = 1.0f;
					blendRate = 0.0f;
					anims.Stop(this.animName);
					anims.Play(animName);
				}

			}
			else
            {
				anims.Stop(blendFromName);
				blendFromName = null;
				blendLerp = 1.0f;
				blendRate = 0.0f;
				anims.Stop(this.animName);
				anims.Play(animName);
            }
			this.animName = animName;

			if (randomTime)
			{
				anims[animName].normalizedTime = UnityEngine.Random.value;
			}

			return true;
		}
		return false;
	}

	public void Tick(float dt)
	{
		if (letterByLetter.HasLine())
		{
			letterByLetter.Tick(dt * DioramaBooth.Instance.dioramaBeh.speed);
		}

		if (animName != null && blendFromName != null)
		{
			// The rate eases toward a target that falls from 2 per second at blendLerp 0 to 0.125
			// at 1. At blendLerp 0.25 the target is 2 - 1.875 * 0.125, about 1.77, so a fade
			// starts fast and settles slowly.
			blendRate = Mathf.Lerp(blendRate, Mathf.Lerp(2.0f, 0.125f, Mathf.Pow(Mathf.Clamp(blendLerp, 0, 1), 1.5f)), dt * 5.0f);

			blendLerp += blendRate * dt;
			// Past full weight the fade ends: the old clip stops and the state resets to no blend.
			if (blendLerp > 1f)
			{
				anim.weight = 1f;
				blendFrom.weight = 0f;
				anims.Stop(blendFromName);
				blendFromName = null;
				blendLerp = 1.0f;
				blendRate = 0.0f;
				return;
			}

			// The outgoing clip's time is advanced here. For a looping clip of length 2, a time of
			// 2.1 wraps to 0.1; other clips hold at their end.
			blendFrom.time += dt;
			if (blendFrom.time > blendFrom.length)
            {
				if (blendFrom.wrapMode == WrapMode.Loop)
                {
					blendFrom.time -= blendFrom.length;
				}
				else
                {
					blendFrom.time = blendFrom.length;
				}
			}

			blendFrom.weight = 1.0f - blendLerp;
			anim.weight = blendLerp;
		}
	}
}
