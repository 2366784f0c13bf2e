/*
 * Unity behavior for a prop accent that borrows the accent's key prop for drawing and for
 * selection. Instanced material properties go through the key prop's behavior when it has one,
 * selecting the accent yields the key prop's behavior, and any scale set on it is multiplied by
 * the accent's stored scale. It stays registered with PropManager while it is enabled.
 */
using UnityEngine;

/// <summary>
/// prop behavior for an accent prop
/// </summary>
public class PropAccentBehavior : PropBaseBehavior
{
	public PropAccentActor accent
	{
		get
		{
			return actor as PropAccentActor;
		}
	}

	public override PropActor prop
	{
		get
		{
			return accent == null ? null : accent.keyProp;
		}
	}

	#region RefreshProperties

	public override void SetInstancedMatProperties(Component comp, MaterialPropertyBlock properties, PropType type = null)
	{
		if(accent != null &&
			prop != null &&
			prop.propBeh != null)
		{
			prop.propBeh.SetInstancedMatProperties(comp, properties, type);
		}
		else
		{
			base.SetInstancedMatProperties(comp, properties, type);
		}
	}
	#endregion

	#region setup

	public void Start()
	{
		// When it first starts, an accent whose key prop is a non-animating preview gets a short
		// jostle.
		if(prop != null && prop.preview && !prop.propBeh.IsAnimating())
		{
			Jostle(0.5f);
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		Manager<PropManager>.Instance.AddAccentBehavior(this);
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		Manager<PropManager>.Instance.RemoveAccentBehavior(this);
	}
	#endregion

	#region baseCharacterBehavior

	public override ActorBehavior Select()
	{
		return prop.behavior;
	}

	public override void SetScale(Vector3 scale)
	{
		if(accent != null)
		{
			// Without an accent the call is dropped and no scale is applied.
			base.SetScale(scale * accent.scale);
		}
	}
	#endregion
}
