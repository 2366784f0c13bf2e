/*
 * Colour range data for a season that can pick a random colour between its two endpoint colours.
 */
using System;
using UnityEngine;

public class FoliageSeasonalColor : OctDatGlobal
{
	public Color colorFrom;
	public Color colorTo;
	public bool linear;
	public bool instant;

	public FoliageSeasonalColor(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	/// <summary>
	/// With linear set it picks one point on the line between the colours; otherwise each channel
	/// is drawn separately, and alpha is 1.
	/// </summary>
	public Color GetRandomColor()
	{
		if (this.linear)
		{
			return Color.Lerp(this.colorFrom, this.colorTo, UnityEngine.Random.value);
		}
		return new Color(Mathf.Lerp(this.colorFrom.r, this.colorTo.r, UnityEngine.Random.value), Mathf.Lerp(this.colorFrom.g, this.colorTo.g, UnityEngine.Random.value), Mathf.Lerp(this.colorFrom.b, this.colorTo.b, UnityEngine.Random.value));
	}
}
