/*
 * Turns off shadow casting on the drop and splash prefabs' first child MeshRenderer after init,
 * and forces no motion vectors for drops.
 */
using UnityEngine;

public class PrecipitationWeatherEventType : WeatherEventType
{
	public PrecipitationWeatherEventType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

	public override void PostInit()
	{
		base.PostInit();
		if(dropPrefab != null)
        {
			MeshRenderer renderer = dropPrefab.GetComponentInChildren<MeshRenderer>();
			renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}
		if(splashPrefab != null)
        {
			MeshRenderer renderer = splashPrefab.GetComponentInChildren<MeshRenderer>();
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}
	}

	public GameObject dropPrefab;
	public GameObject splashPrefab;
	/// <summary>
	/// dropSpeed is in units per second of dt and splashTime in seconds; PrecipitationWeatherEvent
	/// uses both to set fall height and phase lengths.
	/// </summary>
	public float dropSpeed = 40.0f;
	public float splashTime = 0.25f;
}
