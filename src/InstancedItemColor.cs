/*
 * Color definition as HSV ranges, giving either a fixed color or a random one inside those ranges,
 * plus quality and chance fields used when a slot or substance picks among several colors.
 */
using System;
using UnityEngine;
public class InstancedItemColor : OctDatGlobal
{
	public InstancedItemColor(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
	public float hueFrom;
	public float hueTo;
	public float saturationFrom;
	public float saturationTo;
	public float valueFrom;
	public float valueTo;
    public float minQuality;
	public float chanceFrom = 1f;
	public float chanceTo = 1f;
	public float maxQuality = float.MaxValue;
	
	/// <summary>
	/// Uses the hash code's low three bytes as interpolation points for hue, saturation and value,
	/// so a byte of 0x80 lands about halfway; the same object gives the same color while its hash
	/// code is unchanged.
	/// </summary>
	public Color DefaultColor() {
		int h = GetHashCode();
		return Color.HSVToRGB(Mathf.Lerp(hueFrom, hueTo, (h & 0xff) / 255f), Mathf.Lerp(saturationFrom, saturationTo, (h >> 8 & 0xff) / 255f), Mathf.Lerp(valueFrom, valueTo, (h >> 16 & 0xff) / 255f));
    }
	
	/// <summary>
	/// Each channel is drawn uniformly and independently within its range.
	/// </summary>
	public Color RollColor() {
		return Color.HSVToRGB(
			Mathf.Lerp(hueFrom, hueTo, UnityEngine.Random.value), 
			Mathf.Lerp(saturationFrom, saturationTo, UnityEngine.Random.value),
			Mathf.Lerp(valueFrom, valueTo, UnityEngine.Random.value)
		);
    }
}
