/*
 * Shows how one pawn's opinion of a ruler has changed, as a bar that slides from the old value to
 * the new one. Setup records the current opinion and stores the change as a negated offset, so the
 * bar first shows the old value. Update waits out a cooldown, moves the offset toward zero at 0.5
 * per unscaled second while emitting like or dislike icons, and calls Refresh every frame to
 * resize the bars. Refresh also queues a name-label animation whenever the displayed value crosses
 * into a new strength band. IsDone is true once the offset, the window animations and the emitter
 * have all finished.
 */
using TMPro;
using UnityEngine;

public class UIEsteemChangeWindowContents : UIWindowContents
{
	public void Setup(Pawn pawn, Pawn ruler, float opinionDelta)
	{
		this.pawn = pawn;
		this.ruler = ruler;
		this.opinion = pawn.GetOpinionValue(ruler, false);
		// lastOpinion starts at the band of the value before the change, so Refresh can tell when
		// the sliding value enters a new band.
		this.lastOpinion = Opinion.ToStrength(this.opinion - opinionDelta);
		// opinionOffset is the part of the change not yet shown; the displayed opinion is opinion
		// plus opinionOffset.
		this.opinionOffset = -opinionDelta;
		// Emission rate never drops and rises to the square root of the largest change seen: a
		// delta of 0.25 gives 0.5, and a delta of 1 gives 1.
		this.emissionRate = Mathf.Max(this.emissionRate, Mathf.Pow(Mathf.Abs(opinionDelta), 0.5f));
		// A call made after the cooldown has expired waits a full second before sliding; a call
		// made while a cooldown runs keeps at least half a second.
		if (this.cooldown <= 0f)
		{
			this.cooldown = 1f;
		}
		else if (this.cooldown < 0.5f)
		{
			this.cooldown = 0.5f;
		}
		this.nameLabel.SetText(UIManager.CharacterLink(pawn.character));
		this.Refresh();
	}

	private float TargetEsteem(float currentEsteem)
	{
		// Adds the remaining offset scaled to the bar: with opinion 0.2 and delta 0.4, width 57.6
		// plus 48 × -0.4 gives 38.4, which is the width for the old opinion of -0.2.
		return currentEsteem + 96f * this.opinionOffset * 0.5f;
	}

	private float ClampedEsteem(float esteem)
	{
		// Positive widths are held between 6 and 96, so a small bar stays visible and never
		// exceeds the 96-wide background; 3 becomes 6, 120 becomes 96, and -5 becomes 0.
		if (esteem > 0f)
		{
			return Mathf.Clamp(esteem, 6f, 96f);
		}
		return 0f;
	}

	private void EsteemTooltip(UIWindowBehavior popup)
	{
		TextTooltipWindowContents.InstanceTooltip(popup, this.pawn.GetShortName() + " " + Opinion.ToString(this.lastOpinion) + " " + this.ruler.GetShortName());
	}

	public bool IsDone()
	{
		return !this.window.anims.hasAnimations && this.opinionOffset == 0f && this.likeEmitter.IsDone();
	}

	protected override void Awake()
	{
		base.Start();
		this.window.SetChildAlignment(TextAnchor.MiddleCenter);
		this.window.SetSprite(Manager<UIManager>.Instance.sharedAssets.fadeWindow).SetColor(Color.black.WithAlpha(0.98f));
		this.window.SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.EsteemTooltip));
		this.nameLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.window, "", false).SetAlignment(TextAlignmentOptions.Center).SetWidth(96f);
		this.background = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(this.window, PortraitUIAssets.Instance.statBarBackground).SetWidth(96f).SetHeight(15f);
		this.positive = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(this.background, PortraitUIAssets.Instance.statBar).SetAnchoredPositionWithAnchors(new Vector3(0f, 0f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f)).SetPivot(new Vector2(0f, 0.5f)).SetWidth(50f).SetHeight(15f);
		this.negative = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(this.background, PortraitUIAssets.Instance.statBar).SetAnchoredPositionWithAnchors(new Vector3(0f, 0f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f)).SetPivot(new Vector2(0f, 0.5f)).SetWidth(50f).SetHeight(15f);
		this.current = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(this.background, PortraitUIAssets.Instance.statBar).SetAnchoredPositionWithAnchors(new Vector3(0f, 0f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f)).SetPivot(new Vector2(0f, 0.5f)).SetWidth(50f).SetHeight(15f);
		this.likeEmitter = (UIEmitterBehavior)Manager<UIManager>.Instance.AddEmitter(this.background).SetAnchoredPositionWithAnchors(new Vector3(0f, 0f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f)).SetPivot(new Vector2(0f, 0.5f));
	}

	public override void Refresh()
	{
		base.Refresh();
		// Maps the opinion onto a fraction of the bar: an opinion of 0 gives 0.5, which is 48 of
		// the 96 width.
		float num = this.opinion * 0.5f + 0.5f;
		float num2 = 96f * num;
		// A negative offset means the opinion rose: a darkened bar marks the new width, and the
		// bright bar shows the displayed, smaller width growing toward it.
		if (this.opinionOffset < 0f)
		{
			this.negative.SetWidth(this.ClampedEsteem(num2));
			this.negative.SetColor(Color.Lerp(ManagerBehavior.Instance.playerOpinionColor, Color.black, 0.5f));
			this.current.SetWidth(this.ClampedEsteem(this.TargetEsteem(num2)));
			this.current.SetColor(ManagerBehavior.Instance.playerOpinionColor);
			this.positive.SetWidth(0f);
			this.positive.SetColor(Color.clear);
		}
		else if (this.opinionOffset > 0f)
		{
			// A positive offset means the opinion fell: a lightened bar shows the displayed,
			// larger width shrinking onto the bright bar at the new width.
			this.positive.SetWidth(this.ClampedEsteem(this.TargetEsteem(num2)));
			this.positive.SetColor(Color.Lerp(ManagerBehavior.Instance.playerOpinionColor, Color.white, 0.5f));
			this.current.SetWidth(this.ClampedEsteem(num2));
			this.current.SetColor(ManagerBehavior.Instance.playerOpinionColor);
			this.negative.SetWidth(0f);
			this.negative.SetColor(Color.clear);
		}
		else
		{
			this.positive.SetWidth(0f);
			this.positive.SetColor(Color.clear);
			this.current.SetWidth(this.ClampedEsteem(num2));
			this.current.SetColor(ManagerBehavior.Instance.playerOpinionColor);
			this.negative.SetWidth(0f);
			this.negative.SetColor(Color.clear);
		}
		// Uses the band of the displayed value, not the final one, so the label changes as the bar
		// passes each band.
		Opinion.Strength strength = Opinion.ToStrength(this.opinion + this.opinionOffset);
		// A band change is handled only while no animation runs; lastOpinion stays unchanged until
		// then, so a crossing that happens mid-animation is picked up after the sequence ends.
		if (strength != this.lastOpinion && !this.window.anims.hasAnimations)
		{
			// Compares bands by their enum order to choose between the up and down sounds.
			if (strength > this.lastOpinion)
			{
				Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("OpinionUp"), 1f, 1f);
			}
			else if (strength < this.lastOpinion)
			{
				Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("OpinionDown"), 1f, 1f);
			}
			this.lastOpinion = strength;
			// Each step starts at anims.End(), so the steps run one after another: fade the name
			// out over 0.25 s, swap in the band and ruler name, fade in the band colour, hold for
			// 1 s, fade out, restore the character link, and fade in white.
			this.window.anims.AnimateColor(this.window.anims.End(), this.window.anims.End() + 0.25f, new UIColorAnimationDelegate(this.nameLabel.SetFontColor), this.nameLabel.fontColor, this.nameLabel.fontColor.WithAlpha(0f), EasingFunction.Ease.EaseInCubic);
			this.window.anims.AnimateString(this.window.anims.End(), new UIStringAnimationDelegate(this.nameLabel.SetText), Opinion.ToString(this.lastOpinion) + " " + this.ruler.GetShortName());
			this.window.anims.AnimateColor(this.window.anims.End(), this.window.anims.End() + 0.25f, new UIColorAnimationDelegate(this.nameLabel.SetFontColor), ManagerBehavior.Instance.preferenceColors[(int)this.lastOpinion].WithAlpha(0f), ManagerBehavior.Instance.preferenceColors[(int)this.lastOpinion], EasingFunction.Ease.EaseInCubic);
			this.window.anims.AddRest(this.window.anims.End() + 1f);
			this.window.anims.AnimateColor(this.window.anims.End(), this.window.anims.End() + 0.25f, new UIColorAnimationDelegate(this.nameLabel.SetFontColor), ManagerBehavior.Instance.preferenceColors[(int)this.lastOpinion], ManagerBehavior.Instance.preferenceColors[(int)this.lastOpinion].WithAlpha(0f), EasingFunction.Ease.EaseInCubic);
			this.window.anims.AnimateString(this.window.anims.End(), new UIStringAnimationDelegate(this.nameLabel.SetText), UIManager.CharacterLink(this.pawn.character));
			this.window.anims.AnimateColor(this.window.anims.End(), this.window.anims.End() + 0.25f, new UIColorAnimationDelegate(this.nameLabel.SetFontColor), Color.white.WithAlpha(0f), Color.white, EasingFunction.Ease.EaseInCubic);
		}
	}

	protected override void Update()
	{
		base.Update();
		float num = this.opinion * 0.5f + 0.5f;
		float num2 = 96f * num;
		// Unscaled time keeps the slide running while game time is paused or scaled.
		this.cooldown -= Time.unscaledDeltaTime;
		if (this.cooldown <= 0f)
		{
			this.cooldown = 0f;
			if (this.opinionOffset > 0f)
			{
				// At 0.5 per second, a change of 0.4 finishes 0.8 s after the cooldown ends.
				this.opinionOffset -= Time.unscaledDeltaTime * 0.5f;
				if (this.opinionOffset < 0f)
				{
					this.opinionOffset = 0f;
				}
				// Icons are spaced 1 / (emissionRate × 8) seconds apart, so a rate of 0.5 emits
				// one every 0.25 s.
				if (Time.realtimeSinceStartup > this.lastEmission + 1f / (this.emissionRate * 8f))
				{
					Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("Dislike"), 1f, 1f);
					// Icons spawn at the end of the displayed bar, so they follow its sliding
					// edge.
					this.likeEmitter.Emit(ChooseRulerUIAssets.Instance.hateIcon, Vector3.right * this.ClampedEsteem(this.TargetEsteem(num2)), Vector3.down * 0f, Vector3.down * 250f, ManagerBehavior.Instance.badUIColor, ManagerBehavior.Instance.badUIColor.WithAlpha(0f), 0.5f);
					this.lastEmission = Time.realtimeSinceStartup;
				}
			}
			else if (this.opinionOffset < 0f)
			{
				this.opinionOffset += Time.unscaledDeltaTime * 0.5f;
				if (this.opinionOffset > 0f)
				{
					this.opinionOffset = 0f;
				}
				if (Time.realtimeSinceStartup > this.lastEmission + 1f / (this.emissionRate * 8f))
				{
					Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("Like"), 1f, 1f);
					this.likeEmitter.Emit(ChooseRulerUIAssets.Instance.loveIcon, Vector3.right * this.ClampedEsteem(this.TargetEsteem(num2)), Vector3.up * 150f, Vector3.down * 500f, ManagerBehavior.Instance.goodUIColor, ManagerBehavior.Instance.goodUIColor.WithAlpha(0f), 0.5f);
					this.lastEmission = Time.realtimeSinceStartup;
				}
			}
		}
		// Refresh runs every frame, so bar widths and band checks follow the changing offset.
		this.Refresh();
	}

	private UILabelBehavior nameLabel;

	private UISpriteBehavior background;

	private UISpriteBehavior positive;

	private UISpriteBehavior negative;

	private UISpriteBehavior current;

	private UIEmitterBehavior likeEmitter;

	private Pawn pawn;

	private Pawn ruler;

	private float opinion;

	private float opinionOffset;

	private float cooldown = 1f;

	private Opinion.Strength lastOpinion = Opinion.Strength.NoOpinion;

	private float emissionRate;

	private float lastEmission;
}
