/*
 * Scales an audio mixer parameter by the slider, relative to the mixer level read in PostInit.
 */
using UnityEngine;

public class MixerVolumeSliderSettingDefinition : SliderSettingDefinition {
	public string mixer;
	public float baseVolume;
	
	public MixerVolumeSliderSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void PostInit() {
		base.PostInit();
		ManagerBehavior.Instance.mixer.GetFloat(mixer, out baseVolume);
		baseVolume = Mathf.Pow(10f, baseVolume / 10f); // Reverses the logarithmic operation because all mixers are in decibels
	}
	
	public override void Apply() {
		base.Apply();
		// A slider value of 50 keeps the base level and 100 adds about 3 dB. A value of 0 clamps
		// to 1e-8, which gives -80 dB.
		float newVolume = ((float) GetValue()) / 50f;
		ManagerBehavior.Instance.mixer.SetFloat(mixer, Mathf.Log10(Mathf.Max(baseVolume * newVolume, 0.00000001f)) * 10f);
	}
}
