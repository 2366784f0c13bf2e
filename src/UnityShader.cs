/*
 * Serializable pairings of a shader or an effect object with a name that is copied from the asset
 * at construction.
 */
using UnityEngine;

[System.Serializable]
public struct UnityShader {
	public string name;
	public Shader shader;

	public UnityShader(Shader shader) {
		name = shader.name;
		this.shader = shader;
	}
}

[System.Serializable]
public struct UnityEffect {
	public string name;
	public GameObject effect;

	public UnityEffect(GameObject effect) {
		name = effect.name;
		this.effect = effect;
	}
}
