/*
 * Data definition of an effect: a name used for lookup, optional one-shot and loop audio, its
 * emitter types, and an optional Unity prefab. Every instance not built for defaults registers
 * itself with EffectsManager on construction.
 */
using UnityEngine;
using System.Collections.Generic;

public class EffectType : OctDatGlobal {
	public string name;
	public IAudioHandle oneShot;
	public IAudioHandle loop;
	public List<EffectEmitterType> emitters = new List<EffectEmitterType>();
    public ManagerBehavior.EffectPrefab unityPrefab = ManagerBehavior.EffectPrefab.None;

	public EffectType(OctDatGlobalInitializer initializer) : base(initializer) {
		if (!initializer.forDefaults) {
			Manager<EffectsManager>.Instance.AddType(this);
		}
	}
}
