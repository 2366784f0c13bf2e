/*
 * Ranges that EffectParticle samples once per particle. Constant ranges return their value. Random
 * float and vector ranges pick uniformly between min and max, with each vector axis drawn
 * independently. The sphere range returns a point on a sphere of the given radius, shifted by
 * offset.
 */
using UnityEngine;

public class ConstantFloatRange : FloatRange {
	public float value;
	public override float GetFloat() {
		return value;
	}
}

public class RandomFloatRange : FloatRange {
	public float min;
	public float max;
	public override float GetFloat() {
		return min + (max - min) * Random.value;
	}
}

public abstract class VectorRange {
	public abstract Vector3 GetVector();
}

public class ConstantVectorRange : VectorRange {
	public Vector3 value;
	public override Vector3 GetVector() {
		return value;
	}
}

public class RandomVectorRange : VectorRange {
	public Vector3 min;
	public Vector3 max;
	public override Vector3 GetVector() {
		return new Vector3 (
			Mathf.Lerp (min.x, max.x, Random.value),
			Mathf.Lerp (min.y, max.y, Random.value),
			Mathf.Lerp (min.z, max.z, Random.value)
		);
	}
}

public class RandomSphereVectorRange : VectorRange {
	public Vector3 offset = Vector3.zero;
	public float radius;
	public override Vector3 GetVector() {
		return offset + Random.onUnitSphere * radius;
	}
}
