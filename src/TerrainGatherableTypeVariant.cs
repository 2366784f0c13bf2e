/*
 * A visual and collision variant of a gatherable type. minScale, maxScale and quantityPerScale set
 * the actor's scale. scaleOffset sinks the model, difficulty feeds yield, and bounds give the
 * collision footprint.
 */
using UnityEngine;

public class TerrainGatherableTypeVariant : OctDatGlobal
{
	public TerrainGatherableBehavior prefab { get; private set; }

	public Bounds bounds { get; private set; }

	public float minScale { get; private set; } = 1f;

	public float maxScale { get; private set; } = 1.5f;

	public float difficulty { get; private set; } = 0.5f;

	public Vector3 rotationVariance { get; private set; } = Vector3.one;

	public bool collision { get; private set; }

	public float scaleOffset { get; private set; } = 0.025f;

	public int quantityPerScale { get; private set; } = 2;

	public float weight { get; private set; } = 1f;

	public TerrainGatherableTypeVariant(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
	}

	public void CalculateBounds()
	{
		// This runs only for collision variants that have a prefab. If the bounds have zero
		// extent, the first renderer's bounds replace them; later renderers are merged in.
		if (collision && (bool)(Object)prefab)
		{
			Renderer[] renderers = prefab.renderers;
			foreach (Renderer renderer in renderers)
			{
				if (bounds.extents.magnitude == 0f)
				{
					bounds = renderer.bounds;
				}
				else
				{
					// Bounds is a struct behind a property, so it is copied, grown and written
					// back. Calling Encapsulate on the property directly would change only a
					// temporary copy.
					Bounds combined = bounds;
					combined.Encapsulate(renderer.bounds);
					bounds = combined;
				}
			}
		}
	}
}
