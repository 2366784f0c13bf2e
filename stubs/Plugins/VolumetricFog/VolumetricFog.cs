// Stand-in for the Volumetric Fog & Mist plug-in (VolumetricFogAndMist): the fog component holds its settings; nothing is rendered.
using UnityEngine;

namespace VolumetricFogAndMist
{
	public class VolumetricFog : MonoBehaviour
	{
		public Color color;
		public float density;
		public float noiseStrength;
		public float deepObscurance;
		public float baselineHeight;
		public float fogVoidDepth;
		public float fogVoidRadius;
		public bool sunCopyColor;
		public GameObject sun;
		public int updateId;

		/// <summary>The fog that renders this one's settings: itself.</summary>
		public VolumetricFog fogRenderer => this;

		public void SetDensityDelayed(float density) { this.density = density; }
		public void SetNoiseStrengthDelayed(float noiseStrength) { this.noiseStrength = noiseStrength; }
		public void SetLightColorDelayed(Color color) { }
		public void SetLightDirectionDelayed(Vector3 direction) { }
		public void SetLightIntensityDelayed(float intensity) { }
		public void SetSpecColorDelayed(Color color) { }
	}
}
