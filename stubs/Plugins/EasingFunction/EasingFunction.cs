// Stand-in for the EasingFunction script (global namespace): the easing curves the game calls. Each maps value 0..1 onto start..end; value is not clamped.
using System;

public static class EasingFunction
{
	/// <summary>
	/// Only some curves are listed in this stub, but each listed member keeps the number the
	/// EasingFunction script gives it, so stored values still select the same curve.
	/// </summary>
	public enum Ease
	{
		EaseInQuad = 0,
		EaseInOutQuad = 2,
		EaseInCubic = 3,
		EaseOutCubic = 4,
		EaseInOutCubic = 5,
		EaseInQuint = 9,
		EaseInExpo = 15,
		EaseOutExpo = 16,
		EaseInOutExpo = 17,
		Linear = 21,
		EaseOutBounce = 24,
		EaseInOutBack = 28,
		EaseInOutElastic = 31,
	}

	public delegate float Function(float start, float end, float value);

	public static Function GetEasingFunction(Ease easingFunction)
	{
		switch (easingFunction)
		{
			case Ease.EaseInQuad: return EaseInQuad;
			case Ease.EaseInOutQuad: return EaseInOutQuad;
			case Ease.EaseInCubic: return EaseInCubic;
			case Ease.EaseOutCubic: return EaseOutCubic;
			case Ease.EaseInOutCubic: return EaseInOutCubic;
			case Ease.EaseInQuint: return EaseInQuint;
			case Ease.EaseInExpo: return EaseInExpo;
			case Ease.EaseOutExpo: return EaseOutExpo;
			case Ease.EaseInOutExpo: return EaseInOutExpo;
			case Ease.Linear: return Linear;
			case Ease.EaseOutBounce: return EaseOutBounce;
			case Ease.EaseInOutBack: return EaseInOutBack;
			case Ease.EaseInOutElastic: return EaseInOutElastic;
			default: return null;
		}
	}

	public static float Linear(float start, float end, float value) => start + (end - start) * value;

	public static float EaseInQuad(float start, float end, float value) => start + (end - start) * value * value;

	public static float EaseOutQuad(float start, float end, float value) => start - (end - start) * value * (value - 2f);

	public static float EaseInOutQuad(float start, float end, float value)
	{
		value *= 2f;
		if (value < 1f) return start + (end - start) * 0.5f * value * value;
		value--;
		return start - (end - start) * 0.5f * (value * (value - 2f) - 1f);
	}

	public static float EaseInCubic(float start, float end, float value) => start + (end - start) * value * value * value;

	public static float EaseOutCubic(float start, float end, float value)
	{
		value--;
		return start + (end - start) * (value * value * value + 1f);
	}

	public static float EaseInOutCubic(float start, float end, float value)
	{
		value *= 2f;
		if (value < 1f) return start + (end - start) * 0.5f * value * value * value;
		value -= 2f;
		return start + (end - start) * 0.5f * (value * value * value + 2f);
	}

	public static float EaseInQuint(float start, float end, float value) => start + (end - start) * value * value * value * value * value;

	public static float EaseInExpo(float start, float end, float value) => start + (end - start) * MathF.Pow(2f, 10f * (value - 1f));

	public static float EaseOutExpo(float start, float end, float value) => start + (end - start) * (1f - MathF.Pow(2f, -10f * value));

	public static float EaseInOutExpo(float start, float end, float value)
	{
		value *= 2f;
		if (value < 1f) return start + (end - start) * 0.5f * MathF.Pow(2f, 10f * (value - 1f));
		value--;
		return start + (end - start) * 0.5f * (2f - MathF.Pow(2f, -10f * value));
	}

	public static float EaseOutCirc(float start, float end, float value)
	{
		value--;
		return start + (end - start) * MathF.Sqrt(1f - value * value);
	}

	/// <summary>Four parabolic bounces, each lower than the one before, ending on end.</summary>
	public static float EaseOutBounce(float start, float end, float value)
	{
		const float k = 7.5625f, w = 2.75f;
		float d = end - start;
		if (value < 1f / w) return start + d * k * value * value;
		if (value < 2f / w) { value -= 1.5f / w; return start + d * (k * value * value + 0.75f); }
		if (value < 2.5f / w) { value -= 2.25f / w; return start + d * (k * value * value + 0.9375f); }
		value -= 2.625f / w;
		return start + d * (k * value * value + 0.984375f);
	}

	/// <summary>Overshoots end by about a tenth before settling on it.</summary>
	public static float EaseOutBack(float start, float end, float value)
	{
		const float s = 1.70158f;
		value--;
		return start + (end - start) * (value * value * ((s + 1f) * value + s) + 1f);
	}

	/// <summary>Pulls back below start, then overshoots end, each by about a tenth.</summary>
	public static float EaseInOutBack(float start, float end, float value)
	{
		const float s = 1.70158f * 1.525f;
		value *= 2f;
		if (value < 1f) return start + (end - start) * 0.5f * (value * value * ((s + 1f) * value - s));
		value -= 2f;
		return start + (end - start) * 0.5f * (value * value * ((s + 1f) * value + s) + 2f);
	}

	/// <summary>A growing spring oscillation into the middle, then a fading one onto end (period 0.45).</summary>
	public static float EaseInOutElastic(float start, float end, float value)
	{
		float d = end - start;
		if (value == 0f) return start;
		if (value == 1f) return end;
		const float p = 0.45f, s = p / 4f;
		value = value * 2f - 1f;
		float wave = MathF.Sin((value - s) * (2f * MathF.PI) / p);
		if (value < 0f) return start - 0.5f * d * MathF.Pow(2f, 10f * value) * wave;
		return start + d + 0.5f * d * MathF.Pow(2f, -10f * value) * wave;
	}
}
