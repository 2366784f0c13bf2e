/*
 * The scene object for a gatherable actor. When an actor is attached it copies the actor's
 * rotation and applies the quantity-based scale, sinking the model by scaleOffset times its scaled
 * height. Enabling and disabling register and unregister it with TerrainManager. Instanced
 * materials use the terrain gatherable shader.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainGatherableBehavior : ActorBehavior
{
	public TerrainGatherableActor gatherable => actor as TerrainGatherableActor;

	public override void InitInstancedMaterial(Renderer renderer, Material mat)
	{
		base.InitInstancedMaterial(renderer, mat);
		mat.shader = ManagerBehavior.Instance.TerrainGatherableShader;
	}

	public override void SetActor(Actor actor)
	{
		base.SetActor(actor);
		if (actor != null)
		{
			base.transform.rotation = (Quaternion)actor.rot;
			UpdateQuantity();
		}
	}

	public void UpdateQuantity()
	{
		if (gatherable != null)
		{
			base.transform.localScale = Vector3.one * gatherable.Scale();
			// For example, scale 1.5 with scaleOffset 0.025 places the model 0.0375 below the
			// actor position.
			base.transform.position = actor.pos + Vector3.down * gatherable.variant.scaleOffset * base.transform.localScale.y;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		Manager<TerrainManager>.Instance.AddGatherableBehavior(this);
	}

	protected override void OnDisable()
	{
		Manager<TerrainManager>.Instance.RemoveGatherableBehavior(this);
		base.OnDisable();
	}
}
