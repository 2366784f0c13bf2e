/*
 * Holds every sky, light, ambient and fog value for one moment of the day, and blends two such
 * sets field by field. TimeOfDay.Lerp calls Lerp with its lighting factor, and TimeManager applies
 * the blended result to lights, RenderSettings and shaders.
 */
using UnityEngine;

public struct LightEnvironment
{
	public float daylight;

	public UnityEngine.Color skyboxTop;

	public UnityEngine.Color skylight;

	public float skylightIntensity;

	public float skylightShadows;

	public UnityEngine.Color nightlight;

	public float nightlightIntensity;

	public float nightlightShadows;

	public UnityEngine.Color ambientHigh;

	public UnityEngine.Color ambientMid;

	public UnityEngine.Color ambientLow;

	public float fogDensity;

	public UnityEngine.Color fogColor;

	public UnityEngine.Color edgeFogColor;

	public UnityEngine.Color cloudColor;

	public UnityEngine.Color skyboxHorizon;

	public float volumeFogDepth;

	/// <summary>
	/// Each float goes through Mathf.Lerp and each color through Color.Lerp, and both clamp l to
	/// 0..1, so an l below 0 returns from and an l above 1 returns to. Example: fogDensity 0 to 0.4
	/// with l = 0.25 gives 0.1. A field added to the struct stays at its default unless it also
	/// gets a line here.
	/// </summary>
	public static LightEnvironment Lerp(LightEnvironment from, LightEnvironment to, float l)
	{
		LightEnvironment result = default(LightEnvironment);
		result.daylight = Mathf.Lerp(from.daylight, to.daylight, l);
		result.skyboxTop = Color.Lerp(from.skyboxTop, to.skyboxTop, l);
		result.skylight = Color.Lerp(from.skylight, to.skylight, l);
		result.skylightIntensity = Mathf.Lerp(from.skylightIntensity, to.skylightIntensity, l);
		result.skylightShadows = Mathf.Lerp(from.skylightShadows, to.skylightShadows, l);
		result.nightlight = Color.Lerp(from.nightlight, to.nightlight, l);
		result.nightlightIntensity = Mathf.Lerp(from.nightlightIntensity, to.nightlightIntensity, l);
		result.nightlightShadows = Mathf.Lerp(from.nightlightShadows, to.nightlightShadows, l);
		result.ambientHigh = Color.Lerp(from.ambientHigh, to.ambientHigh, l);
		result.ambientMid = Color.Lerp(from.ambientMid, to.ambientMid, l);
		result.ambientLow = Color.Lerp(from.ambientLow, to.ambientLow, l);
		result.fogDensity = Mathf.Lerp(from.fogDensity, to.fogDensity, l);
		result.fogColor = Color.Lerp(from.fogColor, to.fogColor, l);
		result.edgeFogColor = Color.Lerp(from.edgeFogColor, to.edgeFogColor, l);
		result.cloudColor = Color.Lerp(from.cloudColor, to.cloudColor, l);
		result.skyboxHorizon = Color.Lerp(from.skyboxHorizon, to.skyboxHorizon, l);
		result.volumeFogDepth = Mathf.Lerp(from.volumeFogDepth, to.volumeFogDepth, l);
		return result;
	}
}
