// Stand-in for the RayFire plug-in (RayFire): fracture and demolition components that hold their settings; nothing breaks apart.
using System.Collections.Generic;
using UnityEngine;

namespace RayFire
{
	public enum SimType { Dynamic, Kinematic }
	public enum ObjectType { Mesh, MeshRoot }
	public enum DemolitionType { Runtime }
	public enum FragmentMode { Runtime }

	public class RFActivation { public float byDamage; }
	public class RFDamage { public bool enable; public float maxDamage; }
	public class RFFragment { public static string context; }
	public class RFLimitations { public int depth; public float time; }
	public class RFShatterAdvanced { public int seed; public float absoluteSize; public float relativeSize; }
	public class RFVoronoi { public int amount; }

	public class RFPhysic
	{
		public bool ignoreNear;
		public Rigidbody rigidBody;

		public static void SetCollider(RayfireRigid rigid) { }
	}

	public class RFReset
	{
		public enum PostDemolitionType { DeactivateToReset }

		public PostDemolitionType action;
	}

	public class RayfireRigid : MonoBehaviour
	{
		public enum InitType { ByMethod }

		public SimType simulationType;
		public ObjectType objectType;
		public DemolitionType demolitionType;
		public InitType initialization;
		public RFPhysic physics = new RFPhysic();
		public RFDamage damage = new RFDamage();
		public RFActivation activation = new RFActivation();
		public RFLimitations limitations = new RFLimitations();
		public RFReset reset = new RFReset();

		/// <summary>
		/// These three do nothing in this stub. In RayFire, Initialize sets the rigid up for
		/// simulation and CopyPropertiesTo copies its settings onto target.
		/// </summary>
		public void Initialize() { }
		public void SetComponentsBasic() { }
		public void CopyPropertiesTo(RayfireRigid target) { }

		/// <summary>Nothing is demolished here.</summary>
		public bool ApplyDamage(float damageValue, Vector3 damagePoint, float damageRadius) => false;
	}

	public class RayfireShatter : MonoBehaviour
	{
		public enum FragLastMode { ToLast }

		public FragmentMode mode;
		public RFVoronoi voronoi = new RFVoronoi();
		public RFShatterAdvanced advanced = new RFShatterAdvanced();
		public List<Transform> rootChildList = new List<Transform>();

		/// <summary>Makes no fragments here.</summary>
		public void Fragment(FragLastMode fragmentLastMode) { }
	}

	public class RayfireBomb : MonoBehaviour
	{
		public enum FadeType { None }

		public float range;
		public float strength;
		public float damageValue;
		public bool forceByMass;
		public bool affectKinematic;
		public FadeType fadeType;

		/// <summary>
		/// Does nothing in this stub. RayFire's bomb pushes and damages the rigid bodies within
		/// range once the delay has passed.
		/// </summary>
		public void Explode(float delay) { }
	}
}
